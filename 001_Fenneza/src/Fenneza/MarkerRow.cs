namespace Fenneza;

using System;
using System.ComponentModel;
using Fenneza.Media;

public sealed class MarkerRow : INotifyPropertyChanged
{
    string time = "";

    public MarkerRow(AudioMarker marker) 
    {
        Id = marker.Id;
        Name = marker.Name;
        Time = AudioCue.Clock(marker.Time);
    }

    public Guid Id { get; }
    public string Name { get; set; }
    /// <summary>Raises its change, so a marker dragged on the wave shows its new time in its box.</summary>
    public string Time { get => time; set { time = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Time))); } }

    public event PropertyChangedEventHandler? PropertyChanged;
}

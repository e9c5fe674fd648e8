namespace Fenneza;

using System;
using Fenneza.Media;

public sealed class MarkerRow
{
    public MarkerRow(AudioMarker marker) 
    {
        Id = marker.Id;
        Name = marker.Name;
        Time = AudioCue.Clock(marker.Time);
    }

    public Guid Id { get; }
    public string Name { get; set; }
    public string Time { get; set; }
}

using System.ComponentModel;

namespace Fenneza;

/// <summary>One row of the share shelf: the whole screen, a program window or a camera
/// (<see cref="Kind"/> "screen", "window" or "camera"), the <c>frames:</c> path that names it,
/// and whether it is on the program now.</summary>
public sealed class ShareRow(string kind, string title, string program, string path) : INotifyPropertyChanged
{
    bool isOn;

    public string Kind { get; } = kind;
    public string Title { get; } = title;
    public string Program { get; } = program;
    public string Path { get; } = path;

    public bool IsOn
    {
        get => isOn;
        set
        {
            if (isOn == value) return;
            isOn = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOn)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

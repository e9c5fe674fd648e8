using System.ComponentModel;
using System.Windows.Media;

namespace Fenneza;

/// <summary>One numbered cell of the thumbnail strip.</summary>
public sealed class StripItem : INotifyPropertyChanged
{
    public StripItem(int index) => Index = index;
    public int Index { get; }
    public string Caption => $"{Index + 1}";

    private ImageSource? thumbnail;

    /// <summary>The beat's look, the same picture that goes out.</summary>
    public ImageSource? Thumbnail
    {
        get => thumbnail;
        set { thumbnail = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

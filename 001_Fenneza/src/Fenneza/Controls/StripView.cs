using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace Fenneza;

/// <summary>One slide as a tile: the whole beat with its text, its group's colour and its state.
/// </summary>
public sealed class SlideItem(
    int position, int index, string caption, string text, bool quickEdit) : INotifyPropertyChanged
{
    /// <summary>Where the slide sits in the list.</summary>
    public int Position { get; } = position;
    /// <summary>The beat it carries — several slides share one.</summary>
    public int Index { get; } = index;

    public string Caption { get; } = caption;
    public string Text { get; } = text;
    public Brush? PartColor { get; init; }
    /// <summary>The slide's number within its beat; empty when none is shown.</summary>
    public string Number { get; init; } = "";
    /// <summary>The name written on the sheet for this slide — 1절, 2절 and the like.</summary>
    public string? Label { get; init; }
    public Visibility LabelVisibility => string.IsNullOrEmpty(Label) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>The group's color band around the card, and the ink that stands on it.</summary>
    public Brush Band { get; init; } = GroupTone.Unset;
    public Brush BandInk { get; init; } = Brushes.White;
    /// <summary>The little tag beside the group's name.</summary>
    public Brush PartBadge { get; init; } = GroupTone.UnsetBadge;
    /// <summary>The group's name shown in the tag.</summary>
    public string PartName { get; init; } = "";
    public Visibility PartTagVisibility => string.IsNullOrEmpty(PartName) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>The hotkey shown on the tile; empty when it has none.</summary>
    public string HotKey { get; init; } = "";
    public Visibility HotKeyVisibility => string.IsNullOrEmpty(HotKey) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>The slide carries a sound.</summary>
    public bool HasAudio { get; init; }
    public Visibility AudioVisibility => HasAudio ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>The name of the music that plays when this slide goes out — null when there is none.</summary>
    public string? MusicLabel { get; init; }
    /// <summary>The name of the background picture the slide is missing — null when nothing is missing.</summary>
    public string? MissingBackground { get; init; }
    public Visibility MissingVisibility => MissingBackground == null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility MusicVisibility => MusicLabel == null ? Visibility.Collapsed : Visibility.Visible;
    public string? MusicTip => MusicLabel == null ? null : $"이 슬라이드가 나갈 때 음악: {MusicLabel}";

    /// <summary>The song the slide belongs to — set only where a row needs its own source.</summary>
    public string? SongPath { get; init; }
    /// <summary>False where quick-editing of the slide is off.</summary>
    public bool QuickEdit { get; } = quickEdit;

    private ImageSource? thumbnail;

    /// <summary>A preview for the slide — the very picture that goes out.</summary>
    public ImageSource? Thumbnail
    {
        get => thumbnail;
        set => Set(ref thumbnail, value);
    }

    private int hiddenLines;

    /// <summary>Lines that did not fit on the slide — the tile shows their count.
    /// Changing it also raises CutVisibility and CutText.
    /// </summary>
    public int HiddenLines
    {
        get => hiddenLines;
        set
        {
            Set(ref hiddenLines, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CutVisibility)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CutText)));
        }
    }

    public Visibility CutVisibility => hiddenLines > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string CutText => $"{hiddenLines}줄 잘림";

    private bool isLive;
    public bool IsLive { get => isLive; set => Set(ref isLive, value); }

    private bool isStaged;
    public bool IsStaged { get => isStaged; set => Set(ref isStaged, value); }

    /// <summary>Where the dragged tile would land: −1 = before this one
    /// (the top border), +1 = after (the bottom border), 0 = no highlight.
    /// </summary>
    private int dropSide;
    public int DropSide
    {
        get => dropSide;
        set
        {
            if (Equals(dropSide, value))
            {
                return;
            }

            dropSide = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DropSide)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DropBeforeVisibility)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DropAfterVisibility)));
        }
    }

    public Visibility DropBeforeVisibility => dropSide < 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DropAfterVisibility => dropSide > 0 ? Visibility.Visible : Visibility.Collapsed;

    private bool isSelected;
    public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

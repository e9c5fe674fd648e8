using System.Windows;
using System.Windows.Input;
using Fenneza.Media;

namespace Fenneza;

/// <summary>The media bin's lists and tiles: which list the wall shows, and a press on a tile
/// told apart from a drag that reorders it.</summary>
public partial class MainWindow
{
    /// <summary>The folder of the shelf shown, under the media root.</summary>
    string ShelfFolder => Path.Combine(AppPaths.Root, shelf is "영상" or "이미지" or "음악" ? shelf : "배경");

    /// <summary>A shelf chosen: the wall shows its files, the music list, the share list or the content catalogue.</summary>
    void OnShelf(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string chosen }) return;
        shelf = chosen;
        if (Backgrounds is null || Tracks is null || SharePanel is null || ContentPane is null) return;   // still being built
        bool share = chosen == "공유", content = chosen == "콘텐츠", music = chosen == "음악";
        Backgrounds.Visibility = share || content || music ? Visibility.Collapsed : Visibility.Visible;
        Tracks.Visibility = music ? Visibility.Visible : Visibility.Collapsed;
        SharePanel.Visibility = share ? Visibility.Visible : Visibility.Collapsed;
        ContentPane.Visibility = content ? Visibility.Visible : Visibility.Collapsed;
        if (share) ShowShare();
        else if (content) ShowContent();
        else ShowBackgrounds();
    }

    /// <summary>Shows one media list on the wall, or the whole bin when <paramref name="id"/> is null.</summary>
    void ShowStoredMedia(Guid? id)
    {
        mediaList = MediaLists.Find(id)?.Id;
        ShowMediaList();
        ShowBackgrounds();
    }

    void NewMediaList()
    {
        var name = PromptWindow.Ask(this, "새 목록", "목록 이름")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        ShowStoredMedia(MediaLists.Create(name).Id);
    }

    void RenameMediaList(MediaPlaylist list)
    {
        var name = PromptWindow.Ask(this, "목록 이름 바꾸기", "목록 이름", list.Name)?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        MediaLists.Rename(list.Id, name);
        ShowMediaList();
    }

    void DeleteMediaList(MediaPlaylist list)
    {
        if (MessageBox.Show(this, $"'{list.Name}' 목록을 지울까요? 파일은 지우지 않습니다.", "목록 삭제",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        MediaLists.Delete(list.Id);
        ShowStoredMedia(null);
    }

    /// <summary>A tile pressed: remembered, so the release can be told from a drag.</summary>
    void OnTilePress(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MediaTile tile } element) return;
        mediaPressed = (element, e.GetPosition(element), backgrounds.Concat(tracks).ToList().IndexOf(tile));
    }

    /// <summary>A pressed tile moved far enough: dragged by its path, for the bin's own order or a playlist.</summary>
    void OnTileMove(object sender, MouseEventArgs e)
    {
        if (mediaPressed is not { } pressed || pressed.Element != sender || e.LeftButton != MouseButtonState.Pressed
            || pressed.Element.DataContext is not MediaTile tile) return;
        var moved = e.GetPosition(pressed.Element) - pressed.At;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        mediaPressed = null;
        var data = new DataObject(MediaTileDrag, tile.Path);
        data.SetFileDropList([tile.Path]);
        DragDrop.DoDragDrop(pressed.Element, data, DragDropEffects.Copy | DragDropEffects.Move);
    }

    /// <summary>The press a release ends, when both were on this tile and no drag came between;
    /// a release with no press seen (a tile not wired for dragging) counts as a click.</summary>
    (FrameworkElement Element, Point At, int Index)? MediaReleased(object sender, MouseButtonEventArgs e)
    {
        var pressed = mediaPressed;
        mediaPressed = null;
        if (sender is not FrameworkElement element || pressed is { } p && p.Element != element) return null;
        return pressed ?? (element, e.GetPosition(element), -1);
    }
}

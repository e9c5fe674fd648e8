/*
 * Holds the window's small actions behind menus, buttons and dialogs. Playlist actions ask for a
 * name or memo, pass the trimmed answer to the playlist store and redraw the lists. Slide pickers
 * open a file dialog and give the chosen file to SetSlide. Media tile actions change the live
 * engine or saved settings and then call Send. The remaining helpers build output choices and
 * place windows on a display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Media;
using Fenneza.Playlists;

namespace Fenneza;

public partial class MainWindow
{
    /// <summary>Turns the broadcast output on, saves a picture of it and reports its state.</summary>
    private async Task<string> CheckBroadcastOutput()
    {
        ShelfBackground.IsChecked = true;
        // Selects the last entry in the output list, then waits one second so the output can react
        // before its picture is saved; the null check skips the picture when no output window
        // exists.
        BroadcastOutputs.SelectedIndex = BroadcastOutputs.Items.Count - 1;
        await Task.Delay(TimeSpan.FromSeconds(1));
        broadcastOutput?.SavePicture(Path.Combine(AppPaths.Support, "smoke-방송출력.png"));
        // Runs the same handler a click on the NDI button would run, passing that button as
        // sender.
        OnNdi(NdiButton, new RoutedEventArgs());
        return $"방송 출력 {(broadcastOutput == null ? "없음" : "창")} · NDI {NdiButton.IsChecked} · {BroadcastNote.Text}";
    }

    private static PlaylistItem NumberedCopy(SongEntry song, int k) =>
        new() { Path = song.Path, Title = $"{song.Title} {k}" };

    private static bool TitleAdded(List<PlaylistItem> added, PlaylistItem item) =>
        added.Any(a => a.Title == item.Title);

    private bool MoveFirstTwoSlides(string path) =>
        library.MoveSlides(path, [0, 1], 1, 2);

    private bool AddPreChorus(string path) =>
        library.AddGroup(path, 1, "프리코러스", GroupKinds.Standard[4].Color.ToArray());

    private static MediaStore.Imported ImportBackground(string outside) =>
        MediaStore.Import([outside], AppPaths.Root, "배경");

    private PlaylistRow RowFor(PlaylistItem item, int k) =>
        new(item, $"{k + 1}", item.Title, Detail(item));

    private static void AddMenuItem(ContextMenu menu, string header, bool enabled, Action act)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        // A disabled item stays in the menu but raises no Click, so act never runs for it.
        item.Click += (_, _) => act();
        menu.Items.Add(item);
    }

    private void NewPlaylist()
    {
        var name = PromptWindow.Ask(this, "새 플레이리스트", "이름", "주일 예배", false);
        // A null answer, or one made only of whitespace, creates nothing; otherwise the trimmed
        // name is stored, so "  Sunday  " becomes "Sunday".
        if (name != null && name.Trim().Length > 0)
        {
            playlists.Create(name.Trim(), true);
            ShowPlaylists();
        }
    }

    private void RenamePlaylist(Playlist selected)
    {
        var name = PromptWindow.Ask(this, "이름 바꾸기", "플레이리스트 이름", selected.Name, false);
        if (name != null && name.Trim().Length > 0)
        {
            playlists.Rename(selected.Id, name.Trim());
            ShowPlaylists();
        }
    }

    private void EditPlaylistMemo(Playlist selected)
    {
        var memo = PromptWindow.Ask(this, "운영 메모", "이 예배를 진행하는 사람이 볼 메모 (2절까지만, 헌금 후 광고 둘…)", selected.Memo ?? "", true);
        // Unlike names, blank text is accepted, which lets the memo be cleared; only null leaves
        // it unchanged. A missing memo is shown as empty text.
        if (memo != null)
        {
            playlists.SetMemo(selected.Id, memo);
            ShowPlaylistItems(null);
        }
    }

    private void ImportCuebook()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Cuebook에서 보낸 예배 순서",
            Filter = "Cuebook 예배 순서|*.cuebook|모든 파일|*.*",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool, and a null result counts as cancelled.
        if (dialog.ShowDialog(this).GetValueOrDefault())
            OpenFiles(dialog.FileNames);
    }

    private void PrintOrder(Playlist selected) =>
        LyricsPrint.Print(this, OrderSheet(selected), selected.Name);

    private void SaveOrder(Playlist selected) =>
        LyricsPrint.Save(this, OrderSheet(selected), selected.Name);

    private void DeletePlaylist(Playlist selected)
    {
        // The playlist is deleted only on OK; Cancel or closing the box leaves it untouched.
        if (MessageBox.Show(this, $"'{selected.Name}' 플레이리스트를 지웁니다. 곡 파일은 그대로입니다.", "플레이리스트 지우기",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
        {
            playlists.Delete(selected.Id);
            ShowPlaylists();
        }
    }

    private void AddToPlaylist(SongDetail open, string playlistId)
    {
        // Falls back to StoredTitle when the opened song has no Title.
        var item = new PlaylistItem { Path = open.Path, Title = open.Title ?? open.StoredTitle };
        playlists.Insert(playlistId, [item], null);
        ShowPlaylists();
        // Redraws both lists and passes the new item's Id to the item list.
        ShowPlaylistItems(item.Id);
        Status.Text = $"'{item.Title}'을(를) 플레이리스트에 담았습니다";
    }

    private void AddToNewPlaylist(SongDetail open)
    {
        var playlist = playlists.Create(TodaysName(), true);
        AddToPlaylist(open, playlist.Id);
    }

    private static List<(string, (string, string))> ReadDocuments(List<string> documentFiles) =>
        documentFiles
            .Select(file => (file, LyricDocuments.CanRead(file)
                ? LyricDocuments.Read(file)
                : (null!, LyricDocuments.WhyNot(file))))
            .ToList();

    private static string TakeInEmbedded(string file, bool onAirAtDrop, string open) =>
        EmbeddedSongMedia.TakeIn(file, AppPaths.Songs, Path.Combine(AppPaths.Root, "슬라이드 이미지"), RecycleBin.Send,
            same => onAirAtDrop || string.Equals(open, same, StringComparison.OrdinalIgnoreCase));

    private void SetSongTransition(string path, string? style, double? seconds)
    {
        try
        {
            if (library.SetTransition(path, style, seconds))
            {
                // Reloads the live song and rebuilds the grid only when the changed file is the
                // one on air.
                if (live.Song?.Path == path)
                {
                    live.Reload();
                    BuildGrid();
                }
            }
        }
        catch (EngineException ex)
        {
            // Engine errors go to the status line rather than stopping the action, and
            // ShowTemplate still runs after either outcome.
            Status.Text = ex.Message;
        }

        ShowTemplate();
    }

    private void PickSlideBackground(SlideItem item)
    {
        // Each entry gets a leading asterisk; entries ".png" and ".mp4" would give the pattern
        // "*.png;*.mp4".
        var patterns = string.Join(";", MediaStore.Pictures.Concat(MediaStore.Clips).Select(x => "*" + x));
        var dialog = new OpenFileDialog
        {
            Title = "이 슬라이드의 배경 — 그림이나 영상",
            Filter = $"그림·영상|{patterns}|모든 파일|*.*",
            InitialDirectory = Path.Combine(AppPaths.Root, "배경")
        };
        if (dialog.ShowDialog(this).GetValueOrDefault())
            SetSlide(item, null, null, null, false, null, null, dialog.FileName);
    }

    private void PickSlideSound(SlideItem item)
    {
        var patterns = string.Join(";", MediaStore.Sounds.Select(x => "*" + x));
        var dialog = new OpenFileDialog
        {
            Title = "이 슬라이드가 나갈 때 틀 소리",
            Filter = $"소리|{patterns}|모든 파일|*.*",
            InitialDirectory = Path.Combine(AppPaths.Root, "음악")
        };
        if (dialog.ShowDialog(this).GetValueOrDefault())
            SetSlide(item, null, null, null, false, dialog.FileName, null, null);
    }

    private void BakePicked(string path, string id, List<int> picked)
    {
        // The bake runs inside Arranged, and the template view is redrawn afterwards.
        Arranged(() => library.BakeSlides(path, id, picked), null);
        ShowTemplate();
    }

    private void ShowDivider(string path)
    {
        var divider = gridItems.OfType<SongDivider>().FirstOrDefault(d => SamePath(d.Path, path));
        (SlideGrid.ItemContainerGenerator.ContainerFromItem(divider) as FrameworkElement)?.BringIntoView();
    }

    private void MarkHalf(Border half, bool on, Brush accent)
    {
        half.BorderBrush = on ? accent : (Brush)FindResource("Border");
        half.BorderThickness = new Thickness(on ? 2.5 : 1);
        half.Background = on ? (Brush)FindResource("AccentSoft") : (Brush)FindResource("Panel");
        // Only the first two text blocks are recoloured; the cast fails if the border's child is
        // not a StackPanel.
        foreach (var text in ((StackPanel)half.Child).Children.OfType<TextBlock>().Take(2).ToList())
            text.Foreground = on ? accent : (Brush)FindResource("Text");
    }

    private MenuItem AddMediaMenuItem(ContextMenu menu, string header, Action act)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) =>
        {
            act();
            // Send runs after every media menu action so the output shows the change; the item is
            // returned so callers can adjust it.
            Send();
        };
        menu.Items.Add(item);
        return item;
    }

    private void PlayClip(MediaTile tile, string end) =>
        live.PlayMedia(new MediaCue(tile.Path, true, "video", false, 1, end, FitOf(tile.Path)));

    private void ToggleProp(MediaTile tile)
    {
        live.ToggleProp(tile.Path);
        ShowProps();
    }

    private void PlaySequence(List<string> clips, MediaTile tile) =>
        live.PlayInSequence(clips, Math.Max(clips.IndexOf(tile.Path), 0));

    private void SetFit(MediaTile tile, string fit)
    {
        // The fit is stored per path and saved before the live output is refitted and sent.
        settings.MediaFits[tile.Path] = fit;
        settings.Save();
        live.Refit(tile.Path, fit);
        Send();
    }

    private void AddMediaToOrder(PlaylistStore orders, Playlist order, MediaTile tile)
    {
        orders.Insert(order.Id,
            [new PlaylistItem { Kind = "media", Path = tile.Path, Title = Path.GetFileNameWithoutExtension(tile.Path) }],
            null);
        // The item list is redrawn only when this order is the selected one, keeping the current
        // row by its Id, or null when no row is selected.
        if (ReferenceEquals(orders.Selected, order))
            ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
    }

    private static List<OutputChoice> OutputChoices(string none, string window, List<DisplayInfo> others)
    {
        // The choice list puts "none" first, then one entry per display, then the window choice
        // last.
        var choices = new List<OutputChoice> { new(none, null, false, false) };
        choices.AddRange(others.Select(d => new OutputChoice(d.Label, d, false, false)));
        choices.Add(new OutputChoice(window, null, true, false));
        return choices;
    }

    private static void CenterOn(Window window, DisplayInfo display, int side) =>
        Displays.Move(new WindowInteropHelper(window).Handle,
            display.X + (display.Width - side) / 2,
            display.Y + (display.Height - side) / 2,
            side, side);

    private static bool IsNewDisplay(DisplayInfo d, string holding, HashSet<string> before) =>
        d.Device != holding && !before.Contains(DisplayId(d));
}

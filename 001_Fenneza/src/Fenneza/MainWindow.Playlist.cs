/*
 * Runs the playlist side of the writing screen: choosing rows, its own press, move and release
 * drag in place of the ListBox's click selection, drops of songs, rows, media and Cuebook files,
 * and the row and playlist menus. OnRowPress records the list, row and point in pressed. OnRowMove
 * starts a drag once the pointer passes the system drag distance; otherwise OnRowRelease treats
 * the gesture as a click. The choosing flag is set while code changes the selection, so
 * OnPlaylistItemChosen can tell a deliberate single choice from a Ctrl or Shift extension.
 * rightClicked holds the row under the last right-click for the menus, and insertion is the
 * adorner that marks the drop gap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Fenneza.Captions;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Playlists;
using Fenneza.Media;

namespace Fenneza;

/// <summary>The writing screen's own movement — the library filling, a playlist choosing
/// what airs, dragging rows into order — none of which is a service change until the
/// operator is on the air.</summary>
public partial class MainWindow
{
    /// <summary>
    /// A missing file shows only that. Otherwise the non-empty parts are joined with " · ": a media
    /// label, the note, and the minutes when the service timer is on. For example, a media row with
    /// an empty note and Minutes 5 gives "미디어 · 5분".
    /// </summary>
    private string Detail(PlaylistItem item) => PlaylistStore.IsMissing(item)
        ? "파일 없음"
        : string.Join(" · ", new[] { item.Kind == "media" ? "미디어" : "", item.Note,
                settings.ServiceTimer && item.Minutes is { } minutes ? $"{minutes}분" : "" }
              .Where(t => t.Length > 0));

    private void OnPlaylistItemChosen(object sender, SelectionChangedEventArgs e)
    {
        // Any new selection forgets the right-clicked row, so MenuSong falls back to the current
        // selection.
        rightClicked = null;
        // && binds tighter than ||, so a Ctrl or Shift selection is ignored only when code is not
        // choosing. Refilling, multiple selections and rows whose file is missing are always
        // ignored.
        if (filling || PlaylistItems.SelectedItems.Count != 1
            || !choosing
            && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0
            || PlaylistItems.SelectedItem is not PlaylistRow { Item: { } item }
            || PlaylistStore.IsMissing(item)) return;
        // A song opens in the editor and the library scrolls to it, even when the user selected it
        // directly.
        if (item.Kind == "song")
        {
            browsing = true;
            Open(item.Path);
            ScrollBrowseTo(item.Path);
            return;
        }
        // Media runs only when ChooseRow or a release set choosing, not when the list's own
        // selection moved.
        if (choosing) RunMedia(item);
    }

    /// <summary>One click chooses a row; drag is reserved for putting rows somewhere else.</summary>
    private void ChooseRow(int index)
    {
        // Clicking the only selected media row again does not change the selection, so no
        // SelectionChanged follows; it runs the media here instead.
        if (PlaylistItems.SelectedItems.Count == 1 && PlaylistItems.SelectedIndex == index &&
            PlaylistItems.SelectedItem is PlaylistRow { Item: { Kind: "media" } item } &&
            !PlaylistStore.IsMissing(item))
        {
            RunMedia(item);
            return;
        }
        // With choosing set, OnPlaylistItemChosen accepts the change whatever keys are held and
        // runs media rows.
        choosing = true;
        try
        {
            // A multiple selection is cleared first, so setting SelectedIndex leaves exactly one
            // row chosen.
            if (PlaylistItems.SelectedItems.Count > 1) PlaylistItems.SelectedItems.Clear();
            PlaylistItems.SelectedIndex = index;
        }
        finally { choosing = false; }
    }

    private void RunMedia(PlaylistItem item)
    {
        // Sound files go straight to the music player, with or without a live screen.
        if (MediaStore.KindOf(item.Path) == MediaStore.Kind.Sound) { Music.PlayNow(item.Path); return; }
        // A picture or video needs a live screen to act as its background; without one nothing
        // happens.
        if (live is not null)
        {
            // Music plays beside the slide; a picture or video in the list goes to the screen
            // as its background.
            var picture = MediaStore.KindOf(item.Path) == MediaStore.Kind.Clip;
            // The background kind is "video" for clips and "image" for anything else; fit comes
            // from BackgroundFitOf, and Send pushes the change out.
            live.SetBackground(new(item.Path, File.Exists(item.Path), picture ? "video" : "image", true, 1.0, "loop",
                BackgroundFitOf(item.Path)));
            Send();
        }
    }

    private void OnRightClickRow(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its row, so a right-click on the text inside a row
        // still finds the row's data.
        DependencyObject? hit = e.OriginalSource as DependencyObject;
        while (hit is not null and not ListBoxItem) hit = VisualTreeHelper.GetParent(hit);
        rightClicked = (hit as ListBoxItem)?.DataContext;
        // A right-click off every row is marked handled, and rightClicked stays null.
        e.Handled = rightClicked is null;
    }

    private static ListBoxItem? RowAt(object? source)
    {
        var at = source as DependencyObject;
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so text elements such as a
        // Run climb through their logical parent.
        while (at is not null and not ListBoxItem) at = at is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at);
        return at as ListBoxItem;
    }

    private void OnRowPress(object sender, MouseButtonEventArgs e)
    {
        pressed = null;
        // Only plain single clicks on a row are taken over; double clicks and modified clicks keep
        // the ListBox's own handling.
        if (sender is not ListBox list || Keyboard.Modifiers != ModifierKeys.None || e.ClickCount > 1 ||
            RowAt(e.OriginalSource) is not { } item) return;
        pressed = (list, item, e.GetPosition(list));
        // Handling the press keeps the ListBox from selecting on mouse-down, so the choice waits
        // for release or becomes a drag.
        e.Handled = true;
    }

    private void OnRowMove(object sender, MouseEventArgs e)
    {
        if (pressed is not { } pressing || sender != pressing.List) return;
        // The button was let go outside the handlers, so the stale press is dropped rather than
        // starting a drag later.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            pressed = null;
            return;
        }
        var moved = e.GetPosition(pressing.List) - pressing.At;
        // Movement under the system drag distance on both axes is still a click in progress.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        pressed = null;
        // A library song travels as the entry itself; a playlist row travels only as its item id,
        // which the drop passes to Move.
        DataObject? data = pressing.Item.DataContext switch
        {
            SongEntry song => new DataObject(SongDrag, song),
            PlaylistRow row => new DataObject(RowDrag, row.Item.Id),
            _ => null
        };
        if (data is null) return;
        // DoDragDrop blocks until the drop ends, and the finally removes the insertion line even
        // when the drag is cancelled.
        try { DragDrop.DoDragDrop(pressing.Item, data, DragDropEffects.Copy | DragDropEffects.Move); }
        finally { ShowInsertion(null); }
    }

    private void OnRowRelease(object sender, MouseButtonEventArgs e)
    {
        if (pressed is not { } pressing || sender != pressing.List) return;
        pressed = null;
        // A release over a different row than the press is neither a click nor a drag.
        if (RowAt(e.OriginalSource) != pressing.Item) return;
        e.Handled = true;
        pressing.Item.Focus();
        var row = pressing.Item.DataContext;
        // Clicking inside a multiple selection collapses it to this row.
        if (pressing.List.SelectedItems.Count > 1)
        {
            choosing = true;
            try { pressing.List.SelectedItems.Clear(); pressing.List.SelectedItem = row; }
            finally { choosing = false; }
            return;
        }
        // The first click on a row only selects it.
        if (!Equals(pressing.List.SelectedItem, row))
        {
            choosing = true;
            try { pressing.List.SelectedItem = row; }
            finally { choosing = false; }
            return;
        }
        // A further click on the chosen media row runs it again.
        if (row is PlaylistRow { Item: { Kind: "media" } mediaItem } && !PlaylistStore.IsMissing(mediaItem))
        {
            RunMedia(mediaItem);
            return;
        }
        // The second click on the row already picked opens it into the editor, without a
        // separate double-click target.
        var path = row switch
        {
            SongEntry song => song.Path,
            PlaylistRow { Item: { Kind: "song" } recorded } when !PlaylistStore.IsMissing(recorded) => recorded.Path,
            _ => null
        };
        // The song opens only when it is not already the one on the live screen.
        if (path is not null && live?.Song?.Path != path) Open(path);
    }

    /// <summary>Which row a release at this point names and which way its gap opens — the
    /// half the pointer landed in decides before or after, so dragging a row past the middle
    /// of its neighbour reads as moving it that way.</summary>
    private (int Index, double Top) GapAt(DragEventArgs e)
    {
        int count = PlaylistItems.Items.Count;
        if (RowAt(PlaylistItems.InputHitTest(e.GetPosition(PlaylistItems))) is { } row &&
            PlaylistItems.ItemContainerGenerator.IndexFromContainer(row) is var index && index >= 0)
        {
            // The half of the row decides. For a row 30 high, a pointer at 10 gives the gap before
            // it (index, top y); at 20 it gives index+1 with top y+30.
            bool before = e.GetPosition(row).Y < row.ActualHeight / 2;
            double y = row.TranslatePoint(new Point(0, 0), PlaylistItems).Y;
            return (before ? index : index + 1, before ? y : y + row.ActualHeight);
        }
        // Empty space below the rows means the end, marked under the last visible row.
        if (count > 0 && PlaylistItems.ItemContainerGenerator.ContainerFromIndex(count - 1) is ListBoxItem last && last.IsVisible)
            return (count, Math.Min(last.TranslatePoint(new Point(0, last.ActualHeight), PlaylistItems).Y,
                PlaylistItems.ActualHeight - 2));
        // With no realized last row, the gap is the end: at 4 in an empty list, otherwise just
        // above the list's bottom edge.
        return (count, count == 0 ? 4 : PlaylistItems.ActualHeight - 2);
    }

    /// <summary>The line stays where the drop would put it and goes at the first one that won't.</summary>
    private void ShowInsertion(double? at)
    {
        // The adorner is made only once, on the first visible position; afterwards null hides it
        // by setting At instead of removing it.
        if (insertion is null && at is not null && AdornerLayer.GetAdornerLayer(PlaylistItems) is { } layer)
        {
            insertion = new InsertionLine(PlaylistItems, (Brush)FindResource("Accent")!);
            layer.Add(insertion);
        }
        if (insertion is not null) insertion.At = at;
    }

    private void OnPlaylistDragOver(object sender, DragEventArgs e)
    {
        bool song = e.Data.GetDataPresent(SongDrag), row = e.Data.GetDataPresent(RowDrag);
        // Cuebook files open as services rather than going into a gap, so no line is shown.
        if (CuebookFiles(e) is { Count: > 0 })
        {
            e.Effects = playlists is null ? DragDropEffects.None : DragDropEffects.Copy;
            ShowInsertion(null);
            e.Handled = true;
            return;
        }
        // Media files show the insertion line where the drop will put them.
        if (MediaFiles(e) is { Count: > 0 })
        {
            e.Effects = playlists is null ? DragDropEffects.None : DragDropEffects.Copy;
            ShowInsertion(e.Effects == DragDropEffects.None ? null : GapAt(e).Top);
            e.Handled = true;
            return;
        }
        // A row held over the playlist names does not land among the rows.
        if (row && OverPlaylistNames(e))
        {
            e.Effects = DragDropEffects.None;
            ShowInsertion(null);
            e.Handled = true;
            return;
        }
        // Library songs copy in, rows move, and nothing is accepted while there is no playlist
        // store.
        e.Effects = playlists is null ? DragDropEffects.None : song ? DragDropEffects.Copy :
            row ? DragDropEffects.Move : DragDropEffects.None;
        ShowInsertion(e.Effects == DragDropEffects.None ? null : GapAt(e).Top);
        e.Handled = true;
    }

    private void OnPlaylistDragLeave(object sender, DragEventArgs e) => ShowInsertion(null);

    /// <summary>Whether the pointer is over the playlist names above or below the rows.</summary>
    private bool OverPlaylistNames(DragEventArgs e)
    {
        for (var at = e.OriginalSource as DependencyObject; at is not null;
            at = at is Visual ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
        {
            if (at == PlaylistsAbove || at == PlaylistsBelow) return true;
            if (at == PlaylistItems) return false;
        }
        return false;
    }

    private void OnPlaylistDrop(object sender, DragEventArgs e)
    {
        ShowInsertion(null);
        e.Handled = true;
        // The drop is marked handled and the line cleared before the store check, so nothing else
        // acts on a drop that lands nowhere.
        if (playlists is null) return;
        if (CuebookFiles(e) is { Count: > 0 } services)
        {
            // BeginInvoke opens the files after the drop handler has returned, not inside the drag
            // call.
            Dispatcher.BeginInvoke(() => OpenFiles(services));
            return;
        }
        // A row dropped on a playlist name is not a move between rows.
        if (e.Data.GetDataPresent(RowDrag) && OverPlaylistNames(e)) return;
        // The gap is read before anything is inserted, so the index refers to the rows as they
        // were shown.
        int at = GapAt(e).Index;
        if (MediaFiles(e) is { Count: > 0 } media)
        {
            // With no playlist selected, a new one named for today is created and selected to
            // receive the drop.
            var target = playlists.Selected ?? playlists.Create(TodaysName(), true);
            var added = media.Select(path => new PlaylistItem { Kind = "media", Path = path,
                Title = Path.GetFileNameWithoutExtension(path) }).ToList();
            playlists.Insert(target.Id, added, at);
            ShowPlaylists();
            // The refreshed list selects the first inserted item.
            ShowPlaylistItems(added[0].Id);
        }
        else if (e.Data.GetData(SongDrag) is SongEntry song)
        {
            var target = playlists.Selected ?? playlists.Create(TodaysName(), true);
            var item = new PlaylistItem { Path = song.Path, Title = song.Title };
            playlists.Insert(target.Id, new[] { item }, at);
            ShowPlaylists();
            ShowPlaylistItems(item.Id);
        }
        else if (e.Data.GetData(RowDrag) is string id && playlists.Selected is { } run && playlists.Move(run.Id, id, at))
            ShowPlaylistItems(id);
    }

    private void OnRowMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Negative cursor values mean the menu opened without a pointer position, so the earlier
        // right-clicked row no longer applies.
        if (e.CursorLeft < 0 && e.CursorTop < 0) rightClicked = null;
        if (sender == Songs) FillSongMenu();
        FillMinutesMenu();
        // The remove entry names a count when more than one row would be removed.
        int count = RowsToRemove().Count;
        RemoveRowsMenu.Header = count > 1 ? $"선택한 {count}개 빼기" : "목록에서 빼기";
        // Undo is offered only while the last removal belongs to the playlist now selected.
        RestoreRowsMenu.Visibility = lastRemoved is { } last && last.Playlist == playlists?.Selected?.Id
            ? Visibility.Visible : Visibility.Collapsed;
        RestoreRowsMenu.Header = lastRemoved is { } undo
            ? $"뺀 항목 되돌리기 ({undo.Removed.Count}개)"
            : "뺀 항목 되돌리기";
    }

    /// <summary>The order sheet in the order airing follows — the run's rows and the lyrics
    /// each song carries.</summary>
    private IReadOnlyList<LyricsSheet.Line> OrderSheet(Playlist playlist) =>
        LyricsSheet.Lines(playlist, path =>
        {
            // A song whose file is gone or fails to load yields null rather than stopping the
            // sheet.
            try { return File.Exists(path) ? library?.Song(path) : null; }
            catch (EngineException) { return null; }
        });

    private void OnPrintSong(object sender, RoutedEventArgs e)
    {
        if (SongSheet() is { } sheet) LyricsPrint.Print(this, sheet.Lines, sheet.Title);
    }

    private void OnTranslateSong(object sender, RoutedEventArgs e)
    {
        // SongTargets decides which library songs count; an empty result does nothing.
        if (SongTargets() is { Count: > 0 } songs)
            TranslateSongs(songs.Select(song => (song.Path, song.Title)).ToList());
    }

    private void OnTranslatePlaylistSongs(object sender, RoutedEventArgs e)
    {
        // Only selected song rows with existing files count, each path once regardless of letter
        // case.
        var songs = PlaylistItems.SelectedItems.OfType<PlaylistRow>()
            .Where(row => row.Item.Kind == "song" && File.Exists(row.Item.Path))
            .DistinctBy(row => row.Item.Path, StringComparer.OrdinalIgnoreCase)
            .Select(row => (row.Item.Path, row.Item.Title))
            .ToList();
        if (songs.Count == 0) { Status.Text = "번역할 곡을 플레이리스트에서 고르십시오"; return; }
        TranslateSongs(songs);
    }

    /// <summary>The translation window for the chosen songs, with a dated folder of its own;
    /// the song on the live screen is reloaded when the window wrote it.</summary>
    private void TranslateSongs(IReadOnlyList<(string Path, string Title)> songs)
    {
        if (library is null) return;
        // The backup folder is stamped to the minute, so each opening of the window gets its own
        // folder.
        var folder = Path.Combine(AppPaths.Store, "Fenneza 백업", $"영어 번역 만들기 {DateTime.Now:yyyy-MM-dd HHmm}");
        // The callback turns translation on for the live screen unless it is missing, already
        // showing it or locked, saves the setting, and returns whether it changed anything.
        var window = new LyricTranslationWindow(library, songs, settings, translationKeys,
            folder, () =>
            {
                if (live is null || live.ShowsTranslation || live.IsOutputLocked) return false;
                live.ShowsTranslation = true;
                settings.ShowsTranslation = true;
                settings.Save();
                ShowTranslationButton();
                Send();
                return true;
            }) { Owner = this };
        window.ShowDialog();
        // After the modal window closes, the live song is reloaded and resent only if the window
        // wrote its file.
        if (live?.Song is { } open && window.Written.Any(p => string.Equals(p, open.Path, StringComparison.OrdinalIgnoreCase)))
        {
            live.Reload();
            BuildGrid();
            Send();
        }
    }

    private void OnSaveSongText(object sender, RoutedEventArgs e)
    {
        if (SongSheet() is { } sheet) LyricsPrint.Save(this, sheet.Lines, sheet.Title);
    }

    private (IReadOnlyList<LyricsSheet.Line> Lines, string Title)? SongSheet()
    {
        // A failed load reports the engine's message in the status bar and prints or saves
        // nothing.
        if (library is null || MenuSong() is not { } song) return null;
        try { return (LyricsSheet.Lines(library.Song(song.Path), song.Title), song.Title); }
        catch (EngineException ex) { Status.Text = ex.Message; return null; }
    }

    private SongEntry? MenuSong() => rightClicked as SongEntry ?? Songs.SelectedItem as SongEntry;

    /// <summary>The same menu the row offers, opened by a button because a click on it is a
    /// click on the window — there is no row under the pointer to right-click.</summary>
    private void OnPlaylistMenu(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click; selected is captured now, so every action works on
        // the playlist selected when the menu opened.
        if (playlists is null) return;
        var selected = playlists.Selected;
        var menu = new ContextMenu { PlacementTarget = PlaylistMenuButton };
        // Each entry is a menu item that runs its action on click and is greyed out when on is
        // false.
        void Entry(string header, bool on, Action action)
        {
            var item = new MenuItem { Header = header, IsEnabled = on };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Entry("새 플레이리스트…", true, () =>
        {
            var name = PromptWindow.Ask(this, "새 플레이리스트", "이름", TodaysName());
            // Create can return null, in which case nothing is refreshed.
            if (name is not null && playlists.Create(name, true) is { } made)
            {
                ShowPlaylists(); ShowPlaylistItems(made.Id);
                Status.Text = "담을 곡을 보관함에서 골라 끌어다 놓거나, 카드의 목록 버튼을 쓰십시오";
            }
        });
        Entry("이름 바꾸기…", selected is not null, () =>
        {
            var name = PromptWindow.Ask(this, "이름 바꾸기", "이름", selected!.Name);
            if (name is not null) { playlists.Rename(selected.Id, name); ShowPlaylists(); }
        });
        Entry("운영 메모…", selected is not null, () =>
        {
            // Cancelling the prompt returns null and leaves the memo unchanged.
            var note = PromptWindow.Ask(this, "운영 메모", "강도, 공연 순서, 전화기 확인, 문제 시 대체곡", selected!.Memo ?? "", lines: true);
            if (note is not null)
            {
                playlists.SetMemo(selected.Id, note);
                // After a memo change, AutoSave.Note is handed the store, a refresh of the
                // playlist list and a status callback.
                AutoSave.Note(this, playlists, () => ShowPlaylists(), text => Status.Text = text);
            }
        });
        menu.Items.Add(new Separator());
        Entry("Cuebook에서 가져오기…", library is not null, OnCuebook);
        Entry("Cuebook 파일 열기…", library is not null, ImportCuebook);
        menu.Items.Add(new Separator());
        Entry("순서지 인쇄…", selected is not null, () =>
        {
            // An empty playlist gets a status message instead of an empty printout.
            if (selected is { Items.Count: > 0 })
                LyricsPrint.Print(this, OrderSheet(selected), $"{selected.Name} 순서지");
            else Status.Text = "인쇄할 항목이 없습니다";
        });
        Entry("순서지를 텍스트로 저장…", selected is not null, () =>
        {
            if (selected is { Items.Count: > 0 }) LyricsPrint.Save(this, OrderSheet(selected), $"{selected.Name} 순서지");
            else Status.Text = "저장할 항목이 없습니다";
        });
        menu.Items.Add(new Separator());
        Entry("플레이리스트 지우기", selected is not null, () =>
        {
            // Deletion asks for confirmation first; the message states that song files stay.
            if (selected is not null && MessageBox.Show(this,
                    $"'{selected.Name}' 플레이리스트를 지울까요? 곡 파일은 지워지지 않습니다.",
                    "플레이리스트 지우기", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                playlists.Delete(selected.Id);
                ShowPlaylists();
            }
        });
        menu.IsOpen = true;
    }

    private void OnPlaylistStartOver(object sender, RoutedEventArgs e)
    {
        // Starting over is offered only when the store says it can; it needs the user's OK first.
        if (playlists is not { CanStartOver: true }) return;
        if (MessageBox.Show(this, "읽지 못한 플레이리스트 파일은 사본으로 남겨 두고 빈 목록에서 다시 시작합니다.",
                "새로 시작", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
        {
            playlists.StartOver();
            ShowPlaylists();
        }
    }

    private void OnPlaylistTryAgain(object sender, RoutedEventArgs e)
    {
        // The list is redrawn after retrying, even when there is no store.
        playlists?.TryAgain();
        ShowPlaylists();
    }

    /// <summary>
    /// Month and day without a year or zero-padding, used as the default name for new playlists.
    /// </summary>
    private static string TodaysName() => $"{DateTime.Now.Month}월 {DateTime.Now.Day}일";
}

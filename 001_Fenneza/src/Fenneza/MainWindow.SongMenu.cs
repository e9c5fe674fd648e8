/*
 * Handles the song and playlist menus of the main window. These handlers add the open or chosen
 * songs to a playlist, rename and delete library songs, and build event-program and
 * photo-slideshow songs. They also take in outside files, turning cuebook files into playlists and
 * importing the rest, and they move, annotate and remove playlist rows. Most handlers first return
 * when library or playlists is null, then change the store and redraw through ShowSongs,
 * ShowPlaylists and ShowPlaylistItems. While something is on air, several paths only add to lists
 * instead of opening what they made, so the shown picture is not replaced.
 */
using System.Windows;
using System.Windows.Controls;
using Fenneza.Cuebook;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Playlists;
using Fenneza.Remote;
using Fenneza.Text;

namespace Fenneza;

/// <summary>큐레이터 창</summary>
public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>
    /// Builds a dropdown under the clicked control: one entry per playlist plus a new one named
    /// from TodaysName. Picking an entry inserts the song currently open in live. Returns quietly
    /// when there is no playlist store, no open song, or the sender is not a FrameworkElement.
    /// </summary>
    private void OnAddOpenSong(object sender, RoutedEventArgs e)
    {
        if (playlists == null || live?.Song is not { } open) return;
        if (sender is not FrameworkElement target) return;
        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var playlist in playlists.Playlists)
        {
            // Copied to a local so each click handler inserts into its own playlist rather than
            // sharing a loop variable.
            var id = playlist.Id;
            var item = new MenuItem { Header = playlist.Name };
            item.Click += (_, _) =>
            {
                playlists.Insert(id, [new PlaylistItem { Path = open.Path, Title = open.Title }], null);
                ShowPlaylists();
            };
            menu.Items.Add(item);
        }
        // The separator appears only when playlists exist, so an empty store shows just the
        // new-playlist entry.
        if (playlists.Playlists.Count > 0) menu.Items.Add(new Separator());
        var newItem = new MenuItem { Header = "새 플레이리스트(" + TodaysName() + ")" };
        newItem.Click += (_, _) =>
        {
            var made = playlists.Create(TodaysName());
            playlists.Insert(made.Id, [new PlaylistItem { Path = open.Path, Title = open.Title }], null);
            ShowPlaylists();
        };
        menu.Items.Add(newItem);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Adds every SongTargets entry to the selected playlist, or to a freshly created one when none
    /// is selected. The view is then redrawn with the playlist's last item as the row to select.
    /// </summary>
    private void OnAddToPlaylist(object sender, RoutedEventArgs e)
    {
        var songs = SongTargets();
        if (playlists == null || songs.Count == 0) return;
        var playlist = playlists.Selected ?? playlists.Create(TodaysName());
        var items = songs.Select(s => new PlaylistItem { Path = s.Path, Title = s.Title }).ToList();
        playlists.Insert(playlist.Id, items, null);
        ShowPlaylists();
        ShowPlaylistItems(playlist.Items.LastOrDefault()?.Id);
    }

    /// <summary>
    /// Renames the menu's song through the library, which returns the new path. Playlists, usage
    /// and live are then repointed from the old path to it.
    /// </summary>
    private void OnRenameSong(object sender, RoutedEventArgs e)
    {
        if (library == null || MenuSong() is not { } chosen) return;
        var title = PromptWindow.Ask(this, "곡 이름 바꾸기", "곡 파일 이름도 같이 바뀝니다. 플레이리스트는 그대로 따라옵니다.",
                                     chosen.Title);
        // A null title means the prompt was cancelled.
        if (title == null)
        {
                    return;
        }
        try
        {
            var renamed = library.Rename(chosen.Path, title);
            // An unchanged path means nothing moved on disk, so there is nothing to repoint.
            if (renamed == chosen.Path)
            {
                        return;
            }

            var storedName = Path.GetFileNameWithoutExtension(renamed);
            // Read before ShowSongs rebuilds the list, so the selection can be put back on the
            // renamed entry afterwards.
            var wasSelected = (Songs.SelectedItem as SongEntry)?.Path == chosen.Path;
            playlists?.Repoint(chosen.Path, renamed, storedName);
            usage?.Repoint(chosen.Path, renamed, storedName);
            if (live != null)
            {
                // Paths are compared case-insensitively. Live is told of the move in both
                // branches, but only when the open song is the renamed one are its title,
                // openStamp and grid refreshed.
                if (string.Equals(live.Song?.Path, chosen.Path, StringComparison.OrdinalIgnoreCase))
                {
                    live.Moved(chosen.Path, renamed);
                    this.SongTitle.Text = live.Song?.Title ?? live.Song?.StoredTitle ?? storedName;
                    this.openStamp = FileState(renamed);
                    BuildGrid();
                }
                else
                {
                    live.Moved(chosen.Path, renamed);
                }
            }

            ShowSongs();
            // Redraws playlist rows, keeping the currently selected row by its item id.
            ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
            if (wasSelected)
            {
                        // Re-selects the renamed entry by exact path and scrolls to it only when
                        // it was found.
                        this.Songs.SelectedItem = (this.Songs.ItemsSource as IEnumerable<SongEntry>)?.FirstOrDefault(s => s.Path == renamed);
            if (this.Songs.SelectedItem != null)
            {
                        this.Songs.ScrollIntoView(this.Songs.SelectedItem);
            }
            }
        }
        catch (EngineException ex)
        {
            // When Rename throws, none of the repointing steps run and only a warning is shown.
            MessageBox.Show(this, ex.Message, "이름을 바꾸지 못했습니다", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// More than one target goes to the batch delete. Otherwise the single target, or failing that
    /// the menu's song, is deleted with this window owning the prompt.
    /// </summary>
    private void OnDeleteSong(object sender, RoutedEventArgs e)
    {
        var targets = SongTargets();
        if (targets.Count > 1)
        {
                    DeleteSongs(targets);
        }
        else if ((targets.FirstOrDefault() ?? MenuSong()) is { } one)
        {
                    DeleteSong(one.Path, one.Title, this);
        }
    }

    /// <summary>곡 하나 지우기 · 지웠으면 참</summary>
    private bool DeleteSong(string path, string title, Window asking)
    {
        if (library == null)
        {
                    return false;
        }

        // 송출 중인 곡은 지우지 않음
        if (OnAir && live?.LivePosition != null && string.Equals(live.Song?.Path, path, StringComparison.OrdinalIgnoreCase))
        {
            // The song stays; only the status line explains why.
            this.Status.Text = KoreanText.KeepAll($"'{title}'은(는) 지금 송출 중이라 지우지 않습니다. 화면에서 내린 뒤에 지웁니다.");
            return false;
        }

        // Cancel is the default button, so pressing Enter does not delete.
        var result = MessageBox.Show(asking, $"'{title}'을(를) 휴지통으로 보냅니다.", "곡 지우기",
                                     MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);

        if (result != MessageBoxResult.OK)
        {
            return false;
        }

        // If the recycle bin refuses, the library is left untouched and false is returned.
        if (!RecycleBin.Send(path))
        {
            this.Status.Text = $"'{title}'을(를) 지우지 못했습니다";
            return false;
        }

        // The library forgets the song only after the file has gone. If the deleted song is the
        // open one, even when not on air, live is closed, the title and grid are cleared, and Send
        // pushes the empty state.
        library.Forget(path);
        if (live != null && string.Equals(live.Song?.Path, path, StringComparison.OrdinalIgnoreCase))
        {
            live.Close();
            SongTitle.Text = "";
            BuildGrid();
            ShowAutoAdvance();
            Send();
        }
        ShowSongs();
        // Rows are redrawn without keeping a selected row.
        ShowPlaylistItems(null);
        Status.Text = $"'{title}'을(를) 휴지통으로 보냈습니다";
        return true;
    }

    /// <summary>
    /// Runs the event program dialog and saves its items as a new library song under the resolved
    /// title. A playlist of the same title holding that song is created as well.
    /// </summary>
    private void OnEventProgram(object sender, RoutedEventArgs e)
    {
        if (library == null || playlists == null) return;
        var program = new EventProgramWindow { Owner = this };
        bool? made = program.ShowDialog();
        if (made != true) return;

        var title = program.ResolvedTitle;
        try
        {
            var spec = EventProgram.Song(title, program.Items);
            var path = library.NewSong(spec);

            // 예배 중에는 송출을 끊지 않고 플레이리스트에만 걸어 둠
            var onAir = live?.AnythingSent ?? false;
            var list = playlists.Create(title, !onAir);
            playlists.Insert(list.Id, [new PlaylistItem { Path = path, Title = spec.Title }]);
            ShowPlaylists();
            ShowSongs();
            // On air, the new song is left unopened so the current output is not replaced.
            if (onAir) Status.Text = $"송출 중이라 열지 않고 플레이리스트 '{title}'에만 넣었습니다";
            else Open(path);
            AppLog.Note("library", $"식순 · 항목 {program.Items.Count}");
        }
        catch (EngineException ex)
        {
            Status.Text = "식순을 저장하지 못했습니다: " + ex.Message;
        }
    }

    /// <summary>
    /// Asks for a folder and builds a photo deck from its pictures. An empty folder only sets a
    /// status message and saves nothing.
    /// </summary>
    private void OnSlideshow(object sender, RoutedEventArgs e)
    {
        if (library == null) return;
        var picker = new Microsoft.Win32.OpenFolderDialog { Title = "사진이 든 폴더" };
        if (picker.ShowDialog(this) != true) return;

        var photos = EventProgram.Photos(picker.FolderName);
        if (photos.Count == 0) { Status.Text = "그 폴더에 사진이 없습니다"; return; }
        try
        {
            var path = library.NewDeck(EventProgram.SlideshowTitle(picker.FolderName), photos, Array.Empty<string>(), "fill", "행사");
            ShowSongs();
            // 예배 중 — 열지 않고 곡 목록에만 넣음 · 열면 보이던 그림이 슬라이드쇼로 바뀜
            if (live?.AnythingSent ?? false)
            {
                Status.Text = "송출 중이라 열지 않고 곡 목록에만 넣었습니다 — 열면 6초마다 넘어감";
                AppLog.Note("library", $"사진 슬라이드쇼 · {photos.Count}장 · 송출 중이라 열지 않음");
                return;
            }

            Open(path);
            // Open swallows EngineException, so auto-advance (6 seconds, looping) is set only when
            // the deck actually became the open song.
            if (live?.Song?.Path == path)
            {
                live.AutoAdvanceSeconds = 6; live.AutoAdvanceLoops = true; live.AutoAdvanceOn = true;
                ShowAutoAdvance();
            }
            AppLog.Note("library", $"사진 슬라이드쇼 · {photos.Count}장");
        }
        catch (EngineException ex)
        {
            Status.Text = "슬라이드쇼를 저장하지 못했습니다: " + ex.Message;
        }
    }

    /// <summary>바깥에서 넘어온 파일을 받음 · 창을 앞으로 가져옴</summary>
    internal void Arrived(IReadOnlyList<string> files)
    {
        // Restoring first lets Activate bring a minimized window forward.
        if (WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(this);
        Activate();
        if (files.Count > 0) OpenFiles(files);
    }

    /// <summary>받은 파일들 · 예배 순서 파일이면 플레이리스트로, 나머지는 가져오기로</summary>
    internal void OpenFiles(IReadOnlyList<string> paths)
    {
        // Before both stores exist, files are queued in pendingFiles and nothing is opened.
        if (library == null || playlists == null)
        {
            pendingFiles.AddRange(paths);
            return;
        }

        // The extension test ignores case, so "A.CUEBOOK" counts as a cuebook. Except also drops
        // duplicates, so a path given twice among the others is imported once.
        var books = paths.Where(p => p.EndsWith(".cuebook", StringComparison.OrdinalIgnoreCase)).ToList();
        if (books.Count > 0) OpenCuebookFiles(books);
        var others = paths.Except(books).ToList();
        if (others.Count > 0) ImportFiles(others);
    }

    /// <summary>
    /// Null when the drag carries no file list; otherwise only files whose media kind is not Other,
    /// which may leave an empty list.
    /// </summary>
    private static List<string>? MediaFiles(DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return null;
        return files.Where(f => Media.MediaStore.KindOf(f) != Media.MediaStore.Kind.Other).ToList();
    }

    private static List<string>? CuebookFiles(DragEventArgs e) =>
        (e.Data.GetData(DataFormats.FileDrop) as string[])?
            .Where(f => f.EndsWith(".cuebook", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>곡 목록의 (파일 이름, 경로) · 예배 순서의 곡을 맞춰 볼 때 씀</summary>
    private List<(string Name, string Path)> CuebookLibrary() =>
        library?.Songs("", null).Songs.Select(s => (Path.GetFileNameWithoutExtension(s.Path), s.Path)).ToList() ?? new();

    /// <summary>
    /// Reads each cuebook file, skipping any over 5 * 1024 * 1024 = 5,242,880 bytes. Every service
    /// in it is upserted as a playlist keyed on its service id, and the result is reported once at
    /// the end.
    /// </summary>
    private void OpenCuebookFiles(IReadOnlyList<string> files)
    {
        if (playlists == null) return;
        // On air, the selected playlist is remembered and restored in finally, so it stays
        // selected whatever the imports do, even when an exception escapes.
        var onAir = OnAir ? playlists.SelectedId : null;
        var library = CuebookLibrary();
        var results = new List<CuebookImport.Result>();
        string? rest = null;
        try
        {
            foreach (var file in files)
            {
                try
                {
                    if (new FileInfo(file).Length > 5 * 1024 * 1024)
                    {
                        rest = Path.GetFileName(file) + "은(는) 예배 순서 파일로 보기엔 너무 큽니다";
                        continue;
                    }

                    var bundle = CuebookClient.Decode(File.ReadAllText(file));
                    foreach (var service in bundle.Services)
                    {
                        var result = CuebookImport.Make(service, library, AppPaths.Songs);
                        playlists.UpsertCuebook(service.Id, result.Name, result.Items);
                        results.Add(result);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or System.Text.Json.JsonException or CuebookException
                                          or ArgumentException or FormatException or InvalidOperationException)
                {
                    // rest holds only the latest problem; an earlier failure message is
                    // overwritten by a later one.
                    rest = Path.GetFileName(file) + " 읽지 못함 — Cuebook에서 다시 보내기";
                }
            }
        }
        finally
        {
            if (onAir != null) playlists.SelectedId = onAir;
        }

        ShowPlaylists();
        AppLog.Note("cuebook", $"파일 · 예배 {results.Count} · 실패 {rest != null}");
        var lines = new[] { rest, results.Count > 0 ? CuebookWindow.ReportText(results) : null }
            .Where(t => t != null);
        var text = string.Join("\n\n", lines);
        // On air, or when FENNEZA_SMOKE is "1", the outcome goes to the status line so no modal
        // box blocks. Otherwise a box appears, as a warning if any file failed.
        if (OnAir || Environment.GetEnvironmentVariable("FENNEZA_SMOKE") == "1")
            Status.Text = results.Count > 0 ? $"Cuebook 예배 {results.Count}개를 플레이리스트로 받았습니다" : rest ?? "";
        else if (text.Length > 0)
            MessageBox.Show(this, text, "Cuebook", MessageBoxButton.OK,
                            rest != null ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>
    /// The cuebook window gets three callbacks: plan builds an import result without saving, import
    /// upserts and redraws, and imported tells whether a playlist already carries that service id.
    /// CuebookLibrary is re-read on each call, so songs added meanwhile are matched.
    /// </summary>
    private void OnCuebook()
    {
        if (playlists == null || library == null) return;
        new CuebookWindow(settings,
            plan: service => CuebookImport.Make(service, CuebookLibrary(), AppPaths.Songs),
            import: service =>
            {
                var result = CuebookImport.Make(service, CuebookLibrary(), AppPaths.Songs);
                playlists.UpsertCuebook(service.Id, result.Name, result.Items);
                ShowPlaylists();
                AppLog.Note("cuebook", $"서버 · 곡 {result.Items.Count} · 없음 {result.Missing.Count}");
                return result;
            },
            imported: id => playlists.Playlists.Any(p => p.CuebookServiceId == id)) { Owner = this }.ShowDialog();
    }

    private void OnDuplicates(object sender, RoutedEventArgs e)
    {
        if (library == null) return;
        // Declared before construction so the delete callback can use the window itself as the
        // owner of its confirm box. It is assigned before ShowDialog, so every callback sees it.
        DuplicatesWindow? window = null;
        window = new DuplicatesWindow(SeparateLibrary, settings,
        open: path =>
        {
            ShowSongs();
            // 이미 열린 곡이면 다시 열지 않음
            Songs.SelectedItem = (Songs.ItemsSource as IEnumerable<SongEntry>)?.FirstOrDefault(s => s.Path == path);
            if (live?.Song?.Path != path) Open(path);
        },
        delete: path => DeleteSong(path, Path.GetFileNameWithoutExtension(path), window!)) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>줄의 메뉴가 업은 예배 순서 안의 항목과 그 자리</summary>
    private (Playlist List, PlaylistItem Item, int At)? ChosenItem()
    {
        // A right-clicked row wins over the selected row. The result is null without a selected
        // playlist or a row, and At is -1 when the row's item is not in the list.
        var playlist = playlists?.Selected;
        var row = rightClicked as PlaylistRow ?? PlaylistItems.SelectedItem as PlaylistRow;
        if (playlist == null || row == null) return null;
        return (playlist, row.Item, playlist.Items.IndexOf(row.Item));
    }

    private void OnPlaylistItemUp(object sender, RoutedEventArgs e)
    {
        // The At > 0 guard keeps the first row from moving up; the target index is At - 1.
        if (ChosenItem() is { } chosen && chosen.At > 0 && playlists!.Move(chosen.List.Id, chosen.Item.Id, chosen.At - 1))
            ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
    }

    private void OnPlaylistItemDown(object sender, RoutedEventArgs e)
    {
        // Moving down passes At + 2, e.g. a row at 1 gives 3. No upper bound is checked here, so
        // only Move's result decides whether anything is redrawn.
        if (ChosenItem() is { } chosen && playlists!.Move(chosen.List.Id, chosen.Item.Id, chosen.At + 2))
            ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
    }

    private void OnPlaylistItemNote(object sender, RoutedEventArgs e)
    {
        if (ChosenItem() is not { } chosen) return;
        var note = PromptWindow.Ask(this, "메모", chosen.Item.Title, chosen.Item.Note);
        // A null note means the prompt was cancelled; an entered note is stored trimmed.
        if (note != null)
        {
            playlists!.SetNote(chosen.List.Id, chosen.Item.Id, note.Trim());
            ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
        }
    }

    private void OnPlaylistItemRemove(object sender, RoutedEventArgs e)
    {
        RemovePlaylistRows(RowsToRemove());
    }

    /// <summary>
    /// Opens a song in live. On EngineException only the status line changes and no view is
    /// refreshed.
    /// </summary>
    private void Open(string path)
    {
        if (live == null) return;
        try
        {
            live.Open(path);
            openStamp = FileState(path);
        }
        catch (EngineException ex)
        {
            Status.Text = ex.Message;
            return;
        }
        // Cleared on every successful open.
        fileStamps.Clear();
        var scripture = Path.GetFileName(Path.GetDirectoryName(path)) == "성경 바로 송출";
        // Songs from the folder named for direct scripture output show StoredTitle. Any other song
        // shows Title, falling back to StoredTitle.
        SongTitle.Text = scripture ? live.Song?.StoredTitle : live.Song?.Title ?? live.Song?.StoredTitle;
        ShowAutoAdvance();
        FillArrangements();
        ShowTemplate();
        BuildGrid();
        Send();
        // While the service clock runs, it records the first selected-playlist item with this path
        // (compared ignoring case), or null when none matches.
        if (serviceClock.IsRunning)
        {
            serviceClock.Note(playlists?.Selected?.Items.FirstOrDefault(
                                  i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase))?.Id);
            ShowServiceTimer();
        }
    }

    /// <summary>예배 진행 표 시작·멈춤</summary>
    private void OnServiceTimer(object sender, RoutedEventArgs e)
    {
        // Toggles the clock. A start is marked with the open song's item in the selected playlist,
        // or null when nothing is open or the song is not in that list.
        if (serviceClock.IsRunning)
        {
            serviceClock.Stop();
        }
        else
        {
            var open = live?.Song?.Path;
            var at = open == null ? null
                : playlists?.Selected?.Items.FirstOrDefault(
                      i => string.Equals(i.Path, open, StringComparison.OrdinalIgnoreCase))?.Id;
            serviceClock.Start(at);
            AppLog.Note("live", "예배 진행 시작");
        }
        ShowServiceTimer();
    }
}

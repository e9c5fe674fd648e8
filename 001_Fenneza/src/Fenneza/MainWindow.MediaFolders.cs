/*
 * Runs the media bin's side of the main window: the sort and playlist menus, the extra rows on a
 * tile's menu, linking outside folders and files, copying a linked file into the media folder,
 * choosing which source the wall shows, renaming, and the music edit window. Every menu is built
 * fresh on each click and dropped under its button. Its Click handlers change `settings`,
 * `mediaList` or `mediaSource`, save where settings changed, and call ShowBackgrounds to redraw.
 * Linked-folder listings are read on the thread pool and cached across the `linkedReads`,
 * `linkedLast` and `slowLinked` collections, so a redraw waits on a slow drive only briefly.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Fenneza.Diagnostics;
using Fenneza.Media;
using Fenneza.Remote;
using Microsoft.Win32;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>
    /// Builds the sort menu with one item per MediaSort value, checking the one that
    /// ChosenMediaSort reports.
    /// </summary>
    void OnMediaSort(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = MediaSortButton, Placement = PlacementMode.Bottom };
        foreach (var by in Enum.GetValues<MediaSort>())
        {
            var item = new MenuItem { Header = MediaSorting.Label(by), IsChecked = ChosenMediaSort == by };
            // The setting stores the enum member's name as a string, and ShowBackgrounds redraws
            // the wall in the new order.
            item.Click += (_, _) => { settings.MediaSort = by.ToString(); settings.Save(); ShowBackgrounds(); };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // The reverse toggle is greyed out only while Custom is the chosen order; its checked
        // state still comes from the stored flag.
        var reversed = new MenuItem
        {
            Header = "거꾸로 (큰 것·최근 것 먼저)",
            IsChecked = settings.MediaSortDescending,
            IsEnabled = ChosenMediaSort != MediaSort.Custom,
        };
        reversed.Click += (_, _) => { settings.MediaSortDescending = !settings.MediaSortDescending; settings.Save(); ShowBackgrounds(); };
        menu.Items.Add(reversed);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Created on first use and kept in `mediaLists`, backed by a JSON file in the support folder.
    /// </summary>
    MediaPlaylists MediaLists => mediaLists ??= new MediaPlaylists(Path.Combine(AppPaths.Support, "media-playlists.json"));

    void ShowMediaList()
    {
        var list = MediaLists.Find(mediaList);
        // When Find returns nothing for the selected id, the button falls back to the bare label.
        MediaListButton.Content = list is null ? "목록" : "목록: " + list.Name;
    }

    void OnMediaLists(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = MediaListButton, Placement = PlacementMode.Bottom };
        // The all-media entry is checked when no list is selected, and clicking it passes null to
        // ShowStoredMedia.
        var all = new MenuItem { Header = "전체 미디어", IsChecked = mediaList is null };
        all.Click += (_, _) => ShowStoredMedia(null);
        menu.Items.Add(all);
        if (MediaLists.Lists.Count > 0) menu.Items.Add(new Separator());

        foreach (var list in MediaLists.Lists)
        {
            // The id is copied out so each closure holds the value seen when the menu was built,
            // not whatever `list.Id` reads later.
            var id = list.Id;
            // The header shows the list name followed by the number of paths it holds.
            var item = new MenuItem { Header = $"{list.Name}  {list.Paths.Count}", IsChecked = mediaList == id };
            item.Click += (_, _) => ShowStoredMedia(id);
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        var add = new MenuItem { Header = "새 목록…" };
        add.Click += (_, _) => NewMediaList();
        menu.Items.Add(add);

        // Rename and delete are offered only for the list the wall is currently showing.
        var current = MediaLists.Find(mediaList);
        if (current is not null)
        {
            var rename = new MenuItem { Header = $"'{current.Name}' 이름 바꾸기…" };
            rename.Click += (_, _) => RenameMediaList(current);
            var remove = new MenuItem { Header = $"'{current.Name}' 목록 삭제" };
            remove.Click += (_, _) => DeleteMediaList(current);
            menu.Items.Add(rename);
            menu.Items.Add(remove);
        }

        menu.IsOpen = true;
    }

    /// <summary>Extra rows for a tile's menu — put it in a playlist, or take it out of one.</summary>
    void AddListEntries(ContextMenu menu, MediaTile tile)
    {
        if (MediaLists.Lists.Count > 0)
        {
            var send = new MenuItem { Header = "재생목록에 추가" };
            foreach (var list in MediaLists.Lists)
            {
                var id = list.Id;
                // A list that already holds this path is shown but disabled; the check ignores
                // case, so two spellings of one path do not both get added.
                var into = new MenuItem { Header = list.Name, IsEnabled = !list.Paths.Contains(tile.Path, StringComparer.OrdinalIgnoreCase) };
                // Adds a one-element collection; the status message uses the name captured with
                // the list when the menu was built.
                into.Click += (_, _) => { MediaLists.Add(id, [tile.Path]); Status.Text = $"'{list.Name}' 목록에 넣었습니다"; };
                send.Items.Add(into);
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(send);
        }

        var current = MediaLists.Find(mediaList);
        if (current is not null)
        {
            var takeOut = new MenuItem { Header = "이 목록에서 빼기" };
            // Redraws so the tile leaves the wall at once, since the wall is showing that list.
            takeOut.Click += (_, _) => { MediaLists.Remove(current.Id, tile.Path); ShowBackgrounds(); };
            menu.Items.Add(takeOut);
        }

        // The link rows come before the file rows, so a linked tile's menu ends with both groups
        // in that order.
        AddLinkEntries(menu, tile);
        AddFileEntries(menu, tile);
    }

    /// <summary>
    /// A new LinkedMedia is built on every access from the root and the two settings values, so
    /// this window caches nothing between uses. Callers save settings after changing links.
    /// </summary>
    LinkedMedia Links => new(AppPaths.Root, settings.LinkedMediaFiles, settings.MediaSetAside);

    /// <summary>What the edit window measured, per file.</summary>
    AudioDetails AudioDetails => audioDetails ??= new AudioDetails(Path.Combine(AppPaths.Support, "audio-details.json"));

    /// <summary>The edit window for one track — null when the length could not be read.</summary>
    MusicEditWindow? EditMusic(MediaTile track)
    {
        var path = track.Path;
        // A null duration becomes 0, so unreadable and zero-length files take the same refusal
        // path.
        var length = Fenneza.Engine.VideoStills.Duration(path) ?? 0;
        if (length <= 0)
        {
            Status.Text = "음악 길이를 읽지 못했습니다: " + track.Name;
            return null;
        }
        // The callbacks are, in order: a peak loader, a cue saver, a preview player, a stopper and
        // a position reader, all bound to this one path.
        var window = new MusicEditWindow(track.Name, length, AudioDetails.CueOf(path), () =>
        {
            var measured = AudioAnalysis.Read(path);
            // Loudness is posted through Dispatcher.BeginInvoke, so LoudnessMeasured runs on the
            // UI thread whatever thread the window calls the loader from.
            if (measured.Loudness is double lufs)
                Dispatcher.BeginInvoke(() => LoudnessMeasured(path, lufs));
            return measured.Peaks;
        }, value =>
        {
            AudioDetails.SetCue(path, value);
            // SetCue reports failure through AudioDetails.Problem rather than by throwing, so the
            // message is copied to the status line.
            if (AudioDetails.Problem is { } fault) Status.Text = fault;
        }, (value, at) =>
        {
            // Preview refuses only while a different track is playing; the returned text is the
            // refusal message, and null means playback started.
            if (Music.Playing && !string.Equals(Music.CurrentPath, path, StringComparison.OrdinalIgnoreCase))
                return "다른 곡이 재생 중입니다 — 음악 카드에서 멈춘 뒤 들어 보세요";
            // `previewCue` is set before Listen starts, so the preview's cue is in place when
            // playback begins.
            previewCue = (path, value);
            Music.Listen(path, at);
            return null;
        }, () =>
        {
            // Stops playback only if this track is the one loaded, leaving any other track alone.
            if (string.Equals(Music.CurrentPath, path, StringComparison.OrdinalIgnoreCase)) Music.Stop();
        }, () => Music.PositionIn(path))
        {
            Owner = this,
        };
        // On close the preview cue is cleared and Music gets the saved cue, so normal playback
        // uses what was stored rather than what was previewed.
        window.Closed += (_, _) =>
        {
            previewCue = null;
            Music.CueChanged(path, AudioDetails.CueOf(path));
        };
        window.Show();
        return window;
    }

    /// <summary>Copy a linked file into the media folder, or take it out of the bin — named apart.</summary>
    void AddLinkEntries(ContextMenu menu, MediaTile tile)
    {
        // Unlinked tiles get none of these rows.
        if (!Links.IsLinked(tile.Path)) return;
        menu.Items.Add(new Separator());

        var copy = new MenuItem
        {
            Header = "미디어 폴더로 복사",
            ToolTip = "외장 디스크를 빼도 쓸 수 있게 복사합니다 — 원본은 그대로 두고 빈에서는 복사본만 보입니다",
        };
        copy.Click += async (_, _) =>
        {
            if (RefusedWhileMovingMedia()) return;
            // The shelf is captured before the await, so the copy lands on the shelf that was
            // showing when the item was clicked, even if the view changes meanwhile.
            var into = shelf;   // the shelf that is on screen
            var path = tile.Path;
            Status.Text = "복사하는 중…";
            MediaStore.Imported imported;
            // The copy runs on the thread pool; any exception is shown on the status line, logged
            // under "media", and ends the handler before anything is repointed.
            try { imported = await Task.Run(() => MediaStore.Import([path], AppPaths.Root, into)); }
            catch (Exception fault)
            {
                Status.Text = KoreanText.KeepAll("복사하지 못했습니다: " + fault.Message);
                AppLog.Note("media", "미디어 폴더로 복사 실패 · " + fault.GetType().Name + ": " + fault.Message);
                return;
            }
            // Repointing happens only when a file was actually copied; otherwise only the summary
            // is shown and the wall is redrawn.
            if (imported.Copied.Count > 0)
            {
                // Not excluded: the copy is in the library now and the link is redundant, and every
                // folder-scoped list asks the library whether a path is one of its own.
                Links.RemoveFromBin(path);
                // Only one path was passed to Import, so the first copied entry is its copy.
                var copy = imported.Copied[0];
                MediaNames.Move(path, copy);
                // The fit mode moves from the old key to the copy's path; a file with no entry
                // gets none.
                if (settings.MediaFits.Remove(path, out var mode)) settings.MediaFits[copy] = mode;
                MediaLists.Repoint(path, copy);
                // `playlists` may be null, in which case only the bin's own records are repointed.
                playlists?.RepointMedia(path, copy);
                settings.Save();
                // Selection follows paths, not places — drawing the wall after the move would clear
                // the open playlist's selection and lose it the items, same as deleting a media file.
                ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
            }
            // The summary is shown and the wall redrawn whether or not anything was copied.
            Status.Text = imported.Summary();
            ShowBackgrounds();
        };
        menu.Items.Add(copy);

        var remove = new MenuItem
        {
            Header = "빈에서 빼기",
            ToolTip = "미디어 빈에서만 뺍니다 — 원래 파일은 지우지 않습니다",
        };
        remove.Click += (_, _) =>
        {
            // RemoveFromBin returning false means nothing changed, so settings are not saved and
            // nothing is redrawn.
            if (!Links.RemoveFromBin(tile.Path)) return;
            settings.Save();
            Status.Text = "빈에서 뺐습니다: " + MediaNames.NameOf(tile.Path) + " — 원래 파일은 그대로입니다";
            ShowBackgrounds();
        };
        menu.Items.Add(remove);
    }

    /// <summary>What a linked folder holds, read once and kept.</summary>
    (List<string>? Entries, bool Unreadable) LinkedListing(string folder)
    {
        // One read task per folder is kept in `linkedReads` until it has been consumed. A second
        // call while a read is still running reuses that task instead of starting another.
        if (!linkedReads.TryGetValue(folder, out var reading))
        {
            // Lists files in all subfolders, skipping names that start with a dot; a missing
            // folder yields null instead of a list.
            reading = Task.Run(() => Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                    .Where(f => !Path.GetFileName(f).StartsWith('.')).ToList()
                : null);
            linkedReads[folder] = reading;
        }
        // Blocks the calling thread for up to 400 ms. For example, a read finishing in 50 ms is
        // consumed here, while one taking two seconds falls through and returns the last listing
        // kept for that folder.
        if (!((IAsyncResult)reading).AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(400)))
        {
            // A slow drive must not stall the redraw, but must not leave it to keep saying the
            // folder has nothing either — so redraw once the read is done.
            if (!reading.IsCompleted && !slowLinked.Contains(folder))
            {
                // `slowLinked` keeps a single redraw continuation per folder, however many redraws
                // happen while the read is pending.
                slowLinked.Add(folder);
                _ = reading.ContinueWith(_ => Dispatcher.BeginInvoke(() =>
                {
                    slowLinked.Remove(folder);
                    ShowBackgrounds();
                }), TaskScheduler.Default);
            }
            // A slow read is not reported as unreadable; a folder never read before comes back as
            // null with the flag false.
            return (linkedLast.GetValueOrDefault(folder), false);
        }
        // The finished task is dropped, so the next call starts a fresh read while `linkedLast`
        // keeps this result for slow reads later.
        linkedReads.Remove(folder);
        // IsFaulted is checked first because reading Result on a faulted task would throw.
        var entries = reading.IsFaulted ? null : reading.Result;
        if (entries is null) return (null, true);
        linkedLast[folder] = entries;
        return (entries, false);
    }

    /// <summary>Connect a folder — its own files, drawn from where they already are, with nothing
    /// copied.</summary>
    void LinkFolder(string folder)
    {
        if (RefusedWhileMovingMedia()) return;
        // Trimming the trailing separator lets the duplicate and root checks below compare like
        // with like.
        var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        // Refuses a folder already linked, the app root itself, or anything inside it. With a root
        // of D:\App, D:\App\clips is refused by the prefix test, but D:\AppOther is not, because
        // the prefix ends in a separator.
        if (settings.LinkedMediaFolders.Any(f => string.Equals(f, full, StringComparison.OrdinalIgnoreCase))
            || full.Equals(Path.GetFullPath(AppPaths.Root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(Path.GetFullPath(AppPaths.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            Status.Text = "이미 미디어 빈에 있는 폴더입니다";
            return;
        }
        settings.LinkedMediaFolders.Add(full);
        settings.Save();
        // Watchers are rebuilt after the setting is saved, so the new folder is watched before the
        // wall is redrawn.
        WatchLinked();
        ShowBackgrounds();
        Status.Text = "폴더를 연결했습니다: " + Path.GetFileName(full) + " — 복사하지 않고 그 자리의 파일을 씁니다";
        AppLog.Note("media", "폴더 연결 · " + Path.GetFileName(full));
    }

    void UnlinkFolder(string folder)
    {
        // Removes every entry equal to the folder ignoring case, so differently cased duplicates
        // all go.
        settings.LinkedMediaFolders.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
        settings.Save();
        // The wall must not stay pointed at a folder it no longer shows.
        if (string.Equals(mediaSource, folder, StringComparison.OrdinalIgnoreCase)) mediaSource = null;
        WatchLinked();
        ShowBackgrounds();
        Status.Text = "연결을 풀었습니다: " + Path.GetFileName(folder) + " — 그 폴더의 파일은 지우지 않았습니다";
    }

    /// <summary>Watch every linked folder, redrawing after changes with a trailing debounce.</summary>
    void WatchLinked()
    {
        // Tears down all watchers and rebuilds them from the current list, so this is the one
        // place watchers are created or dropped.
        foreach (var watcher in linkedWatchers) watcher.Dispose();
        linkedWatchers.Clear();
        // Folders that do not exist right now get no watcher until the next call.
        foreach (var folder in settings.LinkedMediaFolders.Where(Directory.Exists))
        {
            try
            {
                var watcher = MediaWatcher(folder);
                watcher.EnableRaisingEvents = true;
                linkedWatchers.Add(watcher);
            }
            catch (Exception fault) when (fault is IOException or ArgumentException or UnauthorizedAccessException)
            {
                // A disconnected drive refuses a watcher — the wall still shows what it holds.
            }
        }
    }

    /// <summary>Where new media comes from — copied into the media folder, or linked where it is.</summary>
    void OnImportMedia(object sender, RoutedEventArgs e)
    {
        // Refused while media is being moved; the menu is not even opened.
        if (RefusedWhileMovingMedia()) return;
        var menu = new ContextMenu { PlacementTarget = ImportButton, Placement = PlacementMode.Bottom };
        var copy = new MenuItem { Header = "파일 가져오기 — 미디어 폴더로 복사…" };
        copy.Click += (_, _) => ChooseImport();
        var linkFolder = new MenuItem { Header = "폴더 연결 — 복사 안 함, 원본 그대로…" };
        linkFolder.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog
            {
                Title = "연결할 폴더 — 파일은 복사하지 않고 그 자리에서 씁니다",
                Multiselect = true,
            };
            if (dialog.ShowDialog(this) == true)
                foreach (var folder in dialog.FolderNames) LinkFolder(folder);
        };
        var linkFile = new MenuItem { Header = "파일 연결 — 복사 안 함, 원본 그대로…" };
        linkFile.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "연결할 파일 — 복사하지 않고 그 자리에서 씁니다",
                Multiselect = true,
                Filter = "미디어|" + string.Join(";", MediaStore.Pictures.Concat(MediaStore.Clips).Concat(MediaStore.Sounds).Select(x => "*" + x)),
            };
            if (dialog.ShowDialog(this) == true)
            {
                // Link returns how many files were newly linked, and zero selects the
                // already-in-the-bin message.
                var given = Links.Link(dialog.FileNames);
                settings.Save();
                Status.Text = given > 0 ? $"파일 {given}개를 연결했습니다 — 복사하지 않고 그 자리의 파일을 씁니다"
                    : "이미 미디어 빈에 있는 파일입니다";
                ShowBackgrounds();
            }
        };
        menu.Items.Add(copy);
        menu.Items.Add(linkFolder);
        menu.Items.Add(linkFile);
        // The unlink submenu appears only when at least one folder or file is linked.
        if (settings.LinkedMediaFolders.Count + settings.LinkedMediaFiles.Count > 0)
        {
            menu.Items.Add(new Separator());
            var unlink = new MenuItem { Header = "연결 해제" };
            // Iterates a copy of the setting, and each item captures its own folder string for the
            // later click.
            foreach (var folder in settings.LinkedMediaFolders.ToList())
            {
                var item = new MenuItem { Header = Path.GetFileName(folder), ToolTip = folder };
                item.Click += (_, _) => UnlinkFolder(folder);
                unlink.Items.Add(item);
            }
            foreach (var file in settings.LinkedMediaFiles.ToList())
            {
                var item = new MenuItem { Header = Path.GetFileName(file), ToolTip = file };
                item.Click += (_, _) => { Links.Unlink(file); settings.Save(); Status.Text = "연결을 풀었습니다: " + Path.GetFileName(file) + " — 파일은 지우지 않았습니다"; ShowBackgrounds(); };
                unlink.Items.Add(item);
            }
            menu.Items.Add(unlink);
        }
        menu.IsOpen = true;
    }

    /// <summary>Open the shown folder, or choose which folder the wall shows.</summary>
    void OnOpenShelf(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = FolderButton, Placement = PlacementMode.Bottom };
        // StoreOnly marks the media-folder-only view, so the open item targets a linked folder
        // only when one is the source, and ShelfFolder otherwise.
        var shelfItem = new MenuItem { Header = mediaSource is { } f && f != StoreOnly ? "'" + Path.GetFileName(f) + "' 폴더 열기" : shelf + " 폴더 열기" };
        shelfItem.Click += (_, _) => OpenInExplorer(mediaSource is { } f && f != StoreOnly ? f : ShelfFolder);
        menu.Items.Add(shelfItem);

        if (settings.LinkedMediaFolders.Count > 0)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "보기", IsEnabled = false });
            // An empty label lets AddSourceEntry choose the header from the source: null shows
            // everything, and StoreOnly shows only the media folder.
            AddSourceEntry("", null, null);
            AddSourceEntry("", StoreOnly, null);
            foreach (var folder in settings.LinkedMediaFolders)
                AddSourceEntry(Path.GetFileName(folder) + (Directory.Exists(folder) ? "" : " (찾을 수 없음)"), folder, folder);
        }
        menu.IsOpen = true;

        // One source the wall can show: everything (null), only the media folder, or one linked folder.
        void AddSourceEntry(string label, string? source, string? folder)
        {
            var item = new MenuItem
            {
                Header = label.Length > 0 ? label : source is null ? "전체" : "미디어 폴더만",
                ToolTip = folder,
                IsChecked = string.Equals(mediaSource, source, StringComparison.OrdinalIgnoreCase),
            };
            // The chosen source lives only in `mediaSource` and is not written to settings.
            item.Click += (_, _) => { mediaSource = source; ShowBackgrounds(); };
            menu.Items.Add(item);
        }
    }

    void OpenInExplorer(string folder)
    {
        try
        {
            // The folder is quoted so a path with spaces reaches Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception fault) when (fault is Win32Exception or IOException)
        {
            Status.Text = "폴더를 열지 못했습니다: " + fault.Message;
        }
    }

    void RenameMedia(MediaTile tile)
    {
        var name = PromptWindow.Ask(this,
            "이름 바꾸기",
            "미디어 빈에 보일 이름 — 파일 이름은 그대로라 곡·플레이리스트는 그대로 찾습니다. 비우면 원래 이름.",
            tile.Name);
        // A null answer leaves the name unchanged.
        if (name is null) return;
        // A false result with no Problem set changes nothing and shows nothing.
        if (MediaNames.Set(tile.Path, name))
        {
            // The name is read back from MediaNames instead of taken from the prompt, because an
            // empty answer restores the file's own name.
            tile.Name = MediaNames.NameOf(tile.Path);
            ShowLayers();
        }
        else if (MediaNames.Problem is { } problem) Status.Text = problem;
    }

    /// <summary>The shelves a file of this kind belongs on.</summary>
    static IEnumerable<string> ShelvesFor(string path) => MediaStore.KindOf(path) switch
    {
        MediaStore.Kind.Picture => ["배경", "이미지"],
        MediaStore.Kind.Clip => ["배경", "영상"],
        MediaStore.Kind.Sound => ["음악"],
        _ => [],
    };

    /// <summary>Whether a file is part of what the audience is looking at right now.</summary>
    bool OnScreen(string path) => live is not null
        && (SamePath(live.Background?.Path, path) || SamePath(live.Foreground?.Path, path)
            || live.Props.Contains(path));
}

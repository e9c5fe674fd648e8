/*
 * Builds the right-click menus for media tiles and carries out what they offer: moving files
 * between shelf folders under the media root, sending them to the recycle bin, and relocating the
 * whole media root. Data keyed by file path (display names, fit settings, media lists, playlists)
 * is moved to each file's new path after a move, and cleared after a deletion. Settings are then
 * saved and the visible lists redrawn. The movingMedia flag is set only by MoveMediaRoot, and
 * while it is set MoveMedia and TrashMedia refuse to run. Files dropped on the slide grid either
 * become new slides or become the song background. New slides are built in a throwaway deck inside
 * a temp folder and then copied into the song.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Media;
using Fenneza.Remote;
using Fenneza.Text;

namespace Fenneza;

/// <summary>
/// 곡 창 — 미디어 메뉴, 미디어 옮기기·삭제, 저장 위치 옮기기, 끌어 놓은 미디어 넣기.
/// </summary>
public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>
    /// Appends file actions to an existing tile menu after a separator. Pictures and clips get a
    /// background entry. Files that are not linked get move and delete entries, and every file gets
    /// the reveal entry.
    /// </summary>
    private void AddFileEntries(ContextMenu menu, MediaTile tile)
    {
        var path = tile.Path;
        menu.Items.Add(new Separator());

        // 이미지·영상은 배경이 될 수 있습니다
        var kind = MediaStore.KindOf(path);
        if (kind is MediaStore.Kind.Picture or MediaStore.Kind.Clip)
        {
            var background = new MenuItem { Header = "배경으로 지정" };
            background.Click += (_, _) =>
            {
                if (live is null || RefusedByLock()) return;
                // The cue takes "video" or "image" from the tile's IsVideo flag and takes its fit
                // from the stored fit for this path. Send then pushes the new background to the
                // outputs.
                live.SetBackground(new MediaCue(path, true, tile.IsVideo ? "video" : "image", true, 1, "loop", BackgroundFitOf(path)));
                Send();
            };
            menu.Items.Add(background);
        }

        // 연결해 둔 파일은 옮기거나 지우지 않습니다
        if (!Links.IsLinked(path))
        {
            var moveHere = new MenuItem { Header = "옮기기" };
            // This is the name of the file's parent folder, which is the shelf it sits on. For
            // Root\이미지\a.png it is "이미지", so that shelf is left out of the move targets.
            var current = Path.GetFileName(Path.GetDirectoryName(path));
            foreach (var shelfName in ShelvesFor(path).Where(s => s != current))
            {
                var item = new MenuItem { Header = shelfName };
                item.Click += (_, _) => MoveMedia([path], shelfName);
                moveHere.Items.Add(item);
            }
            // When no other shelf accepts this kind of file, the entry stays visible but is
            // disabled.
            moveHere.IsEnabled = moveHere.Items.Count > 0;
            menu.Items.Add(moveHere);
        }

        var reveal = new MenuItem { Header = "탐색기에서 보기" };
        reveal.Click += (_, _) =>
        {
            // explorer.exe /select opens the containing folder with the file highlighted. Only
            // launch failures are caught, and they are reported in the status bar.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            { Status.Text = KoreanText.KeepAll($"탐색기를 열지 못했습니다: {ex.Message}"); }
        };
        menu.Items.Add(reveal);

        if (!Links.IsLinked(path))
        {
            var remove = new MenuItem { Header = "삭제", ToolTip = "휴지통으로 — 되살릴 수 있습니다" };
            remove.Click += (_, _) => TrashMedia([path]);
            menu.Items.Add(remove);
        }
    }

    /// <summary>미디어를 다른 칸으로 옮깁니다 — 하나일 때도, 여럿일 때도 같은 길을 씁니다.</summary>
    private void MoveMedia(IReadOnlyList<string> paths, string to)
    {
        // Moving single files while the root itself is being relocated could leave them behind, so
        // the whole request is refused.
        if (RefusedWhileMovingMedia()) return;

        var moved = 0;
        var skipped = new List<string>();
        foreach (var path in paths)
        {
            // Skip reasons are collected per file so that one bad file does not stop the rest of
            // the batch.
            if (OnScreen(path)) { skipped.Add($"{MediaNames.NameOf(path)}: 지금 화면에 있음"); continue; }
            if (!ShelvesFor(path).Contains(to)) { skipped.Add($"{MediaNames.NameOf(path)}: {to} 칸에 둘 수 없는 종류"); continue; }
            // A file is silently left alone only when it already sits in the target shelf under
            // the current root. Both the folder name and the full folder path must match, so a
            // file in a same-named folder outside the root still gets moved in. Such files are
            // counted neither as moved nor as skipped.
            if (string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), to, StringComparison.Ordinal)
                && string.Equals(Path.GetFullPath(Path.GetDirectoryName(path)!),
                                 Path.GetFullPath(Path.Combine(AppPaths.Root, to)), StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                var folder = Path.Combine(AppPaths.Root, to);
                Directory.CreateDirectory(folder);
                var destination = MediaStore.FreeName(path, folder); // 이름이 겹치면 겹치지 않는 이름을 받습니다
                File.Move(path, destination);

                // 이름·맞춤·목록은 경로에 매여 있으니 따라다니게 합니다
                MediaNames.Move(path, destination);
                // Fit settings are keyed by full path, so the entry is removed and re-added under
                // the destination path.
                if (settings.MediaFits.Remove(path, out var fromFit)) settings.MediaFits[destination] = fromFit;
                MediaLists.Repoint(path, destination);
                playlists?.RepointMedia(path, destination);
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { skipped.Add($"{MediaNames.NameOf(path)}: {ex.Message}"); }
        }

        // Settings are saved once after the whole batch rather than once per file.
        settings.Save();
        ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
        ShowBackgrounds();
        // The status bar lists at most three skip reasons. For example, with five skipped files
        // only the first three names appear.
        Status.Text = KoreanText.KeepAll(skipped.Count == 0
            ? $"{moved}개를 {to} 칸으로 옮겼습니다"
            : $"{moved}개 옮김 · 못 옮김: {string.Join(", ", skipped.Take(3))}");
        AppLog.Note("media", $"옮기기 → {to} · {moved}개 · 못 옮김 {skipped.Count}");
    }

    /// <summary>
    /// 여러 개를 골랐을 때의 메뉴.
    /// </summary>
    private ContextMenu BatchMediaMenu(IReadOnlyList<MediaTile> picked)
    {
        // The first item is a disabled label that shows how many tiles are selected.
        var menu = new ContextMenu();
        var paths = picked.Select(t => t.Path).ToList();
        menu.Items.Add(new MenuItem { Header = $"{picked.Count}개 선택", IsEnabled = false });

        // 연결해 둔 파일은 옮기거나 지우지 않습니다
        var stored = paths.Where(p => !Links.IsLinked(p)).ToList();
        if (stored.Count > 0)
        {
            var moveHere = new MenuItem { Header = "옮기기" };

            // A shelf is offered only if it differs from the shelf being viewed and ShelvesFor of
            // every stored path includes it. One file that does not fit is enough to drop that
            // shelf for the whole selection.
            foreach (var shelfName in new[] { "배경", "이미지", "영상" }.Where(s => s != shelf && stored.All(p => ShelvesFor(p).Contains(s))))
            {
                var item = new MenuItem { Header = shelfName };
                item.Click += (_, _) => MoveMedia(stored, shelfName);
                moveHere.Items.Add(item);
            }

            moveHere.IsEnabled = moveHere.Items.Count > 0;
            menu.Items.Add(moveHere);
        }

        if (MediaLists.Lists.Count > 0)
        {
            var addTo = new MenuItem { Header = "재생목록에 추가" };
            foreach (var list in MediaLists.Lists)
            {
                // The id and name are copied into locals so that each click handler keeps its own
                // list's values.
                var id = list.Id;
                var name = list.Name;
                var item = new MenuItem { Header = name };
                // All picked paths are added, including linked ones, because adding to a list does
                // not touch the files.
                item.Click += (_, _) => { MediaLists.Add(id, paths); Status.Text = $"'{name}' 목록에 {paths.Count}개를 넣었습니다"; };
                addTo.Items.Add(item);
            }
            menu.Items.Add(addTo);
        }

        // 지금 보는 재생목록에서만 뺍니다 — 파일을 폴더에서 지우지 않음
        if (MediaLists.Find(mediaList) is { } current)
        {
            var remove = new MenuItem { Header = "이 목록에서 빼기" };
            // Removes each path from the list being viewed only, then redraws the tiles.
            remove.Click += (_, _) => { foreach (var p in paths) MediaLists.Remove(current.Id, p); ShowBackgrounds(); };
            menu.Items.Add(remove);
        }

        menu.Items.Add(new Separator());
        var clear = new MenuItem { Header = "선택 해제" };
        clear.Click += (_, _) => { foreach (var t in picked) t.IsPicked = false; };
        menu.Items.Add(clear);

        if (stored.Count > 0)
        {
            var delete = new MenuItem { Header = $"{stored.Count}개 삭제", ToolTip = "휴지통으로 — 되살릴 수 있습니다. 연결한 파일은 지우지 않습니다" };
            delete.Click += (_, _) => TrashMedia(stored);
            menu.Items.Add(delete);
        }

        return menu;
    }

    /// <summary>
    /// 미디어를 확인한 뒤 휴지통으로 보냅니다. 연결해 둔 파일과 지금 화면에 있는 파일은 지우지 않습니다.
    /// </summary>
    private void TrashMedia(IReadOnlyList<string> paths)
    {
        // The same guard as MoveMedia: nothing is deleted while the media root is being relocated.
        if (RefusedWhileMovingMedia()) return;

        // Linked files are filtered out again here because the single-tile menu also calls this
        // method.
        var targets = paths.Where(p => !Links.IsLinked(p)).ToList();
        if (targets.Count == 0) return;
        var title = targets.Count == 1 ? $"'{MediaNames.NameOf(targets[0])}'" : $"{targets.Count}개";
        // Cancel is the default button, and any answer other than OK aborts before any file is
        // touched.
        if (System.Windows.MessageBox.Show(this,
                $"{title}을 휴지통으로 옮깁니다. 이 파일을 쓰는 슬라이드는 '파일 없음'이 됩니다.",
                "미디어 삭제", System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.Cancel) != System.Windows.MessageBoxResult.OK)
            return;

        var deleted = 0;
        var skipped = new List<string>();
        foreach (var path in targets)
        {
            if (OnScreen(path)) { skipped.Add($"{MediaNames.NameOf(path)}: 지금 화면에 있음"); continue; }
            // When RecycleBin.Send returns false, the file is kept and reported as not deleted.
            if (!RecycleBin.Send(path)) { skipped.Add($"{MediaNames.NameOf(path)}: 지우지 않음"); continue; }
            // Only the display name and fit of a deleted path are cleared. Slides that use the
            // file are left pointing at it, as the confirmation text warns.
            MediaNames.Set(path, null);
            settings.MediaFits.Remove(path);
            deleted++;
        }

        settings.Save();
        ShowBackgrounds();
        Status.Text = KoreanText.KeepAll(skipped.Count == 0
            ? $"{deleted}개를 휴지통으로 옮겼습니다"
            : $"{deleted}개 지움 · 못 지움: {string.Join(", ", skipped.Take(3))}");
        AppLog.Note("media", $"삭제(휴지통) · {deleted}개 · 못 지움 {skipped.Count}");
    }

    /// <summary>저장 위치를 옮기는 동안에는 미디어를 옮기거나 지우지 않습니다.</summary>
    private bool RefusedWhileMovingMedia()
    {
        // Besides answering, this puts the reason in the status bar so the refused action is not
        // silent.
        if (movingMedia) Status.Text = "미디어 저장 위치를 옮기는 중입니다 — 끝난 뒤에 다시 합니다";
        return movingMedia;
    }

    /// <summary>
    /// 미디어 저장 위치를 옮깁니다. 한 번에 하나만, 송출 중이 아닐 때만 합니다.
    /// </summary>
    /// <returns>사용자에게 보여 줄 한 줄.</returns>
    private async Task<string> MoveMediaRoot(string folder)
    {
        // The check and the set below both run on the UI thread before the first await, so a
        // second click cannot start a parallel relocation.
        if (movingMedia) return "옮기는 중입니다. 끝난 뒤에 다시 누릅니다.";
        if (OnAir) return "송출 중에는 옮기지 않습니다. 회중 화면·스테이지·방송을 모두 끈 뒤에 누릅니다.";

        // The flag is cleared in finally, so an exception inside Moving does not block later
        // relocations or media edits.
        movingMedia = true;
        try
        {
            return await Moving(folder);
        }
        finally { movingMedia = false; }
    }

    private async Task<string> Moving(string folder)
    {
        var from = AppPaths.Root;
        AppLog.Note("media", $"저장 위치 옮김 시작 · {from} → {folder}");

        // 파일 옮기기는 화면을 얼리지 않게 뒤에서 합니다
        var result = await Task.Run(() => Media.MediaRoot.Move(from, folder));
        // When the move did not run, the root setting stays as it was and only the summary is
        // returned.
        if (!result.DidRun)
        {
            AppLog.Note("media", $"저장 위치 옮기지 않음 · {result.Summary()}");
            return result.Summary();
        }

        // The new root is recorded only after the files are in place. If saving it fails, the
        // method returns at once and the repointing below does not happen.
        try { AppPaths.SetMediaRoot(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return $"옮겼지만 새 위치를 기억하지 못했습니다: {ex.Message}"; }

        // Each moved pair rekeys names, fits, media lists and playlists from the old path to the
        // new one.
        foreach (var (old, now) in result.Moved)
        {
            Repoint("이름", () => MediaNames.Move(old, now));
            if (settings.MediaFits.Remove(old, out var fit)) settings.MediaFits[now] = fit;
            Repoint("미디어 목록", () => MediaLists.Repoint(old, now));
            Repoint("플레이리스트", () => playlists?.RepointMedia(old, now));
        }
        // Audio details and media orders take the whole list of moved pairs in a single call.
        Repoint("음악 정보", () => AudioDetails.Repoint(result.Moved));
        Repoint("미디어 순서", () => MediaOrders.Repoint(result.Moved));
        settings.Save();

        // The with-expression makes a copy of the library settings that differs only in its Media
        // folder.
        if (libraryPlace is { } p) libraryPlace = p with { Media = folder };
        Repoint("곡 라이브러리", () => library?.SetMediaRoot(folder));
        // Backup roots are rebuilt from AppPaths.Root, which SetMediaRoot has already pointed at
        // the new folder.
        if (googleBackup is { } backup) backup.Service.Roots = Backup.BackupRoots.Of(AppPaths.Root, AppPaths.Songs, AppPaths.Support);

        // The old watcher is disposed before WatchShelf starts a new one, so the old root is no
        // longer watched.
        shelfWatcher?.Dispose();
        WatchShelf();
        ShowBackgrounds();
        ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
        // The slide grid is rebuilt only when a song is open.
        if (live?.Song != null) BuildGrid();
        AppLog.Note("media", $"저장 위치 옮김 · {result.Moved.Count}개");
        return result.Summary();
    }

    /// <summary>
    /// 미디어 저장 위치가 연결되어 있지 않으면 상태줄과 로그에 알립니다.
    /// </summary>
    private void SayMediaMissing()
    {
        if (!AppPaths.MediaMissing) return;
        Status.Text = KoreanText.KeepAll($"미디어 저장 위치({AppPaths.Root})가 연결되어 있지 않습니다 — 배경과 영상을 쓸 수 없습니다. 디스크를 연결하거나 설정 → 파일에서 바꿉니다.");
        AppLog.Note("media", $"저장 위치 없음 · {AppPaths.Root}");
    }

    /// <summary>
    /// Returns null when the drag carries no file list. Otherwise it returns only the pictures and
    /// clips, which may be an empty list.
    /// </summary>
    private static List<string>? DroppedMedia(DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return null;
        return [.. files.Where(f => MediaStore.KindOf(f) is MediaStore.Kind.Picture or MediaStore.Kind.Clip)];
    }

    /// <summary>미디어 폴더의 전체 경로, 끝에 구분자를 붙인 것.</summary>
    private static string MediaRoot => Path.GetFullPath(AppPaths.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

    /// <summary>
    /// 미디어를 슬라이드로 넣는가 — 미디어 폴더의 이미지·영상 칸은 슬라이드, 배경·음악 칸은 배경.
    /// 밖에서 끌어 놓은 파일은 이미지·영상이면 슬라이드입니다.
    /// </summary>
    private static bool BecomesSlide(string file)
    {
        var path = Path.GetFullPath(file);
        // MediaRoot ends with a separator, so for a root of D:\Media a file in D:\Media2 does not
        // match the prefix.
        if (path.StartsWith(MediaRoot, StringComparison.OrdinalIgnoreCase))
        {
            // The first segment after the root is the shelf. For Root\이미지\sub\a.png it is "이미지".
            // Files on other shelves, or directly in the root, fall through to the kind check.
            var shelf = path[MediaRoot.Length..].Split(Path.DirectorySeparatorChar)[0];
            if (shelf is "이미지" or "영상") return true;
            if (shelf is "배경" or "음악") return false;
        }
        var kind = MediaStore.KindOf(file);
        return kind is MediaStore.Kind.Picture or MediaStore.Kind.Clip;
    }

    private void OnGridDragOver(object sender, DragEventArgs e)
    {
        // Slide reordering drags are left to their own handler, and without an open song nothing
        // can be dropped.
        if (e.Data.GetDataPresent(SlideDrag) || live?.Song is null) return;
        var media = DroppedMedia(e); // 여러 개도 한 번에 넣을 수 있게
        // The copy effect is shown only when at least one picture or clip is dropped and output is
        // not locked.
        e.Effects = media is { Count: > 0 } && !live.IsOutputLocked ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// 미디어를 놓아 넣기. 첫 파일이 슬라이드 감이면 모두 곡 끝에 새 슬라이드로, 아니면 첫 파일을
    /// 곡 배경으로 넣습니다.
    /// </summary>
    private void OnGridDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(SlideDrag)) return;
        var media = DroppedMedia(e);
        if (media is not { Count: > 0 }) return;
        e.Handled = true;

        // The work is queued on the dispatcher so the drop handler returns before any import or
        // slide building starts.
        base.Dispatcher.BeginInvoke(() =>
        {
            // Only the first file decides. If that file is on the 배경 shelf, only it is used, as
            // the background, and the rest are ignored.
            if (BecomesSlide(media[0])) InsertMediaSlides(media);
            else SetSongBackground(media[0]);
        });
    }

    /// <summary>
    /// 파일을 곡의 배경으로 넣습니다. 미디어 폴더 밖의 파일은 먼저 배경 칸으로 가져옵니다.
    /// </summary>
    /// <param name="file">끌어 놓인 파일.</param>
    private async void SetSongBackground(string file)
    {
        var song = live?.Song;
        // RefusedByLock is checked last, so it only runs when a song and a library exist.
        if (library is null || song is null || RefusedByLock()) return;

        var path = song.Path; // 가져오는 동안 다른 곡을 열어도 처음 곡에 붙입니다

        string source;
        try
        {
            // Files already under the media root are used where they are, without copying.
            var inRoot = Path.GetFullPath(file).StartsWith(MediaRoot, StringComparison.OrdinalIgnoreCase);

            // Outside files are imported into the 배경 shelf on a worker thread. If nothing was
            // copied, the original path is used instead.
            source = inRoot ? file : await Task.Run(() => Media.MediaStore.Import([file], AppPaths.Root, "배경").Copied.FirstOrDefault() ?? file);

            // The returned count is the number of slides that received the background. Zero means
            // every slide already has its own background.
            var placed = library.SetSongBackground(path, source, BackgroundFitOf(source));

            // 열린 곡이 그 곡이면 다시 읽어 그립니다
            if (live.Song?.Path == path)
            {
                live.Reload();
                BuildGrid();
            }

            // 들어온 파일은 지금 보이는 화면에도 올립니다
            var cue = new MediaCue(source, true, MediaStore.KindOf(source) == MediaStore.Kind.Clip ? "video" : "image", true, 1, "loop", BackgroundFitOf(source));
            // In preview mode the cue is staged rather than put on screen straight away.
            if (live.PreviewMode) live.StageBackground(cue); else live.SetBackground(cue);
            Send();
            ShowBackgrounds();

            Status.Text = KoreanText.KeepAll(placed > 0
                ? $"곡 배경으로 — 자기 배경이 없는 슬라이드 {placed}장"
                : "모든 슬라이드에 자기 배경이 있어 곡에는 넣지 않고 지금 화면에만");
            AppLog.Note("library", $"곡 배경 · {Path.GetFileName(source)} · {placed}장");
        }
        catch (Exception ex) when (ex is EngineException or IOException or UnauthorizedAccessException)
        {
            Status.Text = KoreanText.KeepAll($"곡 배경을 넣지 못했습니다: {ex.Message}");
        }
    }

    /// <summary>
    /// 이미지·영상을 한 장에 하나씩 새 슬라이드로 넣습니다 — 주어진 슬라이드 뒤에, 없으면 곡 끝에.
    /// 슬라이드 만들기는 백그라운드에서 합니다.
    /// </summary>
    private async void InsertMediaSlides(IReadOnlyList<string> media, int? after = null)
    {
        // The method needs a library, library settings and an open song with at least one group.
        // Otherwise it does nothing.
        if (library is null || libraryPlace is not { } place || live?.Song is not { Groups.Count: > 0 } song) return;
        var title = song.Title ?? song.StoredTitle;
        var path = song.Path;
        Status.Text = $"{media.Count}개를 슬라이드로 넣는 중…";
        try
        {
            // Slides are built on a worker thread. The song path captured above is used to check
            // afterwards that the same song is still open.
            var made = await Task.Run(() => MediaSlides(place, title, media));
            // 만드는 동안 곡을 바꾸면 엉뚱한 곡에 붙이지 않습니다
            if (made is not { Count: > 0 } || live?.Song is not { } current || current.Path != path)
            {
                Status.Text = made is not { Count: > 0 } ? "슬라이드로 넣을 것이 없었습니다" : "다른 곡을 연 사이라 넣지 않았습니다";
                return;
            }

            // Labels pair made[i] with media[i], because MediaSlides produces one slide per media
            // file in the same order.
            for (var i = 0; i < made.Count && i < media.Count; i++)
                if (made[i] is JsonObject slide) slide["label"] = MediaNames.NameOf(media[i]);

            int group, at;
            // after is a flat slide index. For slide 5 in a group whose First is 3, at = 5 - 3 + 1
            // = 3, which is just after that slide within its group.
            if (after is { } index && index < current.Slides.Count)
            {
                group = current.Slides[index].Group;
                at = index - current.Groups[group].First + 1;
            }
            else
            {
                // With no usable index, the slides go after the last slide of the last group.
                group = current.Groups.Count - 1;
                at = current.Groups[group].Count;
            }

            Arranged(() => library.PasteSlides(path, made, group, at), null); // 한 번에 넣어 곡 파일을 한 번만 씁니다
            Status.Text = after.HasValue
                ? $"{made.Count}장을 {after + 1}번 슬라이드 뒤에 넣었습니다"
                : $"{made.Count}장을 이 곡 끝에 넣었습니다";
            AppLog.Note("library", $"미디어를 슬라이드로 · {made.Count}장");
        }
        catch (Exception ex) when (ex is EngineException or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or JsonException)
        {
            Status.Text = KoreanText.KeepAll($"슬라이드로 넣지 못했습니다: {ex.Message}");
        }
    }

    /// <summary>
    /// 미디어마다 한 장씩 슬라이드를 임시 덱으로 만들어 복사해 옵니다. 미디어 폴더 밖의 파일은 곡 폴더로
    /// 복사하고, 영상은 빈 바탕 그림 위에 영상을 얹은 슬라이드가 됩니다.
    /// </summary>
    private static JsonArray MediaSlides(LibrarySettings place, string title, IReadOnlyList<string> media)
    {
        // The same prefix test as BecomesSlide. Files under the media root are referenced in
        // place, and all other files are copied.
        static bool Outside(string file) => !Path.GetFullPath(file).StartsWith(MediaRoot, StringComparison.OrdinalIgnoreCase);

        string? deckFolder = null;
        // A fresh GUID folder per call keeps concurrent builds apart.
        var temp = Path.Combine(Path.GetTempPath(), $"fenneza-media-slides-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temp);
        try
        {
            // 영상 슬라이드의 바탕 — 투명한 2×2 그림
            var blank = Path.Combine(temp, "page.png");
            var encoder = new PngBitmapEncoder();
            // Each row is 2 pixels × 4 bytes, giving a stride of 8, and the 16 zero bytes make
            // every pixel fully transparent.
            encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgra32, null, new byte[16], 8)));
            using (var stream = File.Create(blank)) encoder.Save(stream);

            var pages = new List<string>();
            var videos = new List<IReadOnlyList<(string, double)>>();
            foreach (var file in media)
            {
                var source = file;
                if (Outside(file))
                {
                    // The deck folder is chosen only when the first outside file appears, and
                    // every later outside file shares it.
                    deckFolder ??= DeckImport.Folder(AppPaths.Root, title);
                    Directory.CreateDirectory(deckFolder);
                    // FreeName picks a name that is not taken, so File.Copy does not collide with
                    // an existing file.
                    source = MediaStore.FreeName(file, deckFolder);
                    File.Copy(file, source);
                }

                // The kind is read from the original file. A clip gets the blank page plus a
                // single video entry, and a picture becomes the page itself.
                if (MediaStore.KindOf(file) == MediaStore.Kind.Clip)
                {
                    // pages and videos stay parallel lists with one entry per media file, so slide
                    // i matches media i.
                    pages.Add(blank);
                    videos.Add([(source, 1.0)]);
                }
                else
                {
                    pages.Add(source);
                    videos.Add([]);
                }
            }

            // The throwaway library keeps its songs in the temp folder, so the deck is never
            // written to the real song folder.
            using var deck = new SongLibrary(place with { Songs = temp });
            var id = deck.NewDeck(title, pages, [], "fit", null, videos, null);
            // Copies every page of the new deck in order. The array is built before the finally
            // block removes the temp folder.
            return deck.CopySlides(id, Enumerable.Range(0, pages.Count));
        }
        finally
        {
            // Failing to delete the temp folder is ignored so that the built slides are still
            // returned.
            try { Directory.Delete(temp, true); }
            catch (IOException) { }
        }
    }
}

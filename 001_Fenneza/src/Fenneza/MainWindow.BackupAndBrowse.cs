/*
 * Builds the context menus that regroup, reorder and split the open song's slides, sending each
 * choice through Arranged to the library. It connects the Google backup service to startup, song
 * saves and quitting. It lays out the slide grid either as the open song alone or, while browsing
 * a playlist, as every playable song with dividers and thumbnails drawn in the background. It also
 * keeps the camera feed matched to what is shared or staged. A quit with a backup due cancels the
 * first close, runs BackUpThenClose, and then calls Close again unless airing started meanwhile.
 * Grid rebuilds and thumbnail renders share browsePass, so renders queued for an older grid are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fenneza.Text;

namespace Fenneza;

/// <summary>
/// Arrangement (group/step/add), playlist browsing, backup wiring, and quit handling.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Adds one move target per group. The label shows the slot range the picked slides would take
    /// after the group's current slides: a group holding 3 with 2 picked reads 4장에서 5장.
    /// </summary>
    private void AddGroupTargets(ItemCollection into, Library.SongDetail song, List<int> picked)
    {
        // One entry per group.
        for (var g = 0; g < song.Groups.Count; g++)
        {
            // The for variable is a single shared variable, so a lambda capturing g would see
            // song.Groups.Count after the loop. This copy gives each entry its own index.
            var group = g;
            var held = song.Groups[g].Count;
            into.Add(Entry(
                $"{song.Groups[g].Name} 그룹 — {held + 1}장에서 {held + picked.Count}장",
                enabled: true,
                () => Arranged(() => library!.MoveToGroup(song.Path, picked, group))));
        }

        // Only groups with no slides are offered for deletion, and the submenu appears only when
        // at least one such group exists.
        var empty = Enumerable.Range(0, song.Groups.Count)
            .Where(g => song.Groups[g].Count == 0).ToList();
        if (empty.Count > 0)
        {
            var tidy = new MenuItem { Header = "빈 그룹 지우기" };
            foreach (var g in empty)
            {
                tidy.Items.Add(Entry($"{song.Groups[g].Name} 그룹", true,
                    () => Arranged(() => library!.DeleteGroup(song.Path, g))));
            }
            into.Add(tidy);
        }
    }

    /// <summary>
    /// With no selection no entries are added. SlideSteps.Targets works from the group sizes and
    /// the picked indices; a null target means that direction is not possible and its entry stays
    /// disabled.
    /// </summary>
    private void AddStepEntries(ItemCollection into, Library.SongDetail song, List<int> picked)
    {
        if (picked.Count == 0) return;
        var t = Library.SlideSteps.Targets(
            [.. song.Groups.Select(g => g.Count)], picked);
        // Any custom arrangement disables all four moves and adds a disabled entry that explains
        // why.
        var unmoved = live?.Arrangement is null;   // execution order is live state — nothing moves under it
        foreach (var (label, to) in new (string, Library.SlideSteps.Target?)[]
        {
            ("맨 앞으로", t.OffBackward), ("한 칸 앞으로", t.Backward),
            ("한 칸 뒤로", t.Forward), ("맨 뒤로", t.OffForward),
        })
        {
            // to.Value is read only when clicked, and the entry is enabled only when to has a
            // value.
            into.Add(Entry(label, unmoved && to.HasValue, () => Arranged(() =>
                library!.MoveSlides(song.Path, picked, to.Value.Group, to.Value.At))));
        }
        if (!unmoved)
            into.Add(Entry("부르는 순서를 '원래 순서'로 바꾼 뒤에 옮길 수 있습니다", false, () => { }));
    }

    private void OnGroupAdd(object sender, RoutedEventArgs e)
    {
        // Needs an open song and a selection. The new group starts at the lowest chosen index, so
        // chosen {5, 2, 7} splits at slide 2.
        if (live?.Song is not { } song || chosen.Count == 0) return;
        ContextMenu opens = new()
        {
            PlacementTarget = GroupAddButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        AddGroupKinds(opens.Items, song, chosen.Min());
        opens.IsOpen = true;
    }

    private void AddGroupKinds(ItemCollection into, Library.SongDetail song, int slide)
    {
        foreach (var (kind, paint) in PartKinds)
        {
            into.Add(Entry(kind, true, () => Arranged(() => library!.AddGroup(song.Path, slide, kind, paint),
                $"이미 '{kind}' 그룹입니다")));
        }
    }

    private void OnPartTag(object sender, MouseButtonEventArgs e)
    {
        // Indices past the song's slide count come from stale cards and are ignored.
        if (sender is not FrameworkElement { DataContext: SlideItem item } tag
            || live?.Song is not { } song || item.Index >= song.Slides.Count) return;
        // Marked handled before the Elsewhere check, so a tag on another song's card still does
        // not open the slide.
        e.Handled = true;                 // the slide does not open — this is for the header
        if (Elsewhere(item)) return;
        // The menu works on the group of the clicked slide, not on the current selection.
        var group = song.Slides[item.Index].Group;
        var current = song.Groups[group].Name;
        ContextMenu menu = new()
        {
            PlacementTarget = tag,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };

        menu.Items.Add(Entry("이름 바꾸기…", true, () =>
        {
            var typed = PromptWindow.Ask(this, "그룹 이름 바꾸기",
                "그룹 이름 — 1절, 후렴처럼 쓰면 그 색이 됩니다", current, lines: false);
            // A cancelled prompt (null) or a blank or whitespace-only name changes nothing;
            // otherwise the trimmed name is stored.
            if (typed?.Trim() is { Length: > 0 })
                Arranged(() => library!.RenameGroup(song.Path, group, typed.Trim()));
        }));

        var colors = new MenuItem { Header = "색 바꾸기" };
        foreach (var (kind, color) in Library.GroupKinds.Palette)
        {
            // ToArray gives each entry its own copy of the palette colour to pass to RecolorGroup.
            var paint = color.ToArray();
            colors.Items.Add(Entry(kind, true,
                () => Arranged(() => library!.RecolorGroup(song.Path, group, paint))));
        }
        menu.Items.Add(colors);

        menu.Items.Add(new Separator());
        // Up is disabled for the first group and down for the last, so MoveGroup only gets a
        // neighbouring index inside the range.
        menu.Items.Add(Entry("위로", group > 0,
            () => Arranged(() => library!.MoveGroup(song.Path, group, group - 1))));

        menu.Items.Add(Entry("아래로", group < song.Groups.Count - 1,
            () => Arranged(() => library!.MoveGroup(song.Path, group, group + 1))));

        menu.Items.Add(new Separator());
        // Deletion is disabled while only one group remains, so this menu always leaves the song
        // at least one group.
        menu.Items.Add(Entry("그룹 삭제 (슬라이드는 앞 그룹으로)", song.Groups.Count > 1,
            () => Arranged(() => library!.DeleteGroup(song.Path, group))));

        menu.IsOpen = true;
    }

    private void AddArrangeEntries(ContextMenu menu, SlideItem item, Library.SongDetail song)
    {
        // After this, chosen holds the clicked card, so the counts and labels below describe what
        // the menu will act on.
        if (!chosen.Contains(item.Index)) ChooseSlides([item.Index]);   // right-clicking an unselected card acts on just it
        var many = chosen.Count > 1;

        menu.Items.Add(new Separator());
        MenuItem move = new() { Header = "그룹으로 이동" };
        // Taken once after the selection is settled; every move and new-group entry below uses
        // this same list.
        var picked = Selection;
        AddGroupTargets(move.Items, song, picked);
        {
            move.Items.Add(new Separator());
            foreach (var (kind, paint) in PartKinds)
                move.Items.Add(Entry($"새 그룹: {kind}", true,
                    () => Arranged(() => library!.MoveToNewGroup(song.Path, picked, kind, paint))));
        }
        menu.Items.Add(move);

        MenuItem steps = new() { Header = many ? $"순서 옮기기 ({chosen.Count}장)" : "순서 옮기기" };
        AddStepEntries(steps.Items, song, picked);
        menu.Items.Add(steps);

        MenuItem split = new() { Header = "그룹 추가 — 여기서부터" };
        // Unlike the toolbar button, which splits at the lowest chosen slide, this splits at the
        // clicked card.
        AddGroupKinds(split.Items, song, item.Index);
        menu.Items.Add(split);

        menu.Items.Add(Entry(many ? $"선택한 {chosen.Count}장 복사" : "복사", true, CopyChosen));
        menu.Items.Add(Entry("붙여넣기", slideClipboard?.Count > 0, PasteSlides));
        menu.Items.Add(Entry(many ? $"선택한 {chosen.Count}장 복제" : "복제", true, DuplicateChosen));
        menu.Items.Add(Entry(many ? $"선택한 {chosen.Count}장 삭제" : "슬라이드 삭제", true, DeleteChosen));
    }

    private void StartBackup()
    {
        googleBackup = new(settings);
        // Reports are marshalled onto the window's dispatcher before they touch Status.
        googleBackup.Reported += said => Dispatcher.BeginInvoke(() => Status.Text = KoreanText.KeepAll(said));
        // Periodic backups get streamingNow as a callback, so its value is read each time the
        // service asks rather than fixed here.
        googleBackup.Service.StartPeriodic(() => streamingNow);
        // The restore summary shows only if something was restored or left for later. It goes in
        // front of the existing status text, e.g. 백업에서 3개 복원함 · …
        if (App.Restored is { } done && done.Restored.Count + done.Left.Count > 0)
        {
            string said = $"백업에서 {done.Restored.Count}개 복원함" +
                (done.KeptAt is not null ? " · 바뀌기 전 파일은 따로 보관" : "") +
                (done.Left.Count > 0 ? $" · {done.Left.Count}개는 열려 있어 다음 실행 때" : "");
            Status.Text = KoreanText.KeepAll(said + " · " + Status.Text);
        }
    }

    private void OpenBackup(Window owner)
    {
        if (googleBackup is null) return;
        new BackupWindow(googleBackup, () => onAirNow) { Owner = owner }.ShowDialog();
    }

    /// <summary>
    /// Arm order matters. A disconnected account wins over everything, a running backup wins over
    /// an old failure, and a failure wins over the last completed time.
    /// </summary>
    private string BackupState() => googleBackup switch
    {
        null => "",
        { Connected: false } => "구글 계정이 연결되지 않았습니다.",
        { Service: { IsRunning: true } } => "백업하는 중…",
        { Service.Failure: { } bad } => bad,
        { Service.LastCompleted: { } last } => $"마지막 백업 {last.ToLocalTime():M월 d일 HH:mm}",
        _ => "아직 백업한 적이 없습니다.",
    };

    private void SongWritten() =>
        googleBackup?.Service.SongSaved(() => streamingNow);

    private bool BackUpBeforeQuit(System.ComponentModel.CancelEventArgs e)
    {
        // Returns false and lets the close go ahead when the session is ending, there is no
        // backup, or nothing is running and no on-quit backup is planned for a connected account.
        if (sessionEnding || googleBackup is not { } backup
            || (!backup.Service.IsRunning && (!backup.Connected || backup.Plan is not { OnQuit: true })))
            return false;                 // mistakes are undone — quitting never waits on a backup
        // The close is cancelled here; BackUpThenClose calls Close itself once the wait ends.
        e.Cancel = true;
        closeAfterBackup = true;
        backup.Service.StopPeriodic();    // no new round after this point
        // Records whether airing was on at quit time, so a broadcast that starts during the wait
        // can be detected later.
        quitOnAir = OnAir;
        _ = BackUpThenClose(backup);
        return true;
    }

    private async System.Threading.Tasks.Task BackUpThenClose(GoogleBackup backup)
    {
        // With an on-quit plan a fresh backup starts with a deadline 20 seconds ahead; otherwise
        // the quit just waits on the backup already in progress.
        var running = backup.Connected && backup.Plan is { OnQuit: true }
            ? backup.Service.BackUpNow(DateTimeOffset.Now.AddSeconds(20))
            : backup.Service.Current;
        backup.Service.Finish(TimeSpan.FromSeconds(20));
        Window? note = null;
        // The progress window appears only if the backup has not finished within 600 ms, so quick
        // backups close without a flash.
        if (await System.Threading.Tasks.Task.WhenAny(running, System.Threading.Tasks.Task.Delay(600)) != running)
        {
            note = QuitNote(backup.Service);
            note.Show();
        }
        // The wait is capped at 30 seconds whatever the backup does; afterwards the outcome is
        // logged and the window closes.
        await System.Threading.Tasks.Task.WhenAny(running, System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(30)));
        Diagnostics.AppLog.Note("backup", $"종료 때 백업 · {backup.Service.Failure ?? backup.Service.Summary ?? "—"}");
        note?.Close();
        // If airing began during the wait, the quit is abandoned and the periodic backups stopped
        // in BackUpBeforeQuit are restarted.
        if (OnAir && !quitOnAir)
        {
            closeAfterBackup = false;     // airing again changed the comparison
            Status.Text = "송출이 시작되어 앱을 끄지 않았습니다";
            backup.Service.StartPeriodic(() => streamingNow);
            return;
        }
        Close();
    }

    /// <summary>A wait needs to say what is being waited on — and let it stop.</summary>
    private Window QuitNote(Backup.BackupService service)
    {
        var bar = new System.Windows.Controls.ProgressBar
        {
            Height = 6, Minimum = 0, Maximum = 1,
            Margin = new Thickness(0, 12, 0, 6),
        };
        var skip = new System.Windows.Controls.Button
        {
            Content = "건너뛰기",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 12, 0, 0),
        };
        // Skip asks the service to stop; the wait then ends when running completes or the
        // 30-second cap is reached.
        skip.Click += (_, _) => service.StopNow();
        Window note = new()
        {
            Title = "Fenneza", Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 360, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            Background = (Brush)FindResource("Surface"),
            Foreground = (Brush)FindResource("Text"),
            FontFamily = new("Segoe UI, Malgun Gothic"), FontSize = 13,
            Content = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new System.Windows.Controls.TextBlock
                    {
                        Text = "백업하고 종료하는 중", FontSize = 15,
                        FontWeight = FontWeights.SemiBold,
                    },
                    bar,
                    new System.Windows.Controls.TextBlock
                    {
                        Text = "20초 안에 끝남 · 남은 건 다음 백업 때", FontSize = 11,
                        Foreground = (Brush)FindResource("SecondaryText"),
                    },
                    skip,
                },
            },
        };
        // Byte progress comes first, clamped to 1: 3 of 4 MB gives 0.75. Otherwise pass progress
        // is used, so pass 2 of 5 gives 0.4. With neither available, the bar stays where it was.
        void Sync()
        {
            note.Dispatcher.BeginInvoke(() =>
            {
                if (service.Transfer is { BytesTotal: > 0 } moving)
                    bar.Value = Math.Min(1, moving.BytesDone / (double)moving.BytesTotal);
                else if (service.Progress is var (_, pass, passes) && passes > 0)
                    bar.Value = pass / (double)passes;
            });
        }
        service.Changed += Sync;
        // Unsubscribes when the note closes, so later service changes no longer post updates to a
        // closed window.
        note.Closed += (_, _) => service.Changed -= Sync;
        return note;
    }

    /// <summary>
    /// Case-insensitive. A null on either side never matches, so two nulls are not the same path.
    /// </summary>
    private static bool SamePath(string? a, string? b) =>
        a is not null && b is not null
        && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only song entries whose files are not missing are kept. With no selected playlist the result
    /// is an empty list.
    /// </summary>
    private List<Playlists.PlaylistItem> BrowsableSongs() =>
        playlists?.Selected?.Items
            .Where(i => i.Kind == "song" && !Playlists.PlaylistStore.IsMissing(i))
            .ToList() ?? [];

    private bool IsBrowsing
    {
        get
        {
            if (!browsing || live?.Song is not { } open) return false;
            var songs = BrowsableSongs();
            // Browsing needs at least two playable songs, and the open song must be one of them;
            // otherwise the grid shows the open song alone.
            return songs is { Count: >= 2 } && songs.Any(i => SamePath(i.Path, open.Path));
        }
    }

    /// <summary>A card that belongs to another song in the grid, not the open one.</summary>
    private static bool Elsewhere(SlideItem item) => item.SongPath is not null;

    private void ShowGridItems()
    {
        gridItems.Clear();
        // Raising the pass here makes any thumbnail render still queued from the previous layout
        // return without drawing.
        var pass = ++browsePass;        // pass numbers invalidate renders that lost their song
        if (!IsBrowsing)
        {
            foreach (var item in slides) gridItems.Add(item);
            return;
        }
        var openPath = live!.Song.Path;
        var work = new List<(SlideItem Item, Library.SongDetail Song)>();
        var opened = false;
        foreach (var entry in BrowsableSongs())
        {
            // Only the first playlist entry for the open song shows the live, editable slides.
            // Later repeats of the same path are built as ordinary browse cards.
            var open = !opened && SamePath(entry.Path, openPath);
            gridItems.Add(new SongDivider(entry.Title, entry.Path) { IsOpen = open });
            if (open)
            {
                opened = true;
                foreach (var item in slides) gridItems.Add(item);
                continue;
            }
            Library.SongDetail detail;
            // With no library, detail is null and the song is skipped by the next check.
            try { detail = library?.Song(entry.Path)!; }
            catch (Engine.EngineException) { continue; }   // a song that left the disk — skipped, not fatal
            if (detail is null) continue;
            // The number counter starts fresh for each song and is advanced by MakeItem through
            // ref.
            int number = -1;
            for (var i = 0; i < detail.Slides.Count; i++)
            {
                // Passing the song's path sets SongPath on the card, which makes Elsewhere true
                // for it.
                var item = MakeItem(detail, -1, i, ref number, entry.Path);
                gridItems.Add(item);
                work.Add((item, detail));
            }
        }
        DrawBrowseThumbnails(work, pass);
    }

    /// <summary>Pictures trail at background priority and only for the asked pass — scrolling ahead never waits on cards that have since gone.</summary>
    private void DrawBrowseThumbnails(
        List<(SlideItem Item, Library.SongDetail Song)> work, int pass)
    {
        foreach (var (item, song) in work)
        {
            // The write time is part of the key, so after a song file is saved its old thumbnails
            // no longer match and it is rendered again.
            var key = $"{song.Path}|{item.Index}|{WrittenTicks(song.Path)}";
            if (browseThumbs.TryGetValue(key, out var ready))
            {
                item.Thumbnail = ready;
                continue;
            }
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                // browsePass is read when the queued work runs, not when it was queued, so a grid
                // rebuilt in between skips this render.
                if (pass != browsePass) return;   // the grid moved on while this ran
                var full = Thumbnail(item.Index, null, of: song);
                browseThumbs[key] = full;
                item.Thumbnail = full;
            });
        }
    }

    /// <summary>The file's stamp puts a changed song out of reach of its old picture;
    /// anything unclear collapses to this constant and always re-renders.</summary>
    private static long WrittenTicks(string path)
    {
        try { return File.GetLastWriteTimeUtc(path).Ticks; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    private void ShowGridTitle()
    {
        if (live?.Song is not { } open) return;
        // While browsing, the title shows the playlist name instead of the song's.
        if (IsBrowsing && playlists?.Selected is { } list)
        {
            SongTitle.Text = list.Name;
            return;
        }
        // A passage sent straight from the Bible shows its stored title.
        var scripture = Path.GetFileName(Path.GetDirectoryName(open.Path)) == "성경 바로 송출";
        SongTitle.Text = scripture ? open.StoredTitle : open.Title ?? open.StoredTitle;
    }

    private void OpenBrowsed(SlideItem item)
    {
        if (live is null || item.SongPath is not { } path) return;
        Open(path);
        SelectPlaylistRow(path);      // leading in the other sheet continues that playlist — the grid has no playlist of its own then
        // The card's slide index is turned into its position in the live order. If the slide is
        // not in the order, nothing is selected or sent.
        var slot = live.Order.ToList().IndexOf(item.Index);
        if (slot < 0) return;         // a stale card — the sheet it names changed under it
        ChooseSlides([item.Index]);
        // The anchor follows the sent slot so later steps start from there.
        anchorPosition = slot;
        live.Select(slot);
        Send();                       // same rule as an ordinary double-click
    }

    private void OnSongDivider(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SongDivider divider }) return;
        e.Handled = true;
        // Clicking the divider of the song already open does nothing.
        if (SamePath(live?.Song?.Path, divider.Path)) return;
        Open(divider.Path);
        SelectPlaylistRow(divider.Path);
    }

    private void SelectPlaylistRow(string? path)
    {
        // Does nothing if there is no row for the path or the row is already selected.
        if (PlaylistItems.ItemsSource is not IEnumerable<PlaylistRow> rows
            || rows.FirstOrDefault(r => SamePath(r.Item.Path, path)) is not { } row
            || ReferenceEquals(PlaylistItems.SelectedItem, row)) return;
        // The previous filling value is restored rather than cleared, so a caller that already set
        // it keeps it.
        var was = filling;
        filling = true;               // the song was already opened by its caller
        PlaylistItems.SelectedItem = row;
        filling = was;
    }

    private void ScrollBrowseTo(string path)
    {
        if (!IsBrowsing) return;
        // Loaded priority lets the rebuilt grid finish layout before the scroll measures it.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            () => { GridScroll.ScrollToBottom(); GridScroll.UpdateLayout(); ShowDivider(path); });   // from the bottom, bringing it into view puts it at the top
    }

    /// <summary>Idempotent against what is already running. First the camera shared on air,
    /// else the staged background, else the staged media. Held cameras the new choice no longer names are let go.</summary>
    private void SyncCamera()
    {
        if (live is null) return;
        var wanted = Fenneza.Media.CaptureSources.CameraOf(live.SharedUp) ?? Fenneza.Media.CaptureSources.CameraOf(live.StagedBackground?.Path)
            ?? Fenneza.Media.CaptureSources.CameraOf(live.StagedMedia?.Path);
        // An unchanged choice returns early, so repeated calls cost nothing and do not restart the
        // feed.
        if (wanted == cameraWanted) return;
        cameraWanted = wanted;
        // Held sources that name a camera other than the new choice are dropped; sources that are
        // not cameras stay.
        heldSources.RemoveWhere(p =>
            Fenneza.Media.CaptureSources.CameraOf(p) is { } cam && cam != wanted);
        _ = RunCamera();
    }

    /// <summary>The converged behavior: <c>SyncCamera</c> may be called while a start is in flight.</summary>
    private async System.Threading.Tasks.Task RunCamera()
    {
        // Only one run loop at a time. A SyncCamera call during a start just updates cameraWanted,
        // and the loop already running picks it up.
        if (cameraStarting) return;
        cameraStarting = true;
        try
        {
            string? aligned = null;
            // Loops until the last applied target still equals cameraWanted and the feed runs that
            // camera, or has reported a problem.
            while (aligned != cameraWanted
                   || (cameraWanted is not null
                       && cameraFeed.Name != cameraWanted && cameraFeed.Problem is null))
            {
                // The target is recorded before the await, so a change to cameraWanted during
                // Start or Stop sends the loop around again.
                aligned = cameraWanted;
                if (aligned is null)
                    await cameraFeed.Stop();
                else if (!await cameraFeed.Start(aligned) && cameraFeed.Problem is { } said)
                {
                    // A failed start that reports a problem is shown in the status bar, and the
                    // loop gives up instead of retrying.
                    Status.Text = said;
                    break;
                }
            }
        }
        finally { cameraStarting = false; }
    }

    /// <summary>The caption model: the environment override, else the setting, else the default for a modern CPU.</summary>
    private Fenneza.Captions.SpeechModel ChosenModel =>
        Fenneza.Captions.SpeechModels.Find(
            Environment.GetEnvironmentVariable("FENNEZA_CAPTION_MODEL") ?? settings.CaptionModel)
        ?? Fenneza.Captions.SpeechModels.DefaultFor(Fenneza.Captions.CpuSupport.Modern);
}

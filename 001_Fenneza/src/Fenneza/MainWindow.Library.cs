/*
 * Drives the main window's service timer strip and song library. It imports songs, presentation
 * decks and Bible passages, and it rebuilds the slide grid for the open song. The service timer
 * reads the selected playlist's per-item minutes together with the shared serviceClock to show
 * elapsed time and lateness. ImportDecks turns each deck into page images through PdfExport or
 * PowerPointExport, pulls out per-page videos with DeckVideos and, when enabled, text and picture
 * objects. It then stores the result with library.NewDeck and may open the new song. BuildGrid
 * walks live.Order through MakeItem, which carries a running group value so that only the first
 * slide of each part gets a part name.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;
using Microsoft.Win32;
using Fenneza.Playlists;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow
{
    // ----- 타이머 가운데 줄 -----

    /// <summary>예배 진행 타이머 — 계획 시간, 전체 경과, 지금 항목의 경과와 늦음·빠름을 보인다.</summary>
    private void ShowServiceTimer()
    {
        // When the timer setting is off, the panel is hidden and a running clock is stopped, so it
        // does not keep counting in the background.
        var on = settings.ServiceTimer;
        ServiceTimerPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on)
        {
            if (serviceClock.IsRunning) { serviceClock.Stop(); }
            return;
        }
        var list = playlists?.Selected;
        // An item without an estimate counts as zero, so items of 5, none and 10 minutes plan 15
        // minutes; a total of 0 shows the right-click hint instead.
        var planned = list != null ? list.Items.Sum(i => i.Minutes ?? 0) : 0;
        ServicePlan.Text = list == null ? ""
            : planned > 0 ? $"{list.Items.Count}개 · 계획 {planned}분"
            : $"{list.Items.Count}개 · 예상 시간은 항목 오른쪽 클릭";
        ServiceTimerButton.Content = serviceClock.IsRunning ? "진행 끝" : "진행 시작";
        // Progress lines appear only while the clock runs and a playlist is selected; the plan
        // line above is shown either way.
        if (!serviceClock.IsRunning || list == null)
        {
            ServiceProgress.Visibility = Visibility.Collapsed;
            return;
        }
        ServiceProgress.Visibility = Visibility.Visible;
        var now = DateTimeOffset.Now;
        // StartedAt is taken as set whenever the clock is running.
        ServiceTotal.Text = ServiceClock.Clock((now - serviceClock.StartedAt!.Value).TotalSeconds);
        // Returns -1 when no item has been opened yet or the current item is no longer in this
        // list; that case shows the waiting text below.
        var at = list.Items.FindIndex(i => i.Id == serviceClock.CurrentItem);
        if (at < 0 || serviceClock.CurrentStartedAt is not { } itemStarted)
        {
            ServiceItemTitle.Text = "진행 중 — 곡을 열면 그 항목부터 잽니다";
            ServiceItemTime.Text = "";
            ServiceLateness.Text = "";
            return;
        }
        var item = list.Items[at];
        var elapsed = (now - itemStarted).TotalSeconds;
        ServiceItemTitle.Text = item.Title;
        ServiceItemTime.Text = ServiceClock.Clock(elapsed) + (item.Minutes is { } minutes ? $" / {minutes}:00" : "");
        // The limit is in minutes and elapsed is in seconds, so a 4-minute item turns to the
        // warning colour after 240 s.
        ServiceItemTime.Foreground = (Brush)FindResource(item.Minutes is { } limit && elapsed > limit * 60 ? "Warning" : "SecondaryText");
        // Gets the lateness in seconds from every item's estimate, the current index, and the
        // service and item start times; a positive value means behind.
        var late = ServiceClock.Lateness([.. list.Items.Select(i => i.Minutes)], at, serviceClock.StartedAt.Value, itemStarted, now);
        // Anything within 30 s either way reads as on time; otherwise the sign is written
        // separately, so −45 shows as "−" plus the clock text plus "빠름".
        ServiceLateness.Text = Math.Abs(late) < 30
            ? "제시간"
            : (late > 0 ? "+" : "−") + ServiceClock.Clock(late) + " " + (late > 0 ? "늦음" : "빠름");
        // These thresholds match the on-time band above: 30 s or more late is a warning, 30 s or
        // more early is the accent colour.
        ServiceLateness.Foreground = (Brush)FindResource(late >= 30 ? "Warning" : late <= -30 ? "Accent" : "SecondaryText");
    }

    /// <summary>목록에서 고른 항목의 예상 시간(분)을 고르는 메뉴를 채운다.</summary>
    private void FillMinutesMenu()
    {
        MinutesMenu.Visibility = settings.ServiceTimer ? Visibility.Visible : Visibility.Collapsed;
        // Clearing comes before the early return so that stale options from a previously chosen
        // item never remain.
        MinutesMenu.Items.Clear();
        if (!settings.ServiceTimer || ChosenItem() is not (var list, var item, _)) { return; }
        // The null entry is the "없음" option, which clears the item's estimate.
        foreach (var minutes in new int?[] { null, 1, 2, 3, 4, 5, 7, 10, 15, 20, 25, 30, 40 })
        {
            var option = new MenuItem
            {
                Header = minutes is { } m ? $"{m}분" : "없음",
                IsCheckable = true,
                IsChecked = item.Minutes == minutes
            };
            // Each handler captures its own list, item and minutes. After saving, it reloads the
            // playlist rows while keeping the selected row by item id, then redraws the timer
            // because the planned total changed.
            option.Click += (_, _) =>
            {
                playlists?.SetMinutes(list.Id, item.Id, minutes);
                ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
                ShowServiceTimer();
            };
            MinutesMenu.Items.Add(option);
        }
    }

    // ----- 곡 보관함 -----

    private void ShowGridHint()
    {
        // With no library the comparison is null == 0, which is false, so the "pick a song" hint
        // shows rather than the empty-library text.
        var empty = library?.Status().Songs == 0;
        GridHint.Text = empty
            ? KoreanText.KeepAll(
                "아직 곡이 없습니다.\n" +
                "'새 곡'에 가사를 붙여넣어 만들거나,\n" +
                "'가져오기'로 곡 파일·가사 문서(txt·docx)를 가져옵니다.")
            : KoreanText.KeepAll(
                "왼쪽 곡 목록에서 곡을 고르면 슬라이드가 여기에 나옵니다.\n" +
                "슬라이드를 누르면 바로 송출됩니다.");
        // The hint is visible only while the grid has no slides.
        GridHint.Visibility = slides.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>‘더보기’ 단추 바로 아래에 그 메뉴를 연다.</summary>
    private void OnLibraryMore(object sender, RoutedEventArgs e)
    {
        // Setting the target and Bottom placement anchors the menu under the button instead of at
        // the pointer.
        LibraryMore.ContextMenu!.PlacementTarget = LibraryMore;
        LibraryMore.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        LibraryMore.ContextMenu.IsOpen = true;
    }

    private void OnSongUsage(object sender, RoutedEventArgs e)
    {
        if (library == null || usage == null) { Status.Text = "곡 사용 기록을 열지 못했습니다"; return; }
        // The callback gets a chosen song path: it refreshes the list, selects the song, and opens
        // it only when it is not already the live song.
        new SongUsageWindow(usage, library, path =>
        {
            ShowSongs();
            Songs.SelectedItem = (Songs.ItemsSource as IEnumerable<SongEntry>)?.FirstOrDefault(s => s.Path == path);
            if (live?.Song?.Path != path) { Open(path); }
        }) { Owner = this }.ShowDialog();
    }

    private void OnOpenSongFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder path is quoted so that a path with spaces reaches the shell as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppPaths.Songs + "\"")
                { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.ComponentModel.Win32Exception)
        {
            Status.Text = "폴더를 열지 못했습니다: " + ex.Message;
        }
    }

    private async void OnBible(object sender, RoutedEventArgs e)
    {
        if (library == null || live == null || engine == null) { return; }
        // The flag is cleared in finally, so a failed load does not lock the button; it only
        // guards the loading stage, not the open dialog.
        if (openingBible) { return; }           // 성경을 읽는 사이 추가 클릭을 막는다
        openingBible = true;
        BibleWindow window;
        try
        {
            // 성경은 처음 한 번만 읽어 둔다 — 창이 멈추지 않게 뒤에서 읽는다.
            bible ??= await Task.Run(() => new BibleText(Path.Combine(AppContext.BaseDirectory, "Bible", "krv.json")));
            window = new BibleWindow(bible, library, engine) { Owner = this };
        }
        catch (EngineException ex)
        {
            Status.Text = ex.Message;
            return;
        }
        finally { openingBible = false; }
        // Cancelling, or a dialog without a made song, ends here; Made pairs the new song's path
        // with whether to send it now.
        if (window.ShowDialog() != true || window.Made is not (var path, var sendNow)) { return; }
        if (sendNow)
        {
            Open(path);
            // 첫 장을 올릴 수 있을 때만 송출한다.
            if (live.Song?.Path == path && live.Send(0))
                { Send(); }
        }
        else
        {
            // 송출하지 않으면 만든 곡을 목록에서 골라 보이는 곳으로 옮긴다.
            ShowSongs();
            // The list may not yet contain the new file, so lookup by path can fail and fall back
            // to opening it.
            var made = (Songs.ItemsSource as IEnumerable<SongEntry>)?.FirstOrDefault(s => s.Path == path);
            if (made != null) { Songs.SelectedItem = made; Songs.ScrollIntoView(made); }
            else { Open(path); }              // 목록에 아직 안 잡힌 드문 경우
        }
    }

    private void OnImportSongs(object sender, RoutedEventArgs e)
    {
        if (library == null) { return; }
        // Each extension becomes a wildcard joined by ";", so .txt and .docx give "*.txt;*.docx";
        // .doc is added only when WordText.Installed.
        var words = string.Join(";", LyricDocuments.Extensions.Concat(WordText.Installed ? new[] { ".doc" } : Array.Empty<string>()).Select(x => "*" + x));
        var decks = string.Join(";", DeckImport.Extensions.Select(x => "*" + x));
        var dialog = new OpenFileDialog
        {
            Title = "곡 가져오기 — 곡 파일, ProPresenter, 가사가 든 문서(파일마다 곡), 파워포인트(장마다 그림)",
            Filter = "곡·가사 문서·파워포인트|*.fenneza;*.pro6;*.pro;" + words + ";" + decks + "|"
                   + "Fenneza 곡|*.fenneza|ProPresenter 6·7|*.pro6;*.pro|가사 문서|" + words + "|파워포인트|" + decks + "|모든 파일|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true) { ImportFiles(dialog.FileNames); }
    }

    /// <summary>pptx 덱의 장마다 든 영상을 폴더로 꺼내고, 장마다 (파일, 덮는 비율) 목록을 돌려준다.</summary>
    private static List<IReadOnlyList<(string File, double Coverage)>> DeckVideos(string deck, string folder, int pages)
    {
        // The result is empty, not one entry per page, when the file is not a .pptx or its parts
        // or slide mapping cannot be read.
        var videos = new List<IReadOnlyList<(string, double)>>();
        if (!deck.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase)
            || PowerPointParts.Read(deck) is not { } parts
            || parts.SlidesForPages(pages) is not { } slides) { return videos; }
        for (var i = 0; i < slides.Count; i++)
        {
            var here = new List<(string, double)>();
            for (var j = 0; j < slides[i].Videos.Count; j++)
            {
                var video = slides[i].Videos[j];
                // The second video on page 3 with an .mp4 entry becomes page-003-video2.mp4 in the
                // deck folder.
                var file = Path.Combine(folder, $"page-{i + 1:000}-video{j + 1}{Path.GetExtension(video.Entry)}");
                // A video that fails to extract is logged and skipped; the page keeps its other
                // videos.
                try { parts.Extract(video.Entry, file); here.Add((file, video.Coverage)); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    Fenneza.Diagnostics.AppLog.Note("import", "파워포인트 영상을 꺼내지 못함 · " + video.Entry + " · " + ex.Message);
                }
            }
            // An entry is added for every slide, even when empty, so index i stays aligned with
            // page i.
            videos.Add(here);
        }
        return videos;
    }

    /// <summary>끌어온 파일 중 가져올 수 있는 것만 고른다. 끌어온 것이 파일이 아니면 null.</summary>
    private static List<string>? ImportableFiles(DragEventArgs e)
    {
        // Null means the drag is not a file drop; an empty list means files were dropped but none
        // are importable.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) { return null; }
        return dropped.Where(f => f.EndsWith(".fenneza", StringComparison.OrdinalIgnoreCase)
            || f.EndsWith(".cuebook", StringComparison.OrdinalIgnoreCase)
            || SongLibrary.IsPresentation(f) || DeckImport.IsDeck(f)
            || LyricDocuments.CanRead(f) || LyricDocuments.Explained.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
    }

    /// <summary>곡 목록 위에 가져올 만한 파일을 끌어 오면 받겠다는 표시.</summary>
    private void OnSongsDragOver(object sender, DragEventArgs e)
    {
        // The copy cursor appears only when at least one dropped file is importable.
        e.Effects = ImportableFiles(e) is { Count: > 0 } ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>가져올 만한 파일을 끌어 놓으면 선택 창 없이 연다.</summary>
    private void OnSongsDrop(object sender, DragEventArgs e)
    {
        if (ImportableFiles(e) is not { Count: > 0 } files) { return; }
        e.Handled = true;
        // Opening is queued on the dispatcher, so it runs after the drop handler has returned.
        Dispatcher.BeginInvoke(() => OpenFiles(files));
    }

    /// <summary>PowerPoint·PDF 파일을 곡 보관함에 곡으로 더한다.</summary>
    private async void ImportDecks(IReadOnlyList<string> decks, List<string> said)
    {
        // said collects one message per deck and is shown joined with " · " in the status bar as
        // work proceeds.
        if (library == null) { return; }

        // 파워포인트가 없는 PC — PPT는 건너뛰고 PDF만 가져온다.
        if (decks.Any(d => !PdfExport.IsPdf(d)) && !PowerPointExport.Installed)
        {
            said.Add("이 PC에는 파워포인트가 없어 PPT를 바로 가져올 수 없습니다 — 한쇼·구글 프레젠테이션·파워포인트 웹에서 PDF로 내보낸 뒤 그 PDF를 끌어 놓으면 됩니다");
            Status.Text = string.Join(" · ", said);
            // Without PowerPoint only PDFs go on; if none are left, only the explanation is shown.
            decks = decks.Where(PdfExport.IsPdf).ToList();
            if (decks.Count == 0) { return; }
        }

        string? made = null;
        // The live song is remembered so that the new deck is opened afterwards only if the user
        // has not switched songs meanwhile.
        var openBefore = live?.Song?.Path;
        foreach (var deck in decks)
        {
            var title = Path.GetFileNameWithoutExtension(deck);

            // 암호가 걸린 파일은 건너뛴다.
            if (!PdfExport.IsPdf(deck) && PowerPointExport.IsLocked(deck))
            {
                said.Add(title + ": 암호가 걸린 파일 — 파워포인트에서 암호를 풀어 저장한 뒤 다시 가져오기");
                continue;
            }

            // 같은 덱을 두 번 돌리면 먼저가 폴더를 세워 놓고 끝나기 전에 둘째가 같은 폴더를 지운다.
            var key = Path.GetFullPath(deck);
            // Keyed on the full path; Add fails while the same deck is still converting, and the
            // key is removed in finally.
            if (!decksConverting.Add(key)) { said.Add(title + ": 이미 변환 중입니다"); Status.Text = string.Join(" · ", said); continue; }

            var folder = DeckImport.Folder(AppPaths.Root, title);
            try
            {
                Status.Text = title + " 가져오는 중…";
                // moved is the time of the last progress report and feeds the no-response check
                // below.
                var moved = DateTime.UtcNow;
                // Progress is dispatched to the UI thread, which also updates moved there.
                void Progress(int page, int count) => Dispatcher.BeginInvoke(() =>
                { moved = DateTime.UtcNow; Status.Text = $"{title} 가져오는 중… {page}/{count}장"; });

                // 그림으로 바꾸기 — PDF는 그대로, PPT는 파워포인트로.
                var exporting = PdfExport.IsPdf(deck)
                    ? PdfExport.Run(deck, folder, Progress)
                    : PowerPointExport.Run(deck, folder, Progress);

                // 파워포인트가 물음 창을 띄워 멈추면 30초가 지난 뒤 알린다.
                while (await Task.WhenAny(exporting, Task.Delay(TimeSpan.FromSeconds(10))) != exporting)
                {
                    if (DateTime.UtcNow - moved > TimeSpan.FromSeconds(30)) { Status.Text = title + ": 파워포인트 응답 없음 — 파워포인트 창에 뜬 물음 확인"; }
                }
                // Awaiting the finished task rethrows any export failure into the catch below.
                var exported = await exporting;                       // 쌓인 예외는 여기서 다시 던져진다
                // PPTX면 장마다 든 영상을 꺼낸다.
                var videos = PdfExport.IsPdf(deck)
                    ? exported.Pages.Select(_ => (IReadOnlyList<(string, double)>)Array.Empty<(string, double)>()).ToList()
                    : await Task.Run(() => DeckVideos(deck, folder, exported.Pages.Count));
                // 설정에 따라 pptx 장을 글자·그림 개체로도 옮긴다.
                List<PowerPointObjects.Converted?>? objects = null;
                if (settings.DeckAsObjects && deck.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
                {
                    // The library is copied to a local before the worker runs; StyledFace is
                    // marshalled back to the UI thread through Dispatcher.Invoke.
                    var faces = library;
                    var pages = exported.Pages.Count;
                    objects = await Task.Run(() => PowerPointObjects.Slides(deck, pages, folder,
                        name => Dispatcher.Invoke(() => faces.StyledFace(name, true, false)), 1920));
                }
                // made is overwritten per deck, so after the loop it holds the last deck that
                // imported successfully.
                made = library.NewDeck(title, exported.Pages, exported.Notes, DeckImport.Fit(exported.Width, exported.Height), null, videos, objects);
                AsWritten.Stamp(made);
                var videoCount = videos.Sum(v => v.Count);
                // Only non-null entries count as pages converted to text and pictures.
                var asObjects = objects != null ? objects.Count(o => o != null) : 0;
                said.Add($"{title}: {exported.Pages.Count}장 가져왔습니다" + (videoCount > 0 ? $" · 영상 {videoCount}개" : "") + (asObjects > 0 ? $" · 글자·그림으로 {asObjects}장" : ""));
                AppLog.Note("import", $"파워포인트 · {title} · {exported.Pages.Count}장 · 영상 {videoCount}개 · 글자·그림으로 {asObjects}장");
            }
            catch (Exception ex) when (PowerPointExport.IsItsError(ex) || PdfExport.IsItsError(ex) || ex is EngineException)
            {
                // On failure the half-filled folder is removed; IO or access errors during that
                // cleanup are ignored.
                try { Directory.Delete(folder, recursive: true); } catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }
                said.Add(title + ": 가져오지 못함 — " + ex.Message);
                AppLog.Error("import", ex);
            }
            finally
            {
                decksConverting.Remove(key);
            }
        }

        // The library and list are refreshed once after all decks, not per deck.
        library.Refresh();
        ShowSongs();
        Status.Text = string.Join(" · ", said);
        // 막 가져온 곡을 골라 연다 — 아직 아무것도 송출하지 않았고 그사이 다른 곡을 열지 않았을 때만.
        if (made != null && live is { AnythingSent: false } && live.Song?.Path == openBefore)
        {
            var cue = (Songs.ItemsSource as IEnumerable<SongEntry>)?.FirstOrDefault(s => s.Path == made);
            Songs.SelectedItem = cue;
            if (live?.Song?.Path != made) { Open(made); }
        }
    }

    /// <summary>열린 곡의 차례대로 슬라이드 그리드를 다시 채운다.</summary>
    private void BuildGrid()
    {
        // The grid is emptied first, so it is rebuilt from scratch each time.
        slides.Clear();
        var song = live?.Song;
        // With no song only the empty grid is shown; the hint, thumbnails and title are skipped.
        if (song == null) { ShowGridItems(); GridBuilt(); return; }
        // Starting at -1 makes the first slide always begin a part.
        var group = -1;
        for (var at = 0; at < live!.Order.Count; at++)
        {
            // Order maps grid positions to slide indexes, so one slide can appear at several
            // positions.
            slides.Add(MakeItem(song, at, live.Order[at], ref group));
        }
        ShowGridItems();
        ShowGridHint();
        DrawThumbnails();
        GridBuilt();
        ShowGridTitle();
    }

    private SlideItem MakeItem(SongDetail song, int position, int index, ref int group, string? songPath = null)
    {
        var slide = song.Slides[index];
        var screen = song.Groups[slide.Group].Name;      // 파트 이름
        // Grid slides are numbered by position, others by slide index: position 2 shows 3, and
        // position -1 with index 4 shows 5.
        var n = position >= 0 ? position + 1 : index + 1;
        var title = string.IsNullOrWhiteSpace(slide.Label) ? $"{n}" : $"{n} · {slide.Label}";
        var color = song.Groups[slide.Group].Color;
        // group carries the previous slide's group across calls, so groups 0, 0, 1 give part flags
        // true, false, true.
        var part = slide.Group != group;                 // 그룹이 바뀌는 첫 장
        group = slide.Group;
        (Brush Band, Brush BandInk, Brush PartBadge) tone = GroupTone.For(color);
        var band = tone.Band;
        var bandInk = tone.BandInk;
        var partBadge = tone.PartBadge;
        var item = new SlideItem(position, index, title, slide.Text, slide.QuickEdit)
        {
            SongPath = songPath,
            Number = $"{n}",
            Label = string.IsNullOrWhiteSpace(slide.Label) ? null : slide.Label,
            Band = band, BandInk = bandInk, PartBadge = partBadge,
            PartName = part && !string.IsNullOrWhiteSpace(screen) ? screen : null,
            HotKey = slide.HotKey ?? "",
            HasAudio = slide.Audio != null,
            MusicLabel = SlideInfo.MusicActionLabel(slide.MusicAction),
            // 배경 파일이 없으면 알리는 한 줄.
            MissingBackground = slide.Background is { } backing && !backing.Exists
                ? $"배경 파일이 없습니다: {Path.GetFileName(backing.Path)}" : null,
            IsLive = position >= 0 && live.LivePosition == position,
            IsStaged = position >= 0 && live.PreviewMode && live.PreviewPosition == position,
            PartColor = color.Length == 4 && color[3] > 0.01
                ? Frozen(Color.FromArgb(Byte(color[3]), Byte(color[0]), Byte(color[1]), Byte(color[2])))
                : null
        };
        return item;
    }
}

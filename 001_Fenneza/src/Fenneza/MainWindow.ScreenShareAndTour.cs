/*
 * Two jobs run through the main window here: answering remote-control requests for a picture of a
 * stage, screen or slide, and driving the capture-sharing shelf, the song context menu, the stage
 * layout choice and a guided tour overlay. A picture request first resolves on the dispatcher
 * thread. There it picks a scene or media file and builds a revision key. JPEG encoding then runs
 * on a worker thread, and the result is cached in remotePictures under that key, back on the
 * dispatcher. Share rows are rebuilt from CaptureSources and re-marked against live.SharedUp after
 * each change, while the tour keeps its step in tourAt and redraws a dimming layer with a
 * highlighted hole and a card beside the target.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Media;
using Fenneza.Remote;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>리모컨에 보낼 화면 한 장 — 같은 요청은 만들어 둔 것을 돌려준다.</summary>
    async Task<(byte[] Jpeg, string Revision)?> IRemoteHost.Picture(string name)
    {
        // Everything that touches engine, live, library and remotePictures runs here at Background
        // priority. The tuple carries one of three things: a cached JPEG (Shrunk), a file path to
        // take a still from (Video, with Clip choosing a clip frame), or raw rendered pixels. Each
        // case also carries the revision key.
        var found = await Dispatcher.InvokeAsync<(byte[]? Rendered, byte[]? Shrunk, string? Video, string Rev, bool Clip)?>(() =>
        {
            if (engine is null || live is null || library is null) return null;
            JsonObject? scene = null;
            string? video = null;
            bool clip = false;
            // The name splits on '/', so "slide/3" matches the single-index case and "slide/2/5"
            // means playlist row 2, slide 5.
            string[] parts = name.Split('/');
            string rev;
            switch (parts)
            {
                case ["stage", "current" or "next"]:
                    // For the current stage a running clip takes precedence over a picture. The
                    // file stamp is part of the revision, so a changed file gets a new cache key.
                    if (parts[1] == "current" && StageClip() is { } now) { video = now; clip = true; rev = Revision("v", now, FileStamp(now)); break; }
                    if (StagePicture(parts[1]) is not { } path) return null;
                    video = path; rev = Revision("s", path, FileStamp(path)); break;
                case ["screen", "program"]:
                    // Program and preview revisions come from the scene JSON, so identical scenes
                    // share one cache entry.
                    scene = live.Scene(); rev = Revision("p", scene.ToJsonString()); break;
                case ["screen", "preview"]:
                    if (RemoteNext() is not { } shown || live.SceneAt(shown) is not { } preview) return null;
                    scene = preview; rev = Revision("p", preview.ToJsonString()); break;
                // The index counts positions in live.Order, which maps each position to an
                // original slide in open.Slides.
                case ["slide", string index]:
                {
                    if (!int.TryParse(index, out int ordinal) || live.Song is not { } open || ordinal < 0
                        || ordinal >= live.Order.Count) return null;
                    scene = live.SceneAt(ordinal);
                    rev = SlideRevision(open, open.Slides[live.Order[ordinal]], null);
                    break;
                }
                // The when guard sends non-numeric row or index text to the default case, which
                // returns null.
                case ["slide", string rowText, string indexText] when int.TryParse(rowText, out int row) && int.TryParse(indexText, out int index):
                {
                    if (playlists?.Selected is not { } plist || row < 0 || row >= plist.Items.Count
                        || plist.Items[row].Kind != "song") return null;
                    try
                    {
                        var song = library.Song(plist.Items[row].Path);
                        // 지금 나가는 곡은 순서대로 셈한다 — 슬라이드 송출과 셈이 같아야 한다.
                        bool onAir = live.Song is { } on && string.Equals(on.Path, song.Path, StringComparison.OrdinalIgnoreCase);
                        // For example, if the song is on air with Order [0,1,0,2], index 2 maps to
                        // original slide 0. If the song is not on air, the index is taken directly
                        // as the slide number.
                        int count = onAir ? live.Order.Count : song.Slides.Count;
                        if (index < 0 || index >= count) return null;
                        int original = onAir ? live.Order[index] : index;
                        // A second range check covers an Order entry that points past the song's
                        // slides.
                        if (original < 0 || original >= song.Slides.Count) return null;
                        scene = library.Scene(song.Path, original).Scene;
                        rev = SlideRevision(song, song.Slides[original], null);
                    }
                    catch (EngineException) { return null; }
                    break;
                }
                default: return null;
            }
            // The cache is checked after the revision is known but before rendering, so unchanged
            // content skips both rendering and encoding.
            if (remotePictures.TryGetValue(rev, out var shrunk)) return (null, shrunk, null, rev, false);
            if (video is not null) return (null, null, video, rev, clip);
            // The buffer holds 4 bytes per pixel with a stride of RemoteWidth*4. It is pinned so
            // the engine can write into it by address, and finally unpins it even when rendering
            // throws.
            var pixels = new byte[RemoteWidth * RemoteHeight * 4];
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try { engine.RenderStill(scene!, RemoteWidth, RemoteHeight, handle.AddrOfPinnedObject(), RemoteWidth * 4); }
            catch (EngineException) { return null; }
            finally { handle.Free(); }
            return (pixels, null, null, rev, false);
        }, DispatcherPriority.Background);
        // Any null from the dispatcher step becomes a null answer: an unknown name, missing engine
        // state, or a failed render.
        if (found is not (var rendered, var shrunk, var video, var rev, var clipped)) return null;
        if (shrunk is not null) return (shrunk, rev);
        // Decoding and encoding happen off the UI thread. Only the cache read and write go through
        // the dispatcher.
        var jpeg = await Task.Run(() =>
        {
            BitmapSource bitmap;
            if (video is not null)
            {
                // 움직이는 화면은 멈춘 한 장을 — 사진 칸(그림·로고)은 줄여서 올린다.
                var still = clipped
                    ? Pictures.ClipStill(video, RemoteWidth, RemoteHeight)
                    : Shrunk(video);
                // If a path opens neither as a picture nor as a clip still, there is no picture to
                // return.
                if (still is null) return null;
                bitmap = still;
            }
            else
            {
                // Pbgra32 matches the 4-byte-per-pixel layout the engine filled.
                bitmap = BitmapSource.Create(RemoteWidth, RemoteHeight, 96, 96, PixelFormats.Pbgra32, null,
                    rendered!, RemoteWidth * 4);
                bitmap.Freeze();
            }
            var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        });
        if (jpeg is null) return null;
        await Dispatcher.InvokeAsync(() =>
        {
            // The cache is emptied all at once after 400 entries, not trimmed entry by entry. If
            // two requests for the same revision overlap, both encode and the later write replaces
            // the earlier.
            if (remotePictures.Count > 400) remotePictures.Clear();
            remotePictures[rev] = jpeg;
        }, DispatcherPriority.Background);
        return (jpeg, rev);
    }

    /// <summary>사진 칸에 붙이는 그림·로고를 작게 줄여 연다 — 그림으로 열지 못하면 영상에서 한 장을 뜬다.</summary>
    private static BitmapSource? Shrunk(string path) =>
        Pictures.Small(path, RemoteWidth) ?? Pictures.ClipStill(path, RemoteWidth, RemoteHeight);

    /// <summary>리모컨에 돌려줄 오류 응답.</summary>
    private static JsonObject Error(string message) => new() { ["error"] = message };

    // 공유 선반 — 화면 · 창 · 카메라를 집어 프로그램에 얹는다.
    private bool IsSharing => shelf == "공유";

    /// <summary>선반 처음 보일 때 — 항목 목록을 잇고 화면 한 칸을 준비한다(창 · 카메라는 새로 고칠 때).</summary>
    private void StartShare()
    {
        // The lists are bound once here; later refreshes only mutate them, and the bound lists
        // show the changes.
        ShareScreens.ItemsSource = shareScreens;
        ShareWindows.ItemsSource = shareWindows;
        ShareCameras.ItemsSource = shareCameras;
        shareScreens.Add(new ShareRow("screen", "화면 전체", "", "frames:screen"));
    }

    /// <summary>선반을 펼칠 때 — 창 · 카메라를 새로 모으고, 프로그램에 올라 있는 것에 표시한다.</summary>
    private void ShowShare()
    {
        // Windows and cameras are cleared and gathered again on each refresh, so closed windows
        // and removed cameras drop out.
        shareWindows.Clear();
        foreach (var window in CaptureSources.Windows())
            shareWindows.Add(new ShareRow("window", window.Title, window.Program, CaptureSources.WindowPath(window.Handle, window.Title)));
        shareCameras.Clear();
        foreach (var camera in CaptureSources.Cameras())
            shareCameras.Add(new ShareRow("camera", camera.Name, "", CaptureSources.CameraPath(camera.Name)));
        // A note appears in place of an empty list.
        ShareWindowsNote.Visibility = shareWindows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShareCamerasNote.Visibility = shareCameras.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        MarkShare();
    }
    /// <summary>지금 프로그램에 올라 있는 것에 표시한다.</summary>
    private void MarkShare()
    {
        string? on = live?.SharedUp;
        // A row is marked only when its path equals live.SharedUp exactly. With no live instance,
        // on is null.
        foreach (var row in shareScreens.Concat(shareWindows).Concat(shareCameras)) row.IsOn = on == row.Path;
    }
    private void OnShareRefresh(object sender, RoutedEventArgs e) => ShowShare();
    /// <summary>항목을 누르면 프로그램에 올린다.</summary>
    private void OnShareRow(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's DataContext identifies the row, and Handled stops the click from
        // going further.
        if (sender is not FrameworkElement { DataContext: ShareRow row } || live is null) return;
        e.Handled = true;
        Share(row);
    }
    /// <summary>고른 화면 · 창 · 카메라를 반복 영상으로 프로그램에 올린다.</summary>
    private void Share(ShareRow row)
    {
        if (live is null) return;
        // Once the cue is applied, Send runs and the rows are re-marked from the new SharedUp.
        live.Share(new MediaCue(row.Path, true, "video", true, 1, "loop", FitOf(row.Path)));
        Send();
        MarkShare();
    }
    /// <summary>공유한 그림을 가사 뒤에 깔지 정한다 — 바꾸지 못하면 체크를 되돌린다.</summary>
    private void OnShareBehindWords(object sender, RoutedEventArgs e)
    {
        if (live is null) return;
        // If live refuses the change, the checkbox is set back to live's actual value so the two
        // agree. Send and re-marking happen only on success.
        if (!live.SetCaptureBehindWords(ShareBehindWords.IsChecked == true))
        {
            ShareBehindWords.IsChecked = live.CaptureBehindWords;
            return;
        }
        Send();
        MarkShare();
    }

    /// <summary>지금 고치는 곡들 — 오른쪽 클릭한 곡이 여러 곡 선택 안에 있으면 선택 전체, 아니면 그 곡 하나.</summary>
    private List<SongEntry> SongTargets()
    {
        var selected = Songs.SelectedItems.OfType<SongEntry>().ToList();
        // Example: with three songs selected, right-clicking one of them targets all three, while
        // right-clicking an unselected song targets only that song. With nothing right-clicked,
        // the selection is used as is.
        if (rightClicked is not SongEntry clicked) return selected;
        return selected.Count > 1 && selected.Contains(clicked) ? selected : [clicked];
    }
    /// <summary>곡 메뉴를 채운다 — 여러 곡을 고르면 제목에 곡 수를 붙이고, 곡을 고치는 명령은 고른 곡 전부에 건다.</summary>
    private void FillSongMenu()
    {
        var targets = SongTargets();
        bool several = targets.Count > 1;
        string note = several ? $"{targets.Count}곡 " : "";
        AddSongMenu.Header = note + "플레이리스트에 넣기";
        CategoryMenu.Header = note + "분류 바꾸기";
        TemplateApplyMenu.Header = note + "템플릿 적용";
        TranslateSongMenu.Header = note + "영어 번역 만들기…";
        DeleteSongMenu.Header = (several ? $"{targets.Count}곡 " : "") + "휴지통으로";
        // Rename, save text and print act on one song, so they are disabled when several are
        // targeted.
        RenameSongMenu.IsEnabled = SaveSongTextMenu.IsEnabled = PrintSongMenu.IsEnabled = !several;
        FillCategoryMenu();
        TemplateApplyMenu.Items.Clear();
        var choices = TemplateInfo.Choices(templates);
        // A check mark is shown only for a single target, found from its current template id. A
        // value of -1 leaves every item unchecked.
        int current = !several && targets.Count == 1 ? TemplateInfo.ChoiceOf(choices, TemplateOf(targets[0].Path)) : -1;
        for (int i = 0; i < choices.Count; i++)
        {
            var (name, id) = choices[i];
            var item = new MenuItem { Header = name, IsCheckable = !several, IsChecked = i == current };
            // The handler captures the target list as it was when the menu was filled.
            item.Click += (_, _) => ApplyTemplate(targets.Select(t => t.Path).ToList(), id, name);
            TemplateApplyMenu.Items.Add(item);
        }
        TemplateApplyMenu.IsEnabled = targets.Count > 0;
    }
    private string? TemplateOf(string path)
    {
        // If a song cannot be read, it shows no current template.
        try { return library?.Song(path).TemplateId; }
        catch (EngineException) { return null; }
    }
    /// <summary>고른 곡에 템플릿을 건다 — 열린 곡이 들어 있으면 다시 불러 화면을 새로 그린다.</summary>
    private void ApplyTemplate(IReadOnlyList<string> paths, string id, string name)
    {
        if (library is null) return;
        int done = 0;
        var failures = new List<string>();
        foreach (var path in paths)
        {
            // Each song is tried on its own, so one failure does not stop the rest. done counts
            // only songs for which SetTemplate returned true.
            try { if (library.SetTemplate(path, id)) done++; }
            catch (EngineException ex) { failures.Add(Path.GetFileNameWithoutExtension(path) + ": " + ex.Message); }
        }
        var open = live?.Song;
        // Paths are compared case-insensitively. Only when the open song was among the targets are
        // the song, grid and template view reloaded.
        if (open is not null && paths.Contains(open.Path, StringComparer.OrdinalIgnoreCase))
        {
            live!.Reload();
            BuildGrid();
            ShowTemplate();
            Send();
        }
        // At most three failures are listed in the status line.
        Status.Text = KoreanText.KeepAll(failures.Count == 0 ? $"{done}곡에 '{name}' 템플릿" : $"{done}곡에 '{name}' · 못 넣은 곡: {string.Join(", ", failures.Take(3))}");
    }
    /// <summary>고른 곡을 휴지통으로 보낸다.</summary>
    private void DeleteSongs(IReadOnlyList<SongEntry> songs)
    {
        if (library is null || songs.Count == 0) return;
        // Nothing is deleted only when output is on air, a live position exists and the open song
        // is among the targets. Otherwise deletion goes ahead after confirmation.
        if (OnAir && live?.Song is { } open)
        {
            // 송출 중인 곡이 들어 있으면 아무것도 지우지 않는다.
            if (live.LivePosition is not null && songs.Any(s => string.Equals(s.Path, open.Path, StringComparison.OrdinalIgnoreCase)))
            { Status.Text = KoreanText.KeepAll($"'{open.Title ?? open.StoredTitle}'은(는) 지금 송출 중이라 지우지 않습니다. 화면에서 내린 뒤에 지웁니다."); return; }
        }
        // Cancel is the default answer, so dismissing the box deletes nothing.
        if (MessageBox.Show(this, $"{songs.Count}곡을 휴지통으로 보냅니다.", "곡 지우기",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
        int sent = 0;
        foreach (var song in songs)
        {
            // 파일부터 — 못 보내면 목록에도 남긴다.
            if (!RecycleBin.Send(song.Path)) continue;
            library.Forget(song.Path);
            sent++;
            // When a deleted song is the open one, live closes it and the title, grid and
            // auto-advance display are cleared.
            if (live is null || !string.Equals(live.Song?.Path, song.Path, StringComparison.OrdinalIgnoreCase)) continue;
            live.Close(); SongTitle.Text = ""; BuildGrid(); ShowAutoAdvance(); Send();
        }
        ShowSongs();
        ShowPlaylistItems(null);
        // The status reports how many were sent and how many stayed.
        Status.Text = sent == songs.Count ? $"{sent}곡을 휴지통으로 보냈습니다" : $"{sent}곡을 휴지통으로 · {songs.Count - sent}곡은 지우지 못함";
    }

    /// <summary>
    /// The layout store is created once, on first use, from a file in the support folder.
    /// </summary>
    private StageLayouts StageLayoutList => stageLayoutStore ??= new(Path.Combine(AppPaths.Support, "stage-layouts.json"));

    /// <summary>무대 레이아웃을 걸어 둔다 — 고른 것 → 프리셋 이름이 같은 것 → 첫 것 순. 읽지 못하면 기록만 남긴다.</summary>
    private void ApplyStageLayout()
    {
        StageLayoutDef chosen;
        try
        {
            var list = StageLayoutList;
            chosen = list.Find(settings.StageLayoutId)
                ?? list.Layouts.FirstOrDefault(l => l.Name == StageLayouts.PresetName(settings.StageLayout))
                ?? list.Layouts[0];
        }
        catch (EngineException ex) { AppLog.Note("stage", "레이아웃을 읽지 못함 · " + ex.Message); return; }
        // The chosen id is written back only when it differs and the store is readable, so a
        // fallback choice is remembered without saving one taken from an unreadable store.
        if (settings.StageLayoutId != chosen.Id && StageLayoutList.Readable) { settings.StageLayoutId = chosen.Id; settings.Save(); }
        if (live is not null) live.StageLayoutMade = chosen.ToScene();
    }

    /// <summary>
    /// The steps are built once, but each text and target is a lambda, so PreviewMode and panel
    /// visibility are read afresh each time a step is drawn.
    /// </summary>
    private TourStep[] TourSteps => tourSteps ??=
    [
        new("새 곡 만들기", () => "가사를 붙여 넣으면 절마다 슬라이드로 나뉩니다. ProPresenter · 파워포인트 파일은 곡 목록에 끌어다 놓아도 됩니다.", () => NewSongButton),
        new("곡 목록", () => "곡을 누르면 가운데에 슬라이드가 펼쳐집니다. 위 검색 칸으로 제목 · 가사를 찾습니다(초성도 됩니다).", () => LibraryPane),
        new("슬라이드", () => live?.PreviewMode == true
            ? "슬라이드를 누르면 오른쪽 프리뷰에 올라갑니다. 아직 화면에는 나가지 않습니다."
            : "슬라이드를 누르면 바로 회중 화면에 나갑니다. Space · →로 다음, ←로 이전. 먼저 프리뷰에 올리려면 설정에서 '프리뷰 / 프로그램'.", () => GridScroll),
        new("프로그램과 TAKE", () => live?.PreviewMode == true
            ? "프리뷰에 올라온 것을 TAKE(또는 Space)로 내보냅니다. 위 프로그램 칸이 지금 회중이 보는 화면입니다."
            : "프로그램 칸이 지금 회중이 보는 화면입니다. 그 아래 지우기 · 블랙 · 로고로 가사만 내리거나 화면을 끕니다.", () => live?.PreviewMode == true && PreviewPanel.IsVisible ? PreviewPanel : ProgramFrame),
        new("화면 켜기", () => "프로젝터(회중) · 스테이지 · 방송 자막 · 유튜브 · 공유 창 · 리모컨을 켜고 끕니다. 켜진 것에는 점이 붙습니다.", () => RoleGroups),
        new("전체 지우기", () => "급할 때 한 번에 내립니다 — 가사 · 배경 · 영상 · 로고 전부. 송출 잠금은 실수로 바뀌지 않게 막습니다.", () => TransportGroup),
        new("배경 · 영상", () => "배경 영상과 이미지는 여기에 끌어다 놓습니다. 콘텐츠 탭에서 Fenneza가 만든 배경을 받을 수 있습니다.", () => MediaBin),
        new("누리솔 계정", () => "콘텐츠 탭에서 배경을 받으려면 누리솔 통합 계정이 필요합니다. 콘텐츠 탭의 로그인에서 만들 수 있습니다. 나중에 해도 됩니다.", () => ShelfContent)
    ];

    /// <summary>송출 창이나 유튜브 중 하나라도 켜져 있다.</summary>
    private bool AnythingOnAir => output is not null || stageOutput is not null || broadcastOutput is not null || YouTubeButton.IsChecked == true;

    /// <summary>
    /// A quiet start shows no message box. It is also skipped when a tour is already showing,
    /// another owned window is open, or the window is not active.
    /// </summary>
    private void StartTour(bool quietly = false, int step = 0)
    {
        if (AnythingOnAir)
        {
            if (!quietly) MessageBox.Show(this, "송출을 끈 뒤 상태 탭의 '화면 둘러보기'로 다시 시작합니다.", "송출 중에는 둘러보기를 할 수 없습니다",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (quietly && (tourAt is not null || OwnedWindows.Count > 0 || !IsActive)) return;
        // The requested step is clamped into the range of existing steps.
        ShowTourStep(Math.Clamp(step, 0, TourSteps.Length - 1));
    }

    private void OnTour(object sender, RoutedEventArgs e) => StartTour(step: 0);

    private void ShowTourStep(int step)
    {
        // tourAt holds the current step; DrawTour does nothing while it is null.
        tourAt = step;
        TourLayer.Visibility = Visibility.Visible;
        DrawTour();
    }

    /// <summary>현재 단계 — 가릴 곳을 밝히고 설명 카드를 둔다.</summary>
    private void DrawTour()
    {
        if (tourAt is not { } at) return;
        var step = TourSteps[at];
        TourLayer.Children.Clear();
        var size = new Size(WindowRoot.ActualWidth, WindowRoot.ActualHeight);
        var target = step.Target();
        // 보이지 않거나 아직 크기가 0인 곳이면 창 가운데를 밝힌다.
        var spot = target is not null && target.IsVisible && target.ActualWidth > 0
            ? target.TransformToAncestor(WindowRoot).TransformBounds(new Rect(target.RenderSize))
            : new Rect(size.Width / 2, size.Height / 2, 0, 0);
        // An 8-pixel margin keeps the highlight off the target's edges.
        spot.Inflate(8, 8);

        // The even-odd fill of the full window plus the rounded spot leaves the spot as a clear
        // hole in the dark layer.
        var dim = new System.Windows.Shapes.Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(199, 0, 0, 0)),
            Data = new GeometryGroup
            {
                FillRule = System.Windows.Media.FillRule.EvenOdd,
                Children = { new RectangleGeometry(new Rect(size)), new RectangleGeometry(spot, 12, 12) }
            }
        };
        dim.MouseDown += (_, e) => e.Handled = true; // 가린 동안 아래 창은 누를 수 없다.
        TourLayer.Children.Add(dim);

        // The outline matches the spot's size and has hit testing off, so it never takes clicks.
        TourLayer.Children.Add(new Border
        {
            Width = spot.Width, Height = spot.Height, CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(2), BorderBrush = (Brush)FindResource("Accent"),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { Color = Color.FromRgb(51, 184, 115), BlurRadius = 18, ShadowDepth = 0, Opacity = 0.7 }
        });
        // Children[^1] is the outline that was just added.
        System.Windows.Controls.Canvas.SetLeft(TourLayer.Children[^1], spot.X);
        System.Windows.Controls.Canvas.SetTop(TourLayer.Children[^1], spot.Y);

        var card = TourCard(step, at, 440);
        // The card is measured at its 440 width with unlimited height to learn the height it
        // needs.
        card.Measure(new Size(440, double.PositiveInfinity));
        double height = card.DesiredSize.Height;
        // 가릴 곳 아래에 두고, 아래에 자리가 모자라면 위에 둔다. 그래도 모자라면 가운데에.
        double left = spot.X + spot.Width / 2 - 220, top;
        // Example: for a spot spanning y 100–300 in an 800-high window and a 200-high card,
        // 300+14+200 = 514 < 800, so top = 314. The left position of spot centre minus 220 centres
        // the 440-wide card under the spot.
        if (spot.Bottom + 14 + height < size.Height) top = spot.Bottom + 14;
        else if (spot.Top - 14 - height > 0) top = spot.Top - 14 - height;
        else { top = Math.Max(20, spot.Y + spot.Height / 2 - height / 2); left = spot.X + 24; }
        // Both coordinates are clamped to keep a 16-pixel margin inside the window.
        System.Windows.Controls.Canvas.SetLeft(card, Math.Min(Math.Max(16, left), size.Width - 440 - 16));
        System.Windows.Controls.Canvas.SetTop(card, Math.Min(Math.Max(16, top), size.Height - height - 16));
        TourLayer.Children.Add(card);
    }

}

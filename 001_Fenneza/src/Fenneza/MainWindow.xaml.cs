using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fenneza.Captions;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Media;
using Fenneza.Playlists;
using Fenneza.Remote;
using Microsoft.Win32;

namespace Fenneza;

/// <summary>Operator surface: create songs, build templates, preview, send to the program.</summary>
public partial class MainWindow : Window, IRemoteHost
{
    public MainWindow()
    {
        InitializeComponent();
        program = Picture(1280, 720);
        Program.Source = program;
        YouTubeButton.Checked += (_, _) => ProgramMeter.Streaming = streamingNow = true;
        YouTubeButton.Unchecked += (_, _) => ProgramMeter.Streaming = streamingNow = false;
        SlideGrid.ItemsSource = gridItems;
        Backgrounds.ItemsSource = backgrounds;
        Tracks.ItemsSource = tracks;
        // handledEventsToo lets selections that child controls already handled still reach
        // OnAnySelection.
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnAnySelection), handledEventsToo: true);
        Music.Setup(settings.Sound, settings.MusicCrossfade);
        // The cue's details — the open preview's own when it is the same file, otherwise
        // the summary's — so the 소리 button shows the sound's key and its progress bar its
        // time the moment it is pressed.
        Music.CueOf = path => previewCue is var (openPath, openCue) && string.Equals(openPath, path, StringComparison.OrdinalIgnoreCase) ? openCue : AudioDetails.CueOf(path);
        Music.LoudnessOf = path => AudioDetails.LoudnessOf(path);
        ApplyLoudnessMatch();
        Music.Changed += MarkTracks;
        Music.CrossfadeChosen += seconds => { settings.MusicCrossfade = seconds; settings.Save(); };
        Music.Replaced += OnMusicReplaced;
        reshelve.Tick += (_, _) => { reshelve.Stop(); ShowBackgrounds(); };
        // A clock rounds DOWN: one drawn the same moment the second ticks over still reads
        // the old second for a whole second, so it is drawn ten milliseconds after — by that
        // point the change has landed.
        stageClock.Tick += (_, _) =>
        {
            tileStageDue = true;
            stageDirty = true;             // the stage monitor's clock and countdown move on too
            // The next tick is aimed ten milliseconds past the coming second. Example: at .300 the
            // interval is 1000 − 300 + 10 = 710 ms, landing at .010.
            stageClock.Interval = TimeSpan.FromMilliseconds(1000 - DateTime.Now.Millisecond + 10);
        };
        awake.Tick += (_, _) => KeepAwake.Hold(OnAir);
        awake.Start();
        StartOutputBar();
        StartShare();
        StartCaptions();
        SourceInitialized += (_, _) => System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle)?.AddHook(KeepAwake.Hook);
        SourceInitialized += (_, _) => FitToScreen();
        LocationChanged += (_, _) =>
        {
            // The holding monitor is what the engine window follows, so a move can change
            // where the engine must be — but it is only acted on when it differs.
            var now = Displays.Holding(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            // While there is no engine the recorded monitor stays unchanged, so the first move
            // after the engine starts is still acted on.
            if (now != holdingDisplay && engine is not null) { holdingDisplay = now; FillOutputs(); }
        };
        reload.Tick += (_, _) => { reload.Stop(); ReadFolderAgain(); };
        // The old watchers are disposed before new ones are made, so a folder is never watched
        // twice.
        rewatch.Tick += (_, _) => { rewatch.Stop(); watcher?.Dispose(); Watch(); shelfWatcher?.Dispose(); WatchShelf(); };
    }

    /// <summary>Where the operator left the window is not always where it can be seen. A
    /// remembered place is put back when its monitor can still take it; otherwise the window
    /// is fitted to the monitor under the pointer (or its own work area), maximised when it
    /// is too big for it and centred when it is not.</summary>
    private void FitToScreen()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (settings.OperatorPlace is { } remembered && Displays.PutBack(handle, remembered, out var maximised))
        {
            if (maximised) WindowState = WindowState.Maximized;
            return;
        }
        var dpi = VisualTreeHelper.GetDpi(this);
        var ((areaX, areaY, areaWidth, areaHeight), zoom) = Displays.UnderPointer()
            ?? (Displays.WorkArea(handle) is { } now ? (now, dpi.DpiScaleX) : default);
        // With no monitor found the default tuple is all zeros, so the window is left as it is and
        // the division by a zero zoom is never reached.
        if (areaWidth <= 0 || areaHeight <= 0) return;
        // The work area comes in device pixels, so it is divided by the zoom to compare with
        // Width. Example: 2560 at zoom 1.25 gives 2048 DIPs.
        var width = areaWidth / zoom;
        var height = areaHeight / zoom;
        // WPF clamps Width to MinWidth, so the minimum is lowered first or a small monitor could
        // not take the window.
        MinWidth = Math.Min(MinWidth, width);
        MinHeight = Math.Min(MinHeight, height);
        if (Width > width || Height > height)
        {
            var w = Math.Min(Width, width);
            var h = Math.Min(Height, height);
            var x = areaX / dpi.DpiScaleX;
            var y = areaY / dpi.DpiScaleX;
            Width = w; Height = h; Left = x; Top = y;
            WindowState = WindowState.Maximized;
            return;
        }
        // Work area and zoom are device pixels, Width is in DIPs, so the gap is figured in pixels
        // and turned back to DIPs. Example: area 1920, zoom 1.5, Width 1000 gives (1920 − 1500) /
        // 2 = 210 px, or 140 DIPs at scale 1.5.
        var centredX = (areaX + (areaWidth - Width * zoom) / 2) / dpi.DpiScaleX;
        var centredY = (areaY + (areaHeight - Height * zoom) / 2) / dpi.DpiScaleX;
        Left = centredX;
        Top = centredY;
    }

    /// <summary>An online-only file is never made to wait for: the fetch starts at once and
    /// the scene leaves it out while it downloads.</summary>
    private void LeaveOutCloud(JsonObject scene) => CloudFiles.LeaveOut(scene, Fetching);

    private bool Fetching(string path)
    {
        if (onThisPc.TryGetValue(path, out var measured) && DateTime.UtcNow - measured < SeenOnThisPc) return false;
        if (!CloudFiles.IsOnlineOnly(path)) { onThisPc[path] = DateTime.UtcNow; return false; }
        // A file that would not come is forgotten after thirty seconds, never the session.
        if (fetching.Contains(path) || (fetchFailed.TryGetValue(path, out var failed) && DateTime.UtcNow - failed < TimeSpan.FromSeconds(30)))
            return true;
        // Marked before the fetch starts so a second ask for the same file does not start another
        // download.
        fetching.Add(path);
        Status.Text = $"온라인 전용 파일을 받는 중: {Path.GetFileName(path)} — 받으면 화면에 나갑니다";
        AppLog.Note("media", $"온라인 전용 파일 받는 중 · {Path.GetFileName(path)}");
        FetchThenShow(path);
        return true;
    }

    private async void FetchThenShow(string path)
    {
        var local = await CloudFiles.Fetch(path);
        fetching.Remove(path);
        if (local) { fetchFailed.Remove(path); onThisPc[path] = DateTime.UtcNow; }
        else fetchFailed[path] = DateTime.UtcNow;
        var name = Path.GetFileName(path);
        Status.Text = local ? $"받음: {name}" : $"온라인 전용 파일을 받지 못함: {name} — 인터넷 연결과 OneDrive를 확인하십시오";
        AppLog.Note("media", $"온라인 전용 파일 {(local ? "받음" : "받지 못함")} · {name}");
        if (!local) return;
        // A file now in hand is shown at once, not on the operator's next touch.
        Send();
        ShowPreview();
        if (live?.Song is not null) DrawThumbnails();
    }

    private void SayEngineMissing(Exception error)
    {
        var missing = EngineFiles.Where(pattern => !Directory.EnumerateFiles(AppContext.BaseDirectory, pattern).Any()).ToList();
        AppLog.Error("engine", error);
        AppLog.Note("engine", missing.Count is 0 ? "파일은 모두 있음" : $"없는 파일 · {string.Join(", ", missing)}");
        Status.Text = "엔진을 시작하지 못했습니다 — 설치 파일을 다시 실행하십시오";
        // A smoke run has no operator to close a modal box, so the log and status line are all it
        // gets.
        if (Environment.GetEnvironmentVariable("FENNEZA_SMOKE") == "1") return;
        var detail = missing.Count is 0 ? error.Message : $"앱 폴더에 없는 파일: {string.Join(", ", missing)}\n백신 프로그램이 격리했거나 설치가 끝나지 않았을 수 있습니다.";
        MessageBox.Show(this, $"Fenneza 엔진을 시작하지 못했습니다.\n{detail}\n\ninstaller.example에서 설치 파일을 다시 받아 실행하십시오. 곡과 설정은 그대로 남습니다.", "Fenneza", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>Each rewatch waits twice as long as the last, up to five minutes, rather
    /// than re-creating watchers in a loop.</summary>
    private void RewatchLater()
    {
        // Example: from 5 s the waits go 10, 20, 40 and so on, never past 300.
        rewatch.Interval = TimeSpan.FromSeconds(Math.Min(rewatch.Interval.TotalSeconds * 2, 300));
        rewatch.Start();
    }

    /// <summary>
    /// Cached zone data would keep local times in the old zone after the clock or zone changes.
    /// </summary>
    private void OnTimeChanged(object? sender, EventArgs e) => TimeZoneInfo.ClearCachedData();

    private void SayDrawFault(string screenWithParticle) =>
        Status.Text = $"{screenWithParticle} 그리지 못하고 있습니다 — 도움말 → 문제 보고로 알려 주세요";

    private void SayDrawError(string screen, EngineException error)
    {
        // The sentence reaches the operator exactly as the engine said it.
        Status.Text = error.Message;
        // The status line changes every time, but the same message is logged only once a minute.
        if (drawError is var (message, when) && message == error.Message && DateTime.UtcNow - when < TimeSpan.FromMinutes(1)) return;
        drawError = (error.Message, DateTime.UtcNow);
        AppLog.Note("draw", $"{screen} · {error.Message}");
    }

    /// <summary>How many song files could not be read, naming the first three.</summary>
    private static string Unreadable(IReadOnlyList<string> names) =>
        $"곡 파일 {names.Count}개를 읽지 못함: {string.Join(", ", names.Take(3))}{(names.Count > 3 ? " 외" : "")}";

    /// <summary>Logs why the song folder refused a write and, unless on the air or in a
    /// smoke run, tells the operator where and how to allow it.</summary>
    private void SayFolderBlocked(string why)
    {
        AppLog.Note("library", $"곡 폴더 쓰기 안 됨 · {why}");
        if (OnAir || Environment.GetEnvironmentVariable("FENNEZA_SMOKE") == "1") return;
        var detail = why == "막힘"
            ? $"곡 폴더에 저장할 수 없습니다.\n{AppPaths.Songs}\n\nWindows 보안의 '제어된 폴더 액세스'가 막았다면 Fenneza를 허용하십시오:\nWindows 보안 → 바이러스 및 위협 방지 → 랜섬웨어 방지 관리 → 제어된 폴더 액세스를 통해 앱 허용 → 허용되는 앱 추가"
            : $"곡 폴더에 저장할 수 없습니다.\n{AppPaths.Songs}\n\n{why}";
        MessageBox.Show(this, detail, "Fenneza", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// At 96 DPI one bitmap pixel is one DIP, and Pbgra32 is the premultiplied format WPF draws
    /// without converting.
    /// </summary>
    private static WriteableBitmap Picture(int width, int height) =>
        new(width, height, 96, 96, PixelFormats.Pbgra32, null);

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot change, so it can be shared across threads and WPF need not track
        // it for changes.
        brush.Freeze();
        return brush;
    }
}

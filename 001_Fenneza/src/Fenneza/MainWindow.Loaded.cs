/*
 * Brings the main window up once it has loaded: it starts the engine, reads the license, opens the
 * song library off the UI thread, builds the live session from saved settings, then wires up
 * stores, watchers, control inputs and first-run guidance. If the engine or the library cannot
 * open, the handler reports the problem and returns, so nothing after that point is set up. The
 * optional stores (usage, macros, playlists) log a failure and leave their field unset, and later
 * code reads them with null-conditional access. The rest handles updates: a delayed automatic
 * check, a manual check, picking a release against the license, downloading with progress and
 * launching the installer, all refused while anything is on air.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Fenneza.Captions;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Licensing;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Playlists;
using Fenneza.Remote;
using Fenneza.Updates;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>
    /// An async void WPF handler, so each await resumes on the UI thread and controls can be
    /// touched directly after the library finishes loading.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Hooked first, before any step below can return early, so the flag is set even when
        // startup stops partway.
        Application.Current.SessionEnding += (_, _) => { sessionEnding = true; };

        // The catch covers EngineException plus the native-load failures (missing DLL, wrong
        // architecture, missing entry point); returning leaves rendering, the library and
        // everything below unhooked.
        try { engine = new EngineSession(AppPaths.AppFonts); ApplySound(); ApplyStreamClipLevel(); }
        catch (Exception ex) when (ex is EngineException or DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            SayEngineMissing(ex);
            return;
        }
        CompositionTarget.Rendering += OnRendering;
        SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;
        // Keeps the ids of the displays attached now as a set, with duplicate ids collapsing into
        // one entry.
        knownDisplays = Displays.Attached().Select(DisplayId).ToHashSet();
        SystemEvents.TimeChanged += OnTimeChanged;
        FillOutputs();
        try
        {
            license = LicenseSetup.Open();
            // The lambda captures the local copy, so it keeps reading this license object even if
            // the field is later replaced.
            var keys = license; AccountSignIn.InstalledKey = () => keys.InstalledKey;
        }
        catch (Exception ex) { Status.Text = "라이선스를 읽지 못했습니다: " + ex.Message; AppLog.Note("license", $"읽지 못함 · {ex.GetType().Name} · {ex.Message}"); }
        // Runs even when reading the license failed, so the license display and trial sync must
        // cope with an unset license.
        ShowLicense();
        SyncTrial();
        Status.Text = "곡 라이브러리를 여는 중…";
        try
        {
            Directory.CreateDirectory(AppPaths.Songs);
            fontDownloads.SweepUnfinished();
            var place = new LibrarySettings(AppPaths.Songs, AppPaths.Root,
                new[] { AppPaths.AppFonts, AppPaths.DownloadedFonts },
                AppPaths.Templates, settings.DefaultTemplate, true, AppPaths.DownloadedFonts);
            // A record copy with only Starters switched off; the first open below still uses the
            // original place.
            libraryPlace = place with { Starters = false };
            // Building the library runs on a thread-pool thread; the await brings the result back
            // to the UI thread.
            library = await Task.Run(() => new SongLibrary(place));
        }
        catch (Exception ex) when (ex is EngineException or IOException or UnauthorizedAccessException)
        {
            Status.Text = "곡 라이브러리를 열지 못했습니다: " + ex.Message;
            AppLog.Note("library", "열지 못함 · " + ex.Message);
            // A denied folder also gets the folder-blocked notice; IO and engine errors only get
            // the status line and the log entry.
            if (ex is UnauthorizedAccessException) SayFolderBlocked("막힘");
            return;
        }
        // The auto-advance timer starts only once a library exists.
        autoAdvance.Tick += OnAutoAdvanceTick;
        autoAdvance.Start();
        var status = library.Status();
        AppLog.Note("library", $"곡 {status.Songs}개 · 템플릿 {status.Templates}개" +
            (status.Problems.Count > 0 ? " · " + string.Join(" · ", status.Problems) : ""));
        // Look falls back to all seven layers on when no saved look matches by name. Credit falls
        // back to Last when the saved text does not parse. Only the exact string "Caption" picks
        // caption priority; anything else, including null, picks slide. Watermark is on when there
        // is no license.
        live = new LiveSession(library)
        {
            Logo = settings.Logo,
            TransitionSeconds = settings.TransitionSeconds,
            TransitionStyle = settings.TransitionStyle,
            ServiceCountdownLabel = settings.ServiceCountdownLabel,
            StageLayout = settings.StageLayout,
            PreviewMode = settings.PreviewMode,
            Watermark = license?.State.Watermark ?? true,
            Mask = (settings.MaskTop, settings.MaskBottom, settings.MaskLeft, settings.MaskRight),
            Broadcast = new(settings.BroadcastKey, settings.BroadcastPosition, settings.BroadcastSize),
            Look = LookList.FirstOrDefault(l => l.Name == settings.Look).Layers ?? new LiveSession.Layers(true, true, true, true, true, true, true),
            ClockStyle = settings.ClockStyle ?? new LiveSession.ClockLook(),
            ServiceLook = settings.ServiceCountdownLook ?? new CountdownLook(),
            Credit = Enum.TryParse<LiveSession.CreditPlacement>(settings.CreditPlacement, out var credit) ? credit : LiveSession.CreditPlacement.Last,
            ShowsTranslation = settings.ShowsTranslation,
            TranslationInLines = settings.TranslationInLines,
            MediaFit = FitOf,
            CaptionPriority = settings.CaptionPriority == "Caption" ? CaptionPriority.Caption : CaptionPriority.Slide,
            CaptionsOnAudience = settings.CaptionOnAudience,
            CaptionPlate = settings.CaptionPlate,
            CaptionsOnStage = settings.CaptionOnStage,
        };
        ShowTranslationButton();
        ApplyStageLayout();
        ShowClockStyle();
        ShowSavedCountdowns();
        ShowLookList();
        live.Arrived += OnSlideArrived;
        live.LockRefused += OnLockRefused;
        // Sung is hooked only when the usage store opened, so a failed store records nothing.
        try { usage = new SongUsage(Path.Combine(AppPaths.Support, "song-usage.json")); live.Sung += RecordUsage; }
        catch (Exception ex) { AppLog.Error("usage", ex); }
        try { macros = new MacroStore(Path.Combine(AppPaths.Support, "macros.json")); }
        catch (Exception ex) { AppLog.Error("macros", ex); }
        ShowMacros();

        FillTemplates();
        ShowSongs();
        try { playlists = new PlaylistStore(Path.Combine(AppPaths.Support, "service-playlists.json"), AppPaths.Songs); }
        catch (Exception ex) { Status.Text = "플레이리스트를 열지 못했습니다: " + ex.Message; AppLog.Error("playlists", ex); }
        ShowPlaylists();
        Watch();
        ShowBackgrounds();
        WatchShelf();
        WatchLinked();
        // Read again after templates and songs are shown; this count is the one the status line
        // displays.
        var librarystatus = library.Status();
        Status.Text = librarystatus.Problems.Count > 0
            ? string.Join(" · ", librarystatus.Problems)
            : $"곡 {librarystatus.Songs}개";
        // The write test runs off the UI thread; a non-null result is the text later handed to
        // SayFolderBlocked.
        var blocked = await Task.Run(() => AppPaths.CannotWrite(AppPaths.Songs));
        // Null entries are dropped by OfType<string>. For example, a blocked folder plus a macros
        // health message gives two notes, both logged and joined ahead of the song count with " ·
        // ".
        var stored = new[] {
            blocked is null ? null : "곡 폴더에 저장할 수 없음",
            librarystatus.Unreadable is { Count: > 0 } u ? Unreadable(u) : null,
            settings.Problem,
            macros?.Health,
            usage?.Health,
        }.OfType<string>().ToList();
        foreach (var n in stored) AppLog.Note("storage", n);
        if (stored.Count > 0) Status.Text = KoreanText.KeepAll(string.Join(" · ", stored) + " · " + Status.Text);
        if (blocked is not null) SayFolderBlocked(blocked);
        ApplyControl();
        ApplyMidi();
        StartBackup();
        pendingFiles.AddRange(App.OpenedWith);
        App.OpenedWith.Clear();
        // The list is copied and cleared before OpenFiles runs, so the pending list is empty
        // during the call.
        if (pendingFiles.Count > 0) { var names = pendingFiles.ToList(); pendingFiles.Clear(); OpenFiles(names); }

        // Only the first matching branch runs, in this order: smoke run, welcome, tour from the
        // environment step, then the first-time tour.
        if (Environment.GetEnvironmentVariable("FENNEZA_SMOKE") == "1") Smoke();
        else if (!settings.HasSeenWelcome) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, ShowWelcome);
        else if (int.TryParse(Environment.GetEnvironmentVariable("FENNEZA_TOUR"), out var at))
            // Tested and screenshotted from here rather than by pressing its button.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => StartTour(false, at));
        else if (!settings.HasSeenTour)
        {
            // A little after the library is up, so the tour has every button it points at.
            var later = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            // Stopping on the first tick makes the tour start once, not every 2.5 seconds.
            later.Tick += (_, _) => { later.Stop(); StartTour(true); };
            later.Start();
        }
        WindowRoot.SizeChanged += (_, size) =>
        {
            DrawTour();
            // Width changes only redraw the tour; the screen frames are refitted only when the
            // height changes.
            if (size.HeightChanged) { FitScreenFrame(ProgramFrame); FitScreenFrame(PreviewFrame); }
        };
        // Fire-and-forget on the thread pool; nothing waits for the sweep to finish.
        _ = Task.Run(NewSongPreview.SweepLeftovers);
        StartShareIfKept();
        SayMediaMissing();
        CheckForUpdate();
    }


    /// <summary>
    /// ShowDialog blocks until the window closes, and the welcome is marked seen and saved whatever
    /// was chosen, closing included.
    /// </summary>
    private void ShowWelcome()
    {
        var dialog = new WelcomeWindow { Owner = this };
        dialog.ShowDialog();
        settings.HasSeenWelcome = true;
        settings.Save();
        switch (dialog.Chosen)
        {
            case WelcomeWindow.Next.NewSong: OnNewSong(this, new()); break;
            case WelcomeWindow.Next.Import: OnImportSongs(this, new()); break;
            case WelcomeWindow.Next.Tour: StartTour(false); break;
            case WelcomeWindow.Next.Nothing:
                // Choosing nothing still starts the tour, but only if it has never been seen.
                if (!settings.HasSeenTour) StartTour(true);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Three version parts, for example 1.4.2; "0.0.0" when the assembly has no version.
    /// </summary>
    private static string ThisVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private async void CheckForUpdate()
    {
        // Waits 20 seconds, then sweeps the update folder even when automatic checks are off.
        await Task.Delay(TimeSpan.FromSeconds(20));
        await Task.Run(() => UpdateFeed.Sweep(UpdateFolder));
        if (!settings.ChecksUpdatesAutomatically) return;
        await ReadUpdateFeed();
    }

    private async Task ReadUpdateFeed()
    {
        // A failed read leaves releases and the last-check time as they were, but OfferUpdate
        // still runs with any releases from an earlier read.
        var read = await UpdateFeed.Fetch(Web);
        if (read is not null)
        {
            // Only a good read sets the clock.
            releases = read;
            settings.LastUpdateCheck = DateTimeOffset.Now;
            settings.Save();
        }
        OfferUpdate();
    }

    private async Task<string> CheckUpdatesNow()
    {
        // Both refusals return before the feed is read, so LastUpdateCheck is left unchanged.
        if (OnAir) return "송출 중에는 확인하지 않습니다. 송출을 모두 끈 뒤에 누릅니다.";
        if (readyInstaller is not null) return "받아 둔 업데이트가 있습니다. 아래 상태 줄 오른쪽의 '송출 뒤 업데이트 설치'를 누릅니다.";
        var before = settings.LastUpdateCheck;
        await ReadUpdateFeed();
        // An unchanged clock means the feed could not be read.
        if (settings.LastUpdateCheck == before)
            return "업데이트 서버에 닿지 못했습니다. 인터넷 연결을 확인합니다.";
        return offered is { } v
            ? $"새 버전 {v.Version}이 있습니다. 아래 상태 줄 오른쪽의 '새 버전 설치'를 누릅니다."
            : "최신 버전입니다.";
    }

    private static string UpdateFolder => Path.Combine(Path.GetTempPath(), "Fenneza 업데이트");

    private void OfferUpdate()
    {
        if (releases is null || readyInstaller is not null) return;
        var state = license?.State.State;
        // Only these states hand the license's update limits to Best; any other state, or no
        // license at all, passes nulls. The null-forgiving operator holds because a non-null state
        // implies a license.
        var their = state is "licensed" or "updatesExpired" or "needsActivation" or "expired" ? license!.State.License : null;
        offered = UpdateFeed.Best(releases, ThisVersion, their?.UpdatesUntil, their?.Major);
        var visible = offered is not null;
        UpdateButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The tooltip shows the release notes of the offered version.
        if (visible) { UpdateButton.Content = "새 버전 " + offered!.Version + " 설치"; UpdateButton.ToolTip = offered.Notes; }
    }

    private async void OnUpdate(object sender, System.Windows.RoutedEventArgs e)
    {
        if (offered is not { } release) return;
        if (OnAir) { Status.Text = KoreanText.KeepAll("송출 중에는 업데이트를 설치하지 않습니다. 회중 화면·스테이지·방송을 모두 끈 뒤에 누릅니다."); return; }
        // A finished download is reused only while its file still exists; otherwise the release is
        // fetched again.
        if (readyInstaller is { } waiting && File.Exists(waiting)) { Install(waiting); return; }
        if (System.Windows.MessageBox.Show(this, "새 버전(" + release.Version + ")을 받아 설치합니다. 설치하는 동안 앱이 닫힙니다.", "업데이트",
            System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Information) != System.Windows.MessageBoxResult.OK) return;
        UpdateButton.IsEnabled = false;
        try
        {
            var progress = new Progress<double>(share => UpdateButton.Content = $"받는 중 {share:P0}");
            var installer = await UpdateFeed.Download(Web, release, UpdateFolder, progress);
            // If output went on air during the download, the installer is kept and the button
            // waits for a later press instead of installing now.
            if (OnAir) { readyInstaller = installer; UpdateButton.Content = "송출 뒤 업데이트 설치"; UpdateButton.IsEnabled = true; Status.Text = KoreanText.KeepAll("업데이트를 받아 두었습니다. 송출을 모두 끈 뒤 '송출 뒤 업데이트 설치'를 누릅니다."); return; }
            Install(installer);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
            or TimeoutException or OperationCanceledException or System.ComponentModel.Win32Exception
            or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        { AppLog.Note("update", $"받지 못함 · {ex.GetType().Name} · {ex.Message}"); Status.Text = KoreanText.KeepAll("업데이트를 받지 못했습니다: " + ex.Message); UpdateButton.Content = "새 버전 " + release.Version + " 설치"; UpdateButton.IsEnabled = true; }
    }

    private void Install(string installer)
    {
        try
        {
            // Launched through the shell with silent, no-message-box, no-restart and
            // close-applications switches.
            Process.Start(new ProcessStartInfo(installer)
            {
                UseShellExecute = true,
                Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            Status.Text = KoreanText.KeepAll("설치를 시작하지 못했습니다: " + ex.Message);
            UpdateButton.IsEnabled = true;
            return;
        }
        AppLog.Note("update", "설치 프로그램 시작 · " + Path.GetFileName(installer));
        Status.Text = KoreanText.KeepAll("업데이트 설치 중입니다. Fenneza가 잠시 닫혔다가 다 되면 저절로 다시 켜집니다.");
        // Re-enabled after a successful launch as well as a failed one.
        UpdateButton.IsEnabled = true;
    }
}

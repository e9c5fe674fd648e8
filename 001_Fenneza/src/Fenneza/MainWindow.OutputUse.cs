/*
 * Places the three output windows on the displays the operator picks: the congregation screen, the
 * stage monitor and the broadcast caption feed. It also turns the NDI and YouTube streams on and
 * off. UseOutput, UseStage and UseBroadcast share one sequence: a missing display marks the window
 * lost and waits for it; otherwise each decides whether the current window can stay, closes it if
 * not, budgets a render size, resizes or re-places a kept window, and creates a ThreadedOutput
 * only when none remains and an engine exists. The `filling` flag guards programmatic combo-box
 * changes from re-entering the selection handlers. ShowYouTube and ShowNdi sync the buttons from
 * engine state and stop a stream that reports "failed".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Live;
using Fenneza.Media;
using Fenneza.Remote;
using Microsoft.Win32;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>화면 고르개의 고른 몸을 그 출력에 맞춘다. 안 붙어 있으면 만들고, 잘못 붙어 있으면 다시 놓는다.</summary>
    private void UseOutput(OutputChoice choice)
    {
        // A missing choice means the chosen display went away; the window is marked lost rather
        // than closed, so a later call with the same display present can move the same window back
        // (the MoveTo branch below). Nothing is resized while lost.
        if (choice.Missing)
        {
            if (output is { IsLost: false })
            {
                output.Lose();
                // One or fewer attached displays points to duplicate mode rather than an unplugged
                // projector, so the message names the cause the operator can act on.
                Status.Text = Displays.Attached().Count <= 1
                    ? "화면이 하나로 합쳐짐(복제) — Windows 키+P → 확장으로 되돌리면 그대로 나갑니다"
                    : "프로젝터 연결이 끊겼습니다 — 다시 연결되면 그대로 나갑니다";
                AppLog.Note("output", "출력 화면 연결 끊김 · " + choice.Display?.Label + " — 돌아오기를 기다림");
            }
            return;
        }
        var wanted = choice.Display != null || choice.Window;
        // A windowed output (Display null) is kept only for a window choice, and a display output
        // only when the keys match. For example, an output on key A with a choice of key B gives
        // keep false, so it is closed and a new window is made below.
        var keep = output != null && wanted && (output.Display == null ? choice.Window : choice.Display != null && output.Display.Key == choice.Display.Key);
        // The field is cleared before Close, so while the stale window closes, `output` no longer
        // refers to it.
        if (output != null && !keep) { var stale = output; output = null; stale.Close(); AppLog.Note("output", "송출 끝"); }

        // With no display (test window), the size falls back to 1280×720 before Budget may shrink
        // it.
        var (width, height) = Budget(choice.Display?.Width ?? 1280, choice.Display?.Height ?? 720);
        // The preview bitmap follows the output's shape but is capped by PaneSize; it is
        // recreated, and the share screen pointed at it, only when its pixel size differs.
        var paper = PaneSize(width, height);
        if (program!.PixelWidth != paper.Width || program.PixelHeight != paper.Height)
        {
            program = Picture(paper.Width, paper.Height);
            Program.Source = program;
            shareScreen?.ShowPicture(program);
            dirty = true;
        }

        if (outputSize != (width, height))            // 화면이 바뀌면(다른 프로젝터에 놓음) 그림도 그 크기로
        {
            outputSize = (width, height);
            output?.Resize(width, height);
            dirty = true;
            // The engine hears the new screen size only when an output is wanted; Send then pushes
            // the current content at that size.
            if (wanted && engine != null)
            {
                engine.ScreenSize(width, height);
                Send();
            }
        }

        // A kept output is re-placed when it was lost or its current display differs from the
        // chosen one.
        if (output != null && keep && choice.Display is { } shown && (output.IsLost || output.Display != shown))
        {
            // Read before MoveTo, so the status line reflects whether the window was lost before
            // it was moved.
            var restored = output.IsLost;
            output.MoveTo(shown);                     // 같은 창이 그 화면으로 돌아옴
            if (restored) Status.Text = "프로젝터가 다시 연결되었습니다";
            AppLog.Note("output", "출력 화면 다시 놓음 · " + shown.Label + (restored ? " · 돌아옴" : ""));
        }

        // A window is created only when none survived above and an engine exists; with no engine
        // the choice takes no effect in this call.
        if (output == null && wanted && engine != null)
        {
            // 이 모니터가 입력에서 그림까지 걸리는 시간 — 화면을 붙일 때 한 번 잼
            var lag = new PresentLag();
            var screen = choice.Display;
            // The delay is measured off the UI thread. The painter gets the same lag object at
            // once, so the measured value takes effect whenever the background task writes it.
            _ = Task.Run(() =>
            {
                lag.DisplayMilliseconds = PresentTiming.DisplayMilliseconds(screen);
                if (lag.DisplayMilliseconds > 0) AppLog.Note("output", $"화면 자체 지연 {lag.DisplayMilliseconds:0}ms · 영상 그림을 그만큼 앞당겨 그림 · {screen?.Label}");
            });
            // fail and lost are wrapped in Dispatcher.BeginInvoke so they may be raised off the UI
            // thread and still update the window.
            output = new ThreadedOutput(new ProgramPainter(engine, lag), choice.Display, width, height, "출력", aside: true,
                onAir: () => onAirNow,
                fail: error => Dispatcher.BeginInvoke(() => SayDrawError("회중 화면", error)),
                lost: () => Dispatcher.BeginInvoke(() => SayDrawFault("회중 화면을")));
            output.Closed += OnOutputClosed;
            output.Show();
            AppLog.Note("output", $"송출 시작 · {choice.Display?.Label ?? "시험 창"} · 그림 {width}×{height}");
        }
        // Every path that gets past the missing-display check resyncs the aside button with the
        // current output.
        ShowAside();
    }

    /// <summary>붙은 화면마다 번호를 잠깐 띄운다 — 송출 중인 화면은 건너뜀.</summary>
    private void OnIdentify(object sender, RoutedEventArgs e)
    {
        // Lists displays held by a visible output. Windowed, lost and stepped-aside outputs are
        // left out, so their monitors still get a number.
        var busy = new IOutput?[] { output, stageOutput, broadcastOutput }
            .Where(w => w != null && w.Display != null && !w.IsLost && !w.IsAside)
            .Select(w => w!.Display!)
            .ToList();
        var skipped = 0;
        foreach (var display in Displays.Attached())
        {
            // SameMonitor is used rather than reference equality.
            if (busy.Any(d => SameMonitor(d, display))) skipped++;
            else ShowNumber(display);
        }
        if (skipped > 0) Status.Text = "송출 중인 화면에는 번호를 띄우지 않음";
    }

    private static void ShowNumber(DisplayInfo display)
    {
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = display.Number.ToString(),
            FontSize = 120,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = display.Name.Length > 0 ? display.Name : $"{display.Width}×{display.Height}",
            FontSize = 18,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // The window starts at 1×1 on the display's top-left corner; Fit sets its real size once
        // the DPI is known.
        var window = new Window
        {
            Title = "Fenneza 화면 번호",
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Background = new SolidColorBrush(Color.FromRgb(28, 29, 33)),
            Content = new Viewbox { Child = panel },
            Width = 1,
            Height = 1,
            Left = display.X,
            Top = display.Y,
        };
        // Side length in physical pixels: a third of the shorter edge, at least 240. 1920×1080
        // gives 360 and 1280×720 gives 240. Fit divides by the DPI scale, so at 150% it sets 240
        // units, which are again 360 pixels.
        var side = Math.Max(240, Math.Min(display.Width, display.Height) / 3);
        window.SourceInitialized += (_, _) => Fit(VisualTreeHelper.GetDpi(window));
        window.DpiChanged += (_, args) => Fit(args.NewDpi);
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The timer stops itself first, so it fires once and closes the window after three
        // seconds.
        timer.Tick += (_, _) => { timer.Stop(); window.Close(); };
        window.Show();
        timer.Start();

        void Fit(DpiScale dpi)
        {
            window.Width = side / dpi.DpiScaleX;
            window.Height = side / dpi.DpiScaleY;
        }
    }

    private void OnExtend(object sender, RoutedEventArgs e)
    {
        // Only reports the result; no output is re-chosen here.
        var extended = Displays.Extend();
        Status.Text = extended ? "화면을 확장으로 바꿈" : "확장으로 바꾸지 못함 — Windows 키+P → 확장";
        AppLog.Note("output", extended ? "복제 → 확장" : "확장 실패");
    }

    /// <summary>'옆으로 가기' — 회중 화면이 보이는 채 옆에서 끄기·다시 켜기.</summary>
    private void OnAside(object sender, RoutedEventArgs e)
    {
        var want = AsideButton.IsChecked == true;
        // Without a display-backed congregation output there is nothing to step aside, so the
        // button is just resynced, undoing the click.
        if (output is not { Display: not null }) { ShowAside(); return; }
        output.StepAside(want);
        Status.Text = want ? "회중 화면 내림 — 파워포인트·브라우저를 그 화면에 띄울 수 있음 · 다시 누르면 돌아옴" : "회중 화면 다시 띄움";
        AppLog.Note("output", want ? "회중 화면 비킴" : "회중 화면 다시 띄움");
    }

    /// <summary>'옆으로 가기' 단추를 지금 상황에 맞게 — 돌아가는 회중 화면일 때만, 누름은 보이기/숨기기.</summary>
    private void ShowAside()
    {
        // Enabled only for a display-backed output; the checked state mirrors the output, not the
        // last click.
        AsideButton.IsEnabled = output?.Display != null;
        AsideButton.IsChecked = output?.IsAside == true;
    }

    private void OnStageOutputChosen(object sender, SelectionChangedEventArgs e)
    {
        // `filling` is set while code changes the selection, so resets made by the Closed handlers
        // below do not re-enter here.
        if (filling || StageOutputs.SelectedItem is not OutputChoice choice) return;
        if (RefusedWhileMoving(StageOutputs, stageOutput, choice)) return;
        // TakenBy finds another output already on this display; Refuse is then given the current
        // stage window and the holder instead of moving it.
        var taken = TakenBy(choice.Display, "stage");
        if (taken != null)
        {
            Refuse(StageOutputs, stageOutput, taken);
            return;
        }
        // Window choices are not saved, so the settings only ever name a real display.
        if (!choice.Window)
        {
            settings.StageOutput = choice.Display?.Device;
            settings.StageOutputKey = choice.Display?.Key;
            settings.Save();
        }
        UseStage(choice);
    }

    private void UseStage(OutputChoice choice)
    {
        if (choice.Missing)
        {
            if (stageOutput is { IsLost: false })
            {
                stageOutput.Lose();
                AppLog.Note("output", "스테이지 모니터 연결 끊김 · " + choice.Display?.Label + " — 돌아오기를 기다림");
            }
            return;
        }
        var wanted = choice.Display != null || choice.Window;
        // Same keep rule as the congregation screen, but monitors are matched with SameMonitor
        // rather than by Key.
        var keep = stageOutput != null && wanted && (stageOutput.Display == null ? choice.Window : SameMonitor(stageOutput.Display, choice.Display));
        if (stageOutput != null && !keep) { var stale = stageOutput; stageOutput = null; stale.Close(); }
        // Choosing none: the window was closed above. Clearing stageSize makes the next choice
        // apply its size again, and the clock keeps running while a multiview still needs it.
        if (!wanted)
        {
            stageSize = null;
            if (multiview == null) stageClock.Stop();
            stageDirty = true;
            return;
        }

        var (width, height) = Budget(choice.Display?.Width ?? 1280, choice.Display?.Height ?? 720);
        // stageSet is cleared before Send whenever the budgeted size changes, alongside resizing
        // any open window.
        if (stageSize != (width, height))
        {
            stageSize = (width, height);
            stageOutput?.Resize(width, height);
            if (engine != null)
            {
                stageSet = null;
                Send();
            }
        }

        if (stageOutput != null && keep && choice.Display is { } shown && (stageOutput.IsLost || stageOutput.Display != shown))
        {
            stageOutput.MoveTo(shown);
            AppLog.Note("output", "스테이지 모니터 다시 놓음 · " + shown.Label);
        }

        if (stageOutput == null && engine != null)
        {
            // The painter reads stageVersion through Interlocked.Read on each call, so a 64-bit
            // value changed on another thread is never read half-written.
            stageOutput = new ThreadedOutput(new StagePainter(engine, () => Interlocked.Read(in stageVersion), () => stageVideo),
                choice.Display, width, height, "스테이지 모니터", aside: true,
                onAir: () => onAirNow,
                fail: error => Dispatcher.BeginInvoke(() => SayDrawError("스테이지 모니터", error)),
                lost: () => Dispatcher.BeginInvoke(() => SayDrawFault("스테이지 모니터를")));
            // The sender check ignores a Closed event from a window already replaced above. The
            // combo goes back to index 0 under `filling` so OnStageOutputChosen does not run.
            stageOutput.Closed += (sender, _) =>
            {
                if (sender != stageOutput) return;
                stageOutput = null;
                stageSize = null;
                if (multiview == null) stageClock.Stop();
                stageDirty = true;
                filling = true;
                StageOutputs.SelectedIndex = 0;
                filling = false;
            };
            stageOutput.Show();
        }
        // Every wanted, non-missing call marks the stage dirty and starts its clock, even when
        // nothing changed.
        stageDirty = true;
        stageClock.Start();
    }

    private void OnBroadcastOutputChosen(object sender, SelectionChangedEventArgs e)
    {
        if (filling || BroadcastOutputs.SelectedItem is not OutputChoice choice) return;
        if (RefusedWhileMoving(BroadcastOutputs, broadcastOutput, choice)) return;
        var taken = TakenBy(choice.Display, "broadcast");
        if (taken != null)
        {
            Refuse(BroadcastOutputs, broadcastOutput, taken);
            return;
        }
        if (!choice.Window)
        {
            settings.BroadcastOutput = choice.Display?.Device;
            settings.BroadcastOutputKey = choice.Display?.Key;
            settings.Save();
        }
        UseBroadcast(choice);
    }

    private void UseBroadcast(OutputChoice choice)
    {
        if (choice.Missing)
        {
            if (broadcastOutput is { IsLost: false })
            {
                broadcastOutput.Lose();
                AppLog.Note("output", "방송 출력 연결 끊김 · " + choice.Display?.Label + " — 돌아오기를 기다림");
            }
            return;
        }
        var wanted = choice.Display != null || choice.Window;
        var keep = broadcastOutput != null && wanted && (broadcastOutput.Display == null ? choice.Window : SameMonitor(broadcastOutput.Display, choice.Display));
        if (broadcastOutput != null && !keep)
        {
            var stale = broadcastOutput;
            broadcastOutput = null;
            stale.Close();
            AppLog.Note("output", "방송 출력 끝");
        }
        if (!wanted)
        {
            broadcastSize = null;
            return;
        }

        // A broadcast window without a display gets a fixed 1920×1080, which is under the Budget
        // limit anyway.
        var (width, height) = choice.Display == null ? (1920, 1080) : Budget(choice.Display.Width, choice.Display.Height);
        if (broadcastSize != (width, height))
        {
            broadcastSize = (width, height);
            broadcastOutput?.Resize(width, height);
        }

        if (broadcastOutput != null && keep && choice.Display is { } shown && (broadcastOutput.IsLost || broadcastOutput.Display != shown))
        {
            broadcastOutput.MoveTo(shown);
            AppLog.Note("output", "방송 출력 다시 놓음 · " + shown.Label);
        }

        if (broadcastOutput == null && engine != null)
        {
            broadcastOutput = new ThreadedOutput(new BroadcastPainter(engine, () => Interlocked.Read(in broadcastVersion)),
                choice.Display, width, height, "방송 자막", aside: false,
                onAir: () => onAirNow,
                fail: error => Dispatcher.BeginInvoke(() => SayDrawError("방송 화면", error)),
                lost: () => Dispatcher.BeginInvoke(() => SayDrawFault("방송 화면을")));
            // The backdrop is set before Show: "black" gives black, and any other BroadcastKey
            // value gives pure green.
            ShowBroadcastBackdrop();
            broadcastOutput.Closed += (sender, _) =>
            {
                if (sender != broadcastOutput) return;
                broadcastOutput = null;
                broadcastSize = null;
                filling = true;
                BroadcastOutputs.SelectedIndex = 0;
                filling = false;
            };
            broadcastOutput.Show();
            AppLog.Note("output", $"방송 출력 시작 · {choice.Display?.Label ?? "창"} · 그림 {width}×{height}");
        }
        // Marked dirty on every wanted, non-missing call so the next draw repaints at the current
        // size.
        broadcastDirty = true;
    }

    private void ShowBroadcastBackdrop()
    {
        broadcastOutput?.SetBackdrop(settings.BroadcastKey == "black" ? Colors.Black : Color.FromRgb(0, 255, 0));
    }

    private void OnNdi(object sender, RoutedEventArgs e)
    {
        // && binds tighter than ||, so this refuses when there is no engine, or when media is
        // moving and the click turned the button on; turning off during a move still goes through.
        if (engine == null || movingMedia && NdiButton.IsChecked.GetValueOrDefault())
        {
            NdiButton.IsChecked = false;
            if (movingMedia) Status.Text = "미디어를 옮기는 중이라 NDI를 켜지 않습니다 — 끝난 뒤에 켭니다";
            return;
        }
        try
        {
            // Toggles on the engine's own state, not the button; ShowNdi then syncs the button to
            // that state.
            if (engine.Ndi() == null)
            {
                engine.StartNdi(null);
                AppLog.Note("output", "NDI 켜는 중");
            }
            else
            {
                engine.StopNdi();
                AppLog.Note("output", "NDI 끝");
            }
            ShowNdi();
        }
        catch (EngineException error)
        {
            NdiButton.IsChecked = false;
            // A message mentioning NDI Tools gets a pointer to where the tools can be downloaded.
            ShowBroadcastNote(error.Message.Contains("NDI Tools") ? error.Message + " — ndi.video/tools" : error.Message);
            AppLog.Note("output", "NDI 못 켬 · " + error.Message);
        }
    }

    private async void OnYouTube(object sender, RoutedEventArgs e)
    {
        if (engine == null || movingMedia && YouTubeButton.IsChecked.GetValueOrDefault())
        {
            YouTubeButton.IsChecked = false;
            if (movingMedia) Status.Text = "미디어를 옮기는 중이라 유튜브 송출을 켜지 않습니다 — 끝난 뒤에 켭니다";
            return;
        }
        // While the await below is pending, further clicks just keep the button checked instead of
        // starting a second stream.
        if (streamStarting)
        {
            YouTubeButton.IsChecked = true;
            return;
        }
        if (engine.Stream() != null)
        {
            engine.StopStream();
            streamMusic?.StopInput();
            streamMusic = null;
            AppLog.Note("youtube", "꺼짐");
            ShowYouTube();
            return;
        }

        // The stream key is trimmed; a missing or empty key stops here with the button unchecked.
        var key = CredentialStore.Read("Fenneza 유튜브 스트림 키")?.Trim();
        if (string.IsNullOrEmpty(key))
        {
            YouTubeButton.IsChecked = false;
            YouTubeNote.Text = KoreanText.KeepAll("스트림 키가 없습니다 — 설정 → 유튜브 라이브");
            return;
        }
        // "hd720" gives 1280×720 at 4500 kbps; any other value gives 1920×1080 at 6000 kbps.
        var (width, height, kbps) = settings.StreamQuality == "hd720" ? (1280, 720, 4500) : (1920, 1080, 6000);

        YouTubeNote.Text = "연결 중…";
        streamStarting = true;
        MusicPlayer? music;
        try
        {
            music = await Music.ForStream();
        }
        finally
        {
            streamStarting = false;
        }
        // The engine may have gone away during the await.
        if (engine == null) return;

        string? inputProblem = null;
        // "none" skips the sound input; "default" passes a null device. An input failure does not
        // stop the stream: it is logged and shown after start.
        if (music != null && settings.StreamInput != "none")
        {
            try
            {
                music.UseInput(settings.StreamInput == "default" ? null : settings.StreamInput, null, 0);
                music.SetInputLevel(settings.StreamInputLevel);
            }
            catch (EngineException error)
            {
                inputProblem = error.Message;
                AppLog.Note("youtube", "입력 못 엶 · " + error.Message);
            }
        }
        streamMusic = music;
        // -1 makes the first InputNote see a changed block count, and both timestamps start the
        // 3-second and 15-second grace periods from now.
        inputBlocks = -1;
        inputSending = DateTime.UtcNow;
        inputHeard = DateTime.UtcNow;
        try
        {
            engine.StartStream(music, "rtmps://a.rtmps.youtube.com:443/live2/" + key, width, height, kbps, true);
            AppLog.Note("youtube", $"시작 · {width}×{height} · {kbps}kbps · 입력 {settings.StreamInput}");
        }
        catch (EngineException error)
        {
            // On failure the input is stopped and the player dropped, so a later click starts
            // cleanly.
            music?.StopInput();
            streamMusic = null;
            YouTubeButton.IsChecked = false;
            YouTubeNote.Text = KoreanText.KeepAll(error.Message);
            AppLog.Note("youtube", "못 켬 · " + error.Message);
            return;
        }
        ShowYouTube();
        // Appended after ShowYouTube because ShowYouTube rewrites the note.
        if (inputProblem != null) YouTubeNote.Text = KoreanText.KeepAll(YouTubeNote.Text + " · 소리 입력: " + inputProblem);
    }

    private void OnMusicReplaced(MusicPlayer old, MusicPlayer now)
    {
        // Acts only when the replaced player is the one feeding the stream; the new player's input
        // is set up the same way as in OnYouTube.
        if (streamMusic != old || engine == null) return;
        streamMusic = now;
        inputBlocks = -1;
        inputSending = DateTime.UtcNow;
        inputHeard = DateTime.UtcNow;
        try
        {
            engine.StreamSound(now);
            if (settings.StreamInput != "none")
            {
                now.UseInput(settings.StreamInput == "default" ? null : settings.StreamInput, null, 0);
                now.SetInputLevel(settings.StreamInputLevel);
            }
            AppLog.Note("youtube", "음악 출력이 바뀌어 송출 소리도 새 장치로");
        }
        catch (EngineException error)
        {
            YouTubeNote.Text = KoreanText.KeepAll("소리 입력: " + error.Message);
            AppLog.Note("youtube", "입력 못 옮김 · " + error.Message);
        }
    }

    private void ShowYouTube()
    {
        var state = engine?.Stream();
        var input = state == null ? null : InputNote();
        // A failed state tears the stream down here, so the button and note never show a failed
        // stream as running.
        if (state is { State: "failed" })
        {
            engine!.StopStream();
            streamMusic?.StopInput();
            streamMusic = null;
            YouTubeButton.IsChecked = false;
            YouTubeNote.Text = KoreanText.KeepAll(state.Reason ?? "송출을 시작하지 못했습니다");
            AppLog.Note("youtube", "못 켬 · " + state.Reason);
            return;
        }
        YouTubeButton.IsChecked = state != null;

        var said = state == null ? null : state.State + " · " + state.Reason;
        // The log gets a line only when state and reason change, so repeated refreshes do not
        // repeat it.
        if (said != streamSaid)
        {
            streamSaid = said;
            if (state != null)
                AppLog.Note("youtube", state.State == "live" ? $"라이브 · {state.Encoder} · {state.Megabits:0.0}Mbps" : state.State + " · " + state.Reason);
        }

        // Pace samples build up only while live; any other state clears them, which also resets
        // the slow flag.
        if (state is { State: "live" }) streamPace.Add(DateTimeOffset.UtcNow, state.Sent, state.Late);
        else streamPace.Clear();
        var slow = streamPace.IsSlow;
        if (slow != streamSlow)
        {
            streamSlow = slow;
            AppLog.Note("youtube", slow ? $"인터넷 느림 · 최근 10초 프레임 {Math.Round(streamPace.LateShare * 100)}% 건너뜀" : "인터넷 회복");
        }

        // Unlisted states, such as starting, read as connecting.
        var text = state == null ? "" : state.State switch
        {
            "live" => slow ? $"라이브 · {state.Megabits:0.0}Mbps · 인터넷 느림" : $"라이브 · {state.Megabits:0.0}Mbps",
            "reconnecting" => "다시 연결 중 — " + state.Reason,
            "stopped" => "멈춤",
            _ => "연결 중…",
        };
        YouTubeNote.Text = KoreanText.KeepAll(input == null ? text : text + " · " + input);
    }

    private string? InputNote()
    {
        if (streamMusic == null || settings.StreamInput == "none") return null;
        var state = streamMusic.State();
        var problem = state.InputProblem;
        if (problem != null) return "소리 입력: " + problem;
        if (!state.InputOn) return null;

        var now = DateTime.UtcNow;
        // A changing block count means audio is arriving. If it stays the same for over 3 seconds,
        // or InputFailed is set, the input is reported cut; a count stuck since t=0 shows the
        // message at t=3.1s.
        if (state.InputBlocks != inputBlocks)
        {
            inputBlocks = state.InputBlocks;
            inputSending = now;
        }
        if (state.InputFailed || now - inputSending > TimeSpan.FromSeconds(3))
            return "소리 입력 끊김 — 장치 연결 확인";
        // A peak above 0.0005 counts as sound heard; 15 seconds without one gives the quiet
        // warning.
        if (state.InputPeak > 0.0005) inputHeard = now;
        if (!(now - inputHeard > TimeSpan.FromSeconds(15))) return null;
        return "소리 입력이 조용함 — 윈도우 마이크 접근 허용 확인";
    }

    private void ShowNdi()
    {
        var state = engine?.Ndi();
        if (state is { State: "failed" })
        {
            engine!.StopNdi();
            NdiButton.IsChecked = false;
            var reason = state.Reason ?? "NDI를 시작하지 못했습니다";
            ShowBroadcastNote(reason.Contains("NDI Tools") ? reason + " — ndi.video/tools" : reason);
            AppLog.Note("output", "NDI 못 켬 · " + reason);
            return;
        }
        NdiButton.IsChecked = state != null;
        // A negative connection count is shown as 0.
        ShowBroadcastNote(state == null ? null
            : state.State == "starting" ? "NDI 켜는 중…"
            : $"NDI '{state.Source}' · 받는 곳 {Math.Max(state.Connections, 0)}");
    }

    private void ShowBroadcastNote(string? note)
    {
        BroadcastNote.Text = KoreanText.KeepAll(note);
        // A null note collapses the text block, so it takes no space.
        BroadcastNote.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Fits the preview within 1280×720, never scaling up, and rounds each side to an even number,
    /// at least 2. 1920×1080 gives 1280×720, and 3840×1600 uses scale 1/3, giving 1280×534.
    /// </summary>
    private static (int Width, int Height) PaneSize(int width, int height)
    {
        if (width <= 0 || height <= 0) return (1280, 720);
        var scale = Math.Min(1.0, Math.Min(1280.0 / width, 720.0 / height));
        return (Math.Max(2, (int)Math.Round(width * scale / 2) * 2), Math.Max(2, (int)Math.Round(height * scale / 2) * 2));
    }

    /// <summary>
    /// Shrinks a display size by the smallest whole divisor that brings its pixel count to
    /// 2,304,000 or fewer. Non-positive sizes are returned unchanged.
    /// </summary>
    private static (int Width, int Height) Budget(int width, int height)
    {
        if (width <= 0 || height <= 0) return (width, height);
        // 3840×2160 is 8,294,400 pixels; a divisor of 2 gives 1920×1080 (2,073,600). 2560×1440
        // also needs 2 and gives 1280×720, while 1920×1200 is exactly 2,304,000 and stays whole.
        var divisor = 1;
        while ((double)(width / divisor) * (height / divisor) > 2_304_000) divisor++;
        return (width / divisor, height / divisor);
    }
}

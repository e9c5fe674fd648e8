/*
 * Two smoke-test routines for the window that drive the live output and then check the on-screen
 * video card after each step. The first makes a short test clip with an ffmpeg process, plays it
 * and checks the time labels, pause and resume, mute, the change of end action, refusal of pause
 * while the output is locked, and that the card hides when the media is cleared. The second opens
 * the share shelf, shares a screen and then this window, pauses and lowers each share, and checks
 * that a window that cannot be found is reported and dropped. Both rely on the shared `engine` and
 * `live` state, call `Send` and `ShowVideo` before reading the card, and clear the media at the
 * end.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Media;
using Fenneza.Remote;
using Clipboard = System.Windows.Clipboard;
using Fenneza.Captions;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Path = System.IO.Path;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Window = System.Windows.Window;

namespace Fenneza;

public partial class MainWindow
{
        async Task<string> PrepareVideoCard()
        {
                if (engine == null) throw new InvalidOperationException("엔진 없음");
                // The process id in the temp file name keeps separate running copies from writing
                // to the same clip.
                var video = Path.Combine(Path.GetTempPath(), $"fenneza-smoke-video-{Environment.ProcessId}.mp4");
                try
                {
                        // This asks for a 20-second 320x180 test pattern at 30 fps with a 440 Hz
                        // tone at 48 kHz, encoded as AAC; `-shortest` ends the file with the
                        // shorter of the two inputs.
                        using var made = Process.Start(new ProcessStartInfo("ffmpeg",
                                $"-y -loglevel error -f lavfi -i testsrc=size=320x180:rate=30:duration=20 "
                                + $"-f lavfi -i sine=frequency=440:sample_rate=48000:duration=20 "
                                + $"-pix_fmt yuv420p -c:a aac -shortest \"{video}\"")
                                { RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true });
                        // `Process.Start` can return null, so the wait is null-guarded; if the
                        // process has not exited within 30 s, or exits with an error, the test is
                        // skipped rather than failed.
                        made?.WaitForExit(30000);
                        if (made == null || !made.HasExited || made.ExitCode != 0) return "ffmpeg 없음: 건너뜀";
                }
                catch (System.ComponentModel.Win32Exception)
                {
                        // `Process.Start` throws `Win32Exception` when the executable cannot be
                        // started, for example when ffmpeg is not on PATH.
                        return "ffmpeg 없음: 건너뜀";
                }
                // Any failure is held here so the `finally` cleanup runs before it is raised again
                // further down.
                Exception? trouble = null;
                string? note = null;
                try
                {
                live.PlayMedia(new MediaCue(video, true, "video", false, 0, "holdLastFrame", "fit"));
                Send();
                // A wait of 1.5 s lets playback move past the 0.2 s position that the next check
                // requires.
                await Task.Delay(TimeSpan.FromSeconds(1.5));
                ShowVideo();
                var playing = engine!.Clip();
                var cardOnScreen = Card_video.Visibility == Visibility.Visible && playing is
                        { Paused: false, Position: > 0.2 };
                Check(cardOnScreen, $"영상을 띄우면 카드가 나타남: {Card_video.Visibility} {playing?.Position:0.00}");
                // At about 1.5 s into a 20 s clip, the remaining text is expected to begin with
                // `-0:1` and the elapsed text with `0:0`, and the seek maximum above 15 shows the
                // clip length is known.
                Check(VideoRemaining.Text.StartsWith("-0:1") && VideoElapsed.Text.StartsWith("0:0")
                        && VideoSeek.Maximum > 15,
                        $"남은 시간·지난 시간·길이: {VideoRemaining.Text} {VideoElapsed.Text} {VideoSeek.Maximum:0.0}");
                SmokeWindows.Save(this, Path.Combine(AppPaths.Support, "smoke-영상-재생.png"));
                // 멈추면 그 자리에서 서고, 다시 누르면 이어짐
                OnVideoPlay(this, new RoutedEventArgs());
                // The position is read right after pausing; it must be unchanged 0.6 s later,
                // which shows playback is held in place.
                var paused = engine!.Clip().Position;
                await Task.Delay(TimeSpan.FromSeconds(0.6));
                var still = engine!.Clip();
                Check(still is { Paused: true } && still!.Position == paused
                        && (VideoPlay.Content as string) == PlayGlyph,
                        $"멈춤 단추: 그 자리에 서 있고 단추는 재생 모양: {engine!.Clip()?.Position:0.00} / {paused:0.00}");
                OnVideoPlay(this, new RoutedEventArgs());
                await Task.Delay(TimeSpan.FromSeconds(0.4));
                var resumed = engine!.Clip();
                Check(resumed is { Paused: false } && resumed!.Position > paused, "다시 누르면 이어서 재생");
                // 음소거: 소리 장치가 있으면 소리 0, 단추 모양이 바뀜
                OnVideoMute(this, new RoutedEventArgs());
                // With an audio output present, mute is expected to show as a clip volume of 0;
                // without one, the clip reports no sound.
                var soundOut = EngineSession.SoundOutputs().Count > 0;
                Check(live.TransportMuted
                        && (soundOut ? engine!.Clip() is { HasSound: true, Volume: 0 } : engine!.Clip() is { HasSound: false })
                        && (VideoMute.Content as string) == MuteGlyph,
                        $"음소거: 소리 0, 단추 모양 바뀜 (소리 장치 {(soundOut ? "있음" : "없음")}, 영상 소리 {engine!.Clip()?.HasSound} · {engine!.Clip()?.Volume:0.0})");
                OnVideoMute(this, new RoutedEventArgs());
                Check(!live.TransportMuted && (VideoMute.Content as string) == VolumeGlyph, "음소거 풀기");
                // 끝나면 블랙으로 바꿔도 자리는 그대로 이어짐
                var wheel = engine!.Clip().Position;
                ChangeVideoEnd("black");
                await Task.Delay(TimeSpan.FromSeconds(0.8));
                Check(live.Foreground?.End == "black" && engine!.Clip() is { } wheeled
                        && wheeled.Position >= wheel - 0.1
                        && VideoEndText.Text == "끝나면 블랙",
                        $"끝나면 블랙으로 바꿔도 있던 자리에서: {wheel:0.00} → {engine!.Clip()?.Position:0.00}");
                // 잠금 중에는 멈춤도 거절
                live.ToggleOutputLock();
                OnVideoPlay(this, new RoutedEventArgs());
                // The lock is released before the check, so the output does not stay locked
                // whatever the result.
                var held = engine!.Clip().Paused;
                live.ToggleOutputLock();
                Check(!held, "송출 잠금 중에는 멈춤도 거절");
                // 내리면 카드도 사라짐
                live.ClearMedia();
                Send();
                ShowVideo();
                Check(Card_video.Visibility == Visibility.Collapsed, "영상을 내리면 카드도 사라짐");
                note = "영상 카드: 남은 시간·멈춤·이어서·음소거·끝나면(자리 유지)·송출 잠금 거절";
                }
                catch (Exception oops) { trouble = oops; }
                finally
                {
                        // This runs whether the steps succeed or fail, so the output is cleared
                        // before the temp clip is deleted.
                        live.ClearMedia();
                        Send();
                        // Deletion is tried up to 20 times, 100 ms apart (about 2 s), while
                        // `File.Delete` throws `IOException`; after the last failure the file is
                        // left in place.
                        for (var keep = 0; keep < 20; keep++)
                        {
                                try { File.Delete(video); break; }
                                catch (System.IO.IOException) { await Task.Delay(100); }
                        }
                }
                // `ExceptionDispatchInfo` raises the held exception again with its original stack
                // trace, not one that starts here.
                if (trouble != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(trouble).Throw();
                // `note` is set only at the end of a successful run, so it is non-null whenever
                // this line is reached.
                return note!;
        }

        async Task<string> PrepareSharedCard()
        {
                if (engine == null) throw new InvalidOperationException("엔진 없음");
                // The window's own title is read once so the window list can be checked for this
                // app's own windows and reused to share this window.
                var own = Title;
                try
                {
                        ShelfShare.IsChecked = true;
                        Expect(SharePanel.Visibility == Visibility.Visible
                                && Backgrounds.Visibility == Visibility.Collapsed
                                && ImportButton.Visibility == Visibility.Collapsed, "공유 칸이 열리고 파일 칸·가져오기는 사라짐");
                        // A title counts as this app's window when the own title contains it,
                        // ignoring case.
                        Expect(shareScreens.Count == 1 && !shareWindows.Any(r => own.Contains(r.Title, StringComparison.OrdinalIgnoreCase)),
                                $"창 목록에 이 앱의 창은 없음({shareWindows.Count}개)");
                        // Cameras are only counted for the result text; none is opened.
                        var cameras = shareCameras.Count;
                        await Task.Delay(TimeSpan.FromSeconds(0.5));
                        SmokeWindows.Save(this, Path.Combine(AppPaths.Support, "smoke-공유-목록.png"));
                        // 화면을 띄우면 엔진이 가져오고 카드가 공유 중이 됨
                        Share(shareScreens[0]);
                        await Task.Delay(TimeSpan.FromSeconds(1.5));
                        ShowVideo();
                        // `"frames:"` is 7 characters long, so the slice leaves `screen`, the key
                        // the capture status is looked up by.
                        var captured = FrameSources.CaptureStatus("frames:screen"[("frames:".Length)..]);
                        Expect(captured is { Frames: > 0, Gone: false, Failure: null }
                                && Card_video.Visibility == Visibility.Visible
                                && VideoRemaining.Text == "공유 중"
                                && VideoSeek.Visibility == Visibility.Collapsed,
                                $"화면을 띄우면 엔진이 가져오고 영상 카드가 '공유 중'으로: {captured?.Frames}장 {VideoRemaining.Text}");
                        Expect(shareScreens[0].IsOn, "띄운 줄에 표시");
                        // 멈추면 화면이 선 채로 서고 단추는 '이어서 보이기'로 바뀜
                        OnVideoPlay(this, new RoutedEventArgs());
                        // Pausing a share is read from `heldSources` by its full `frames:` path
                        // and not from the engine clip.
                        Expect(heldSources.Contains("frames:screen")
                                && VideoPlay.ToolTip as string == "이어서 보이기",
                                "멈추면 화면이 서 있고 단추는 이어서 보이기");
                        OnVideoPlay(this, new RoutedEventArgs());
                        Expect(!heldSources.Contains("frames:screen")
                                && VideoPlay.ToolTip as string == "화면 멈추기",
                                "다시 누르면 이어서");
                        // 한 번 더 누르면 내림
                        Share(shareScreens[0]);
                        Expect(live.Foreground == null && !shareScreens[0].IsOn, "한 번 더 누르면 내려감");
                        // 이 창 자신의 핸들과 이름으로 창 공유를 띄움
                        var handle = new WindowInteropHelper(this).Handle.ToInt64();
                        var windowPath = CaptureSources.WindowPath(handle, own);
                        Share(new ShareRow("window", own, "", windowPath));
                        await Task.Delay(TimeSpan.FromSeconds(2));
                        ShowVideo();
                        SmokeWindows.Save(this, Path.Combine(AppPaths.Support, "smoke-공유-창.png"));
                        // The window path is expected to begin with `frames:`, and the same
                        // 7-character slice gives the capture key.
                        var crossing = FrameSources.CaptureStatus(windowPath[("frames:".Length)..]);
                        Expect(crossing is { Frames: > 0, Gone: false, Failure: null },
                                $"창을 가져옴: {crossing?.Frames}장");
                        Expect(layerRows.First(r => r.Key == "media").Summary.StartsWith("창 · "),
                                "송출 레이어 이름: " + layerRows.First(r => r.Key == "media").Summary);
                        // 없는 창은 말하고 내림
                        var ghost = CaptureSources.WindowPath(0x7FFFFFF0L, "이런 창은 없습니다 7f3a9c");
                        Share(new ShareRow("window", "이런 창은 없습니다 7f3a9c", "", ghost));
                        // The status is polled up to 60 times, 100 ms apart (about 6 s), with
                        // `SyncCapture` called each round so the failure can reach the status
                        // text.
                        for (var r = 0; r < 60 && !Status.Text.Contains("가져오지 못했습니다"); r++)
                        {
                                await Task.Delay(100);
                                this.SyncCapture();
                        }
                        Expect(Status.Text.Contains("가져오지 못했습니다") && live.SharedUp == null,
                                "없는 창은 말하고 내림: " + Status.Text);
                        live.ClearMedia();
                        this.Send();
                        return $"공유 칸: 화면·창 띄움(카드는 '공유 중', 멈춤·내림), 없는 창은 말함, 카메라 {cameras}대 찾음(열지 않음)";
                }
                finally
                {
                        // 남은 것을 내리고 칸도 파일 쪽으로 되돌림
                        live.ClearMedia();
                        // Selecting the background shelf button returns the shelf to the file
                        // side, even when a check above has thrown.
                        ShelfBackground.IsChecked = true;
                        Send();
                }
        }

}

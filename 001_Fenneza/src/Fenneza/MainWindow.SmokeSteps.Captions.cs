/*
 * Two smoke steps for live captions, each skipped with a message unless FENNEZA_CAPTION_REPLAY
 * names an existing file and the chosen speech model is present. The first step turns captions on
 * with audience output forced on. It polls until eight lines arrive or 110 seconds pass, then
 * checks the transcript and where the captions were shown, and returns a summary. The second step
 * renders a looping test video with ffmpeg and compares frame-time stats without and with
 * captions, which needs the app to be on air. Both steps stop captions and restore the state they
 * changed in finally, then resend.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Fenneza.Captions;
using Fenneza.Diagnostics;
using Fenneza.Library;
using Fenneza.Remote;

namespace Fenneza;

public partial class MainWindow : IRemoteHost
{
    sealed partial class SmokeSteps
    {
        internal async Task<string> CaptionReplaySmoke()
        {
            string replay = Environment.GetEnvironmentVariable("FENNEZA_CAPTION_REPLAY");
            // The conditions short-circuit, so speechModels is checked for null before Has is
            // called on it.
            if (replay == null || replay.Length <= 0 || !File.Exists(replay) || main.speechModels == null || !main.speechModels.Has(main.ChosenModel))
                return "녹음이나 받은 모델이 없어 건너뜀 (FENNEZA_CAPTION_REPLAY, 음성인식 폴더)";

            // Saved so the finally block can put back the operator's setting.
            bool captionsWereOnAudience = main.live.CaptionsOnAudience;
            try
            {
                // Clearing leaves a blank screen with no slide, which the audience check below
                // depends on. Send pushes this state out before captions start.
                main.live.ClearAll();
                main.live.CaptionsOnAudience = true;
                main.Send();
                DateTime started = DateTime.UtcNow;
                // The toggle handler is called directly, as if clicked. The loop waits while the
                // phase is Starting, up to 100 × 100 ms = 10 seconds, and the opening time
                // includes that wait.
                main.OnCaptionToggle(main, new RoutedEventArgs());
                for (int i = 0; i < 100 && main.captions.Phase == CaptionPhase.Starting; i++)
                    await Task.Delay(100);
                TimeSpan opening = DateTime.UtcNow - started;
                Expect(main.captions.Phase == CaptionPhase.Listening, $"켜짐: {main.captions.Phase} {main.captions.Problem}");

                string broadcast = "";
                string audience = "";
                int guesses = 0;
                string lastPending = "";
                // The 110-second limit counts from before the toggle, so opening time is part of
                // it.
                while (DateTime.UtcNow - started < TimeSpan.FromSeconds(110) && main.captions.Lines.Count < 8)
                {
                    await Task.Delay(200);
                    // Counts distinct non-empty pending texts seen at 200 ms polls. A sequence A,
                    // A, B counts 2, and changes between polls are missed.
                    if (main.captions.Pending.Length > 0 && main.captions.Pending != lastPending)
                    {
                        guesses++;
                        lastPending = main.captions.Pending;
                    }
                    // Only non-empty broadcast text is captured, so the last non-empty value and
                    // its matching audience caption are kept.
                    if (main.live.BroadcastText().Length > 0)
                    {
                        broadcast = main.live.BroadcastText();
                        audience = main.live.Scene()["caption"]?.GetValue<string>() ?? "";
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(4));
                SmokeWindows.Save(main, Path.Combine(AppPaths.Support, "smoke-설교자막.png"));
                string heard = string.Join(" ", main.captions.Lines.Select(l => l.Text));
                // Each line's duration is its End minus its Start, and Min and Max of these go
                // into the summary.
                List<double> lineSeconds = main.captions.Lines.Select(l => (l.End - l.Start).TotalSeconds).ToList();
                AppLog.Note("captions", $"스모크 · {main.captions.Lines.Count}문장 · {heard}");
                AppLog.Note("captions", $"스모크 늦음 안내 · {main.CaptionSlowRow.Visibility} · {main.CaptionSlowText.Text} · {main.CaptionSlowButton.Content}");
                Expect(main.captions.Lines.Count >= 4 && heard.Contains("요한복음") && heard.Contains("하나님"), $"받아씀: {main.captions.Lines.Count}문장 · {heard}");
                Expect(broadcast.Length > 0 && audience.Length > 0, "방송 자막과 회중 화면에 자막이 나감(지운 화면이라 슬라이드가 없음)");

                await main.captions.Stop();
                // After stopping, the phase is Off, the live caption is empty and the toggle is
                // unchecked.
                Expect(main.captions.Phase == CaptionPhase.Off && main.live.LiveCaption == "" && main.CaptionToggle.IsChecked == false, "");

                return $"{main.ChosenModel.Id} · {WhisperListener.Runtime} · 여는 데 {opening.TotalSeconds:0.0}초 · {main.captions.Lines.Count}문장 · 추측 {guesses}번 · 문장 끝까지 걸린 시간 {lineSeconds.Min():0.0}~{lineSeconds.Max():0.0}초 · \"{heard.Substring(0, Math.Min(80, heard.Length))}…\"";
            }
            finally
            {
                // Runs on every exit path, including after the Stop above when the step succeeds.
                await main.captions.Stop();
                main.live.CaptionsOnAudience = captionsWereOnAudience;
                main.Send();
            }
        }

        internal async Task<string> CaptionFrameLoadSmoke()
        {
            string replay = Environment.GetEnvironmentVariable("FENNEZA_CAPTION_REPLAY");
            if (replay == null || replay.Length <= 0 || !File.Exists(replay) || main.speechModels == null || !main.speechModels.Has(main.ChosenModel) || !main.OnAir)
                return "녹음·모델·송출 중 하나가 없어 건너뜀";

            // The process id in the name keeps separate runs from sharing one file.
            string loopVideo = Path.Combine(Path.GetTempPath(), $"fenneza-smoke-loop-{Environment.ProcessId}.mp4");
            var ffmpegStart = new ProcessStartInfo("ffmpeg") { CreateNoWindow = true };
            // A 640x360, 30 fps test pattern lasting 10 seconds. -y overwrites any existing file.
            foreach (string argument in new[] { "-y", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=640x360:rate=30:duration=10", "-pix_fmt", "yuv420p", loopVideo })
                ffmpegStart.ArgumentList.Add(argument);
            using (Process ffmpeg = Process.Start(ffmpegStart))
            {
                // Process.Start can return null, hence the null-conditional. The wait is capped at
                // 60 seconds.
                ffmpeg?.WaitForExit(60000);
            }

            MediaCue previousBackground = main.live.Background;
            try
            {
                main.live.ClearAll();
                main.live.SetBackground(new MediaCue(loopVideo, true, "video", true, 1d, "loop", "fill"));
                main.Send();
                // The first Take discards timings from the 10-second warm-up, so the next Take
                // covers only the 20 seconds without captions. A null result is reported as no
                // record.
                await Task.Delay(TimeSpan.FromSeconds(10));
                main.frameTimes.Take();
                await Task.Delay(TimeSpan.FromSeconds(20));
                string withoutCaptions = main.frameTimes.Take() ?? "기록 없음";

                main.OnCaptionToggle(main, new RoutedEventArgs());
                for (int i = 0; i < 100 && main.captions.Phase == CaptionPhase.Starting; i++)
                    await Task.Delay(100);
                // This Take clears timings gathered during caption start-up, so the measured
                // window is 25 seconds with captions running.
                main.frameTimes.Take();
                await Task.Delay(TimeSpan.FromSeconds(25));
                string withCaptions = main.frameTimes.Take() ?? "기록 없음";
                int lineCount = main.captions.Lines.Count;
                await main.captions.Stop();

                AppLog.Note("captions", $"화면 부담 · {main.ChosenModel.Id} · 자막 없이 {withoutCaptions} · 자막 중({WhisperListener.Runtime}) {withCaptions}");
                return $"자막 없이(20초): {withoutCaptions} ‖ 자막 중({main.ChosenModel.Id}, {WhisperListener.Runtime}, 25초, {lineCount}문장): {withCaptions}";
            }
            finally
            {
                await main.captions.Stop();
                // Puts back the background that was live before the step.
                main.live.SetBackground(previousBackground);
                main.Send();
            }
        }
    }
}

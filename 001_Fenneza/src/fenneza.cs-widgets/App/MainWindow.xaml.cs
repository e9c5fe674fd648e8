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
            if (replay == null || replay.Length <= 0 || !File.Exists(replay) || bye.speechModels == null || !bye.speechModels.Has(bye.ChosenModel))
                return "녹음이나 받은 모델이 없어 건너뜀 (FENNEZA_CAPTION_REPLAY, 음성인식 폴더)";

            bool captionsWereOnAudience = bye.live.CaptionsOnAudience;
            try
            {
                bye.live.ClearAll();
                bye.live.CaptionsOnAudience = true;
                bye.Send();
                DateTime started = DateTime.UtcNow;
                bye.OnCaptionToggle(bye, new RoutedEventArgs());
                for (int i = 0; i < 100 && bye.captions.Phase == CaptionPhase.Starting; i++)
                    await Task.Delay(100);
                TimeSpan opening = DateTime.UtcNow - started;
                Expect(bye.captions.Phase == CaptionPhase.Listening, $"켜짐: {bye.captions.Phase} {bye.captions.Problem}");

                string broadcast = "";
                string audience = "";
                int guesses = 0;
                string lastPending = "";
                while (DateTime.UtcNow - started < TimeSpan.FromSeconds(110) && bye.captions.Lines.Count < 8)
                {
                    await Task.Delay(200);
                    if (bye.captions.Pending.Length > 0 && bye.captions.Pending != lastPending)
                    {
                        guesses++;
                        lastPending = bye.captions.Pending;
                    }
                    if (bye.live.BroadcastText().Length > 0)
                    {
                        broadcast = bye.live.BroadcastText();
                        audience = bye.live.Scene()["caption"]?.GetValue<string>() ?? "";
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(4));
                SmokeWindows.Save(bye, Path.Combine(AppPaths.Support, "smoke-설교자막.png"));
                string heard = string.Join(" ", bye.captions.Lines.Select(l => l.Text));
                List<double> lineSeconds = bye.captions.Lines.Select(l => (l.End - l.Start).TotalSeconds).ToList();
                AppLog.Note("captions", $"스모크 · {bye.captions.Lines.Count}문장 · {heard}");
                AppLog.Note("captions", $"스모크 늦음 안내 · {bye.CaptionSlowRow.Visibility} · {bye.CaptionSlowText.Text} · {bye.CaptionSlowButton.Content}");
                Expect(bye.captions.Lines.Count >= 4 && heard.Contains("요한복음") && heard.Contains("하나님"), $"받아씀: {bye.captions.Lines.Count}문장 · {heard}");
                Expect(broadcast.Length > 0 && audience.Length > 0, "방송 자막과 회중 화면에 자막이 나감(지운 화면이라 슬라이드가 없음)");

                await bye.captions.Stop();
                Expect(bye.captions.Phase == CaptionPhase.Off && bye.live.LiveCaption == "" && bye.CaptionToggle.IsChecked == false, "");

                return $"{bye.ChosenModel.Id} · {WhisperListener.Runtime} · 여는 데 {opening.TotalSeconds:0.0}초 · {bye.captions.Lines.Count}문장 · 추측 {guesses}번 · 문장 끝까지 걸린 시간 {lineSeconds.Min():0.0}~{lineSeconds.Max():0.0}초 · \"{heard.Substring(0, Math.Min(80, heard.Length))}…\"";
            }
            finally
            {
                await bye.captions.Stop();
                bye.live.CaptionsOnAudience = captionsWereOnAudience;
                bye.Send();
            }
        }

        internal async Task<string> CaptionFrameLoadSmoke()
        {
            string replay = Environment.GetEnvironmentVariable("FENNEZA_CAPTION_REPLAY");
            if (replay == null || replay.Length <= 0 || !File.Exists(replay) || bye.speechModels == null || !bye.speechModels.Has(bye.ChosenModel) || !bye.OnAir)
                return "녹음·모델·송출 중 하나가 없어 건너뜀";

            string loopVideo = Path.Combine(Path.GetTempPath(), $"fenneza-smoke-loop-{Environment.ProcessId}.mp4");
            var ffmpegStart = new ProcessStartInfo("ffmpeg") { CreateNoWindow = true };
            foreach (string argument in new[] { "-y", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=640x360:rate=30:duration=10", "-pix_fmt", "yuv420p", loopVideo })
                ffmpegStart.ArgumentList.Add(argument);
            using (Process ffmpeg = Process.Start(ffmpegStart))
            {
                ffmpeg?.WaitForExit(60000);
            }

            MediaCue previousBackground = bye.live.Background;
            try
            {
                bye.live.ClearAll();
                bye.live.SetBackground(new MediaCue(loopVideo, true, "video", true, 1d, "loop", "fill"));
                bye.Send();
                await Task.Delay(TimeSpan.FromSeconds(10));
                bye.frameTimes.Take();
                await Task.Delay(TimeSpan.FromSeconds(20));
                string withoutCaptions = bye.frameTimes.Take() ?? "기록 없음";

                bye.OnCaptionToggle(bye, new RoutedEventArgs());
                for (int i = 0; i < 100 && bye.captions.Phase == CaptionPhase.Starting; i++)
                    await Task.Delay(100);
                bye.frameTimes.Take();
                await Task.Delay(TimeSpan.FromSeconds(25));
                string withCaptions = bye.frameTimes.Take() ?? "기록 없음";
                int lineCount = bye.captions.Lines.Count;
                await bye.captions.Stop();

                AppLog.Note("captions", $"화면 부담 · {bye.ChosenModel.Id} · 자막 없이 {withoutCaptions} · 자막 중({WhisperListener.Runtime}) {withCaptions}");
                return $"자막 없이(20초): {withoutCaptions} ‖ 자막 중({bye.ChosenModel.Id}, {WhisperListener.Runtime}, 25초, {lineCount}문장): {withCaptions}";
            }
            finally
            {
                await bye.captions.Stop();
                bye.live.SetBackground(previousBackground);
                bye.Send();
            }
        }
    }
}

/*
 * Smoke-test steps for a running MainWindow, each an async method that drives the window's own
 * controls and fields, waits fixed delays for drawing or UI updates, then checks counters or
 * visible results. Each step either returns a one-line Korean report or throws
 * InvalidOperationException carrying the observed values. Most steps undo what they changed
 * (transition time, messages, media order, links, settings, temp files), several through finally
 * blocks, so later steps start from the prior state.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Fenneza;

public partial class MainWindow
{
    private sealed partial class SmokeSteps
    {
        /// <summary>
        /// Passes only if the share window's picture uses the very same Source object as
        /// main.program, opening it left OnAir unchanged, and a second toggle both cleared
        /// main.shareScreen and hid the window.
        /// </summary>
        public static async Task<string> ShareScreen(MainWindow main)
        {
            var air = main.OnAir;
            var screen = main.ToggleShareScreen();
            // The delay gives the window time to appear and bind its picture before the reference
            // check.
            await Task.Delay(800);
            var shown = ReferenceEquals(screen.Picture.Source, main.program);
            var title = screen.Title;
            // The window is closed before judging, so it is closed even when the step then throws.
            main.ToggleShareScreen();
            await Task.Delay(200);
            if (!shown || main.OnAir != air || main.shareScreen is not null || screen.IsVisible)
                throw new InvalidOperationException($"같은 그림 {shown}, 송출 상태 {air}→{main.OnAir}, 닫힘 {main.shareScreen is null && !screen.IsVisible}");
            return $"{title}: 회중 화면과 같은 그림, 송출로 치지 않음, 다시 누르면 닫힘";
        }

        /// <summary>
        /// Checks that a draw which fails is retried on a later frame; this is only observable on a
        /// still screen, because a moving one produces new frames anyway.
        /// </summary>
        public static async Task<string> RedrawAfterFailedDraw(MainWindow main)
        {
            var output = main.output;
            if (output is null || main.live.Song is null) throw new InvalidOperationException("시험용 출력 창·곡이 없음");
            var saved = main.live.TransitionSeconds;
            // With zero transition time the advance is drawn as a single change rather than a fade
            // spread over many frames.
            main.live.TransitionSeconds = 0;
            var held = false;
            // Polls up to ten 500 ms windows (about 5 s) until the frame count stays the same
            // across one window, which marks the screen as still.
            for (var wait = 0; wait < 10 && !held; wait++)
            {
                var before = output.Frames;
                await Task.Delay(500);
                held = output.Frames == before;
            }
            if (!held)
            {
                // This early return is not covered by a finally block, so the transition time is
                // restored by hand.
                main.live.TransitionSeconds = saved;
                return "못 해 봄 — 시험 화면이 계속 움직여(정지 화면이 아님) 구별할 수 없음";
            }
            var failed = output.Failed;
            var frames = output.Frames;
            // Arms one failing draw; it is reset to 0 after the wait so later drawing is
            // unaffected.
            ThreadedOutput.FailNextDraws(1);
            main.live.Advance();
            main.Send();
            await Task.Delay(1500);
            ThreadedOutput.FailNextDraws(0);
            main.live.TransitionSeconds = saved;
            // Both counters must rise, e.g. Failed 3→4 and Frames 120→121; a failure with no later
            // frame means the slide was never redrawn.
            var missed = output.Failed - failed;
            var later = output.Frames - frames;
            if (missed < 1 || later < 1) throw new InvalidOperationException($"정지 화면에서 실패 {missed}번, 그 뒤 그린 장 {later} — 다시 그리지 않음");
            return $"정지 화면에서 다음 슬라이드의 그리기가 {missed}번 실패해도 다음 프레임에 다시 그림({later}장)";
        }

        public static async Task<string> OutputThread(MainWindow main)
        {
            var output = main.output;
            if (output is null) throw new InvalidOperationException("시험용 출력 창이 없음");
            // A ticker message keeps the output animating, so frames are produced continuously and
            // can be counted.
            main.live.ShowMessage("출력 스레드 시험 — 흐르는 자막", "ticker");
            main.Send();
            // The first 2 s lets the ticker start; the next 2 s gives the baseline count, normal.
            await Task.Delay(TimeSpan.FromSeconds(2));
            var before = output.Frames;
            await Task.Delay(TimeSpan.FromSeconds(2));
            var normal = output.Frames - before;
            var waited = output.Frames;
            var measured = System.Diagnostics.Stopwatch.StartNew();
            // Thread.Sleep, not Task.Delay, blocks the calling UI thread itself for 10 s, so any
            // frames counted meanwhile were drawn on another thread.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
            var drawn = output.Frames - waited;
            var seconds = measured.Elapsed.TotalSeconds;
            main.live.HideMessage();
            main.Send();
            string stage = "스테이지 창 없음";
            // Selecting the last stage entry opens a stage window; it is set back to index 0 only
            // when that window exists.
            main.StageOutputs.SelectedIndex = main.StageOutputs.Items.Count - 1;
            await Task.Delay(TimeSpan.FromSeconds(1.5));
            var stageWindow = main.stageOutput;
            if (stageWindow is not null)
            {
                var before2 = stageWindow.Frames;
                await Task.Delay(TimeSpan.FromSeconds(3));
                var rate = stageWindow.Frames - before2;
                var waited2 = stageWindow.Frames;
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                var drawn2 = stageWindow.Frames - waited2;
                main.StageOutputs.SelectedIndex = 0;
                // The stage window needs at least 2 frames in 3 s normally and 3 frames during the
                // 5 s block, and this check runs before the main one.
                if (rate < 2 || drawn2 < 3) throw new InvalidOperationException($"스테이지 모니터: 평소 3초에 {rate}장, 메인 5초 정지 동안 {drawn2}장");
                stage = $"스테이지 모니터도 5초 정지 동안 {drawn2}장(평소 3초에 {rate}장)";
            }
            // Requires a measured block of at least 9.5 s, a baseline of at least 4 frames, and
            // blocked frames of at least 60% of five baselines, e.g. normal 60 needs 60 × 5 × 0.6
            // = 180 frames.
            if (seconds < 9.5 || normal < 4 || drawn < normal * 5 * 0.6) throw new InvalidOperationException($"정지 {seconds:0.0}초, 평소 2초에 {normal}장, 정지 동안 {drawn}장 (WPF 호출 {output.Calls}번, 한 장에 평균 {output.MeanDrawMilliseconds:0.0}ms, 크기 {main.outputSize.Width}×{main.outputSize.Height})");
            // The high word of RenderCapability.Tier holds the WPF rendering tier, hence the shift
            // by 16.
            return $"메인 스레드를 {seconds:0.0}초 세웠는데 출력 창은 {drawn}장을 그렸다(평소 2초에 {normal}장; {stage}; WPF 호출 {output.Calls}번, 한 장에 평균 {output.MeanDrawMilliseconds:0.0}ms, 크기 {main.outputSize.Width}×{main.outputSize.Height}, WPF 그리기 등급 {RenderCapability.Tier >> 16})";
        }

        public static async Task<string> PreServiceCheck(MainWindow main)
        {
            var window = main.OpenServiceCheck();
            try
            {
                // Waits up to 100 × 100 ms (about 10 s) while the summary still shows the
                // in-progress text or the Again button is disabled.
                for (var wait = 0; wait < 100 && (window.Summary.Text == "점검하는 중…" || !window.Again.IsEnabled); wait++)
                    await Task.Delay(100);
                // A missing ItemsSource, or one that is not CheckRow rows, becomes an empty list,
                // which the check below treats as unfinished.
                var rows = (window.Rows.ItemsSource as IEnumerable<CheckRow>)?.ToList() ?? [];
                // The screenshot is saved before judging, so it exists for failed runs too.
                SmokeWindows.Save(window, Path.Combine(AppPaths.Support, "smoke-예배전점검.png"));
                if (!window.Again.IsEnabled || rows.Count == 0 || rows.Any(r => r.Title == "점검을 끝내지 못했습니다"))
                    throw new InvalidOperationException($"점검이 끝나지 않음: {window.Summary.Text}");
                return $"{window.Summary.Text} — {string.Join(" | ", rows.Select(r => r.Title))}";
            }
            finally { window.Close(); }
        }

        public static async Task<string> CustomMediaOrder(MainWindow main)
        {
            main.ShelfBackground.IsChecked = true;
            main.ShowBackgrounds();
            await Task.Delay(300);
            var files = main.backgrounds.Select(b => b.Path).ToList();
            // With fewer than two backgrounds there is nothing to reorder, so the step is skipped
            // instead of failing.
            if (files.Count < 2) return "배경이 둘보다 적어 건너뜀";
            var entry = main.settings.MediaSort;
            try
            {
                // The result of Moving is the expected order; the shelf must show exactly this
                // sequence after switching to the custom sort.
                var reordered = Fenneza.Media.MediaOrders.Moving(files, files[^1], files[0], false);
                main.MediaOrders.Set(main.OrderKey, Fenneza.Media.MediaOrders.Merge(main.shelfOrdered, reordered));
                main.settings.MediaSort = "Custom";
                main.ShowBackgrounds();
                await Task.Delay(300);
                var after = main.backgrounds.Select(b => b.Path).ToList();
                if (!after.SequenceEqual(reordered) || main.MediaSortButton.Content as string != "사용자 지정")
                    throw new InvalidOperationException($"순서 {string.Join(",", after.Select(Path.GetFileNameWithoutExtension))}, 단추 {main.MediaSortButton.Content}");
                return $"마지막 배경이 맨 앞으로({Path.GetFileNameWithoutExtension(after[0])}), 정렬 단추 '사용자 지정'";
            }
            finally
            {
                // Stores the list captured before the change and the previous sort setting, so
                // even a failed run leaves the shelf as it was.
                main.MediaOrders.Set(main.OrderKey, files);
                main.settings.MediaSort = entry;
                main.ShowBackgrounds();
            }
        }

        public static async Task<string> LinkedMediaFile(MainWindow main)
        {
            var picture = Directory.EnumerateFiles(Path.Combine(AppPaths.Root, "배경"), "*.png").FirstOrDefault();
            if (picture is null) return "배경 폴더에 그림이 없어 건너뜀";
            // The process id in the temp name keeps separate runs from sharing a file.
            var outside = Path.Combine(Path.GetTempPath(), $"fenneza-smoke-연결 파일-{Environment.ProcessId}.png");
            File.Copy(picture, outside, true);
            var inside = Path.Combine(AppPaths.Root, "배경", Path.GetFileName(outside));
            main.ShelfBackground.IsChecked = true;
            try
            {
                main.Links.Link([outside]);
                main.ShowBackgrounds();
                await Task.Delay(300);
                var linked = main.backgrounds.Any(b => b.Path == outside);
                main.Links.RemoveFromBin(outside);
                main.ShowBackgrounds();
                await Task.Delay(300);
                // Removing the link must hide the entry while leaving the outside file on disk.
                var kept = !main.backgrounds.Any(b => b.Path == outside) && File.Exists(outside);
                main.Links.Link([outside]);
                // The import runs on a thread-pool thread; when it copied something, the link is
                // removed so only the copy should be listed.
                var taken = await Task.Run(() => ImportBackground(outside));
                if (taken.Copied.Count > 0) main.Links.RemoveFromBin(outside);
                main.ShowBackgrounds();
                await Task.Delay(300);
                var copied = taken.Copied.FirstOrDefault();
                // inside follows the real copy path so the finally block deletes that file.
                inside = copied ?? inside;
                var copyShown = copied is not null && main.backgrounds.Any(b => b.Path == copied) && !main.backgrounds.Any(b => b.Path == outside);
                if (!linked || !kept || !copyShown)
                    throw new InvalidOperationException($"연결해 보임 {linked}, 빼도 원본 그대로 {kept}, 복사본만 보임 {copyShown}");
                return "연결한 파일이 보이고, 빼면 원본은 그대로, 복사하면 미디어 폴더의 복사본만";
            }
            finally
            {
                main.Links.Unlink(outside);
                main.settings.MediaSetAside.RemoveAll(p => p == outside);
                main.settings.Save();
                File.Delete(outside);
                // Deletes the copy only when it is not the source picture, compared
                // case-insensitively as Windows paths are.
                if (File.Exists(inside) && !string.Equals(inside, picture, StringComparison.OrdinalIgnoreCase)) File.Delete(inside);
                main.ShowBackgrounds();
            }
        }
    }
}

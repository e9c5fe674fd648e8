/*
 * Opens the licence window and runs the self-test's list of flow checks. The licence window's
 * Changed event brings the licence display, the live watermark and the update offer up to date.
 * The flow runner awaits each check in list order and turns each result or exception into one
 * report line, so a failing check never stops the ones after it. Small helpers count the pictures
 * or clips in a folder. The two nested helper classes keep a reference to this window, so their
 * checks drive the same live desk.
 */
using System.IO;
using System.Windows;
using Fenneza.Diagnostics;
using Fenneza.Media;

namespace Fenneza;

public partial class MainWindow
{
    /// <summary>The licence window from the top bar or the feature finder; a change redraws the licence and the watermark.</summary>
    private void OnLicense(object? sender, RoutedEventArgs e)
    {
        // Without a loaded licence there is nothing to show, so only a status message is given.
        if (license is null)
        {
            Status.Text = "라이선스를 읽지 못했습니다";
            return;
        }
        var window = new LicenseWindow(license) { Owner = this };
        // A change redraws the licence display, then sets the new watermark on the live output and
        // sends it so the screens update at once, and finally checks again for an update to offer.
        window.Changed += () =>
        {
            ShowLicense();
            if (live is not null)
            {
                live.Watermark = license.State.Watermark;
                Send();
            }
            OfferUpdate();
        };
        window.ShowDialog();
    }

    /// <summary>The self-test's flow checks, in turn; each gives one line, or the reason it failed.</summary>
    private async Task<IEnumerable<string>> SmokeFlows()
    {
        // Both helper objects are built on this window, so their checks act on the running desk
        // and its state.
        var tests = new SmokeTests(this);
        var steps = new SmokeSteps(this);
        // The order matters: flows run one after another on the same desk, and later ones can
        // depend on what earlier ones leave, such as the music edit check using the tone left by
        // the music check.
        var flows = new List<(string Name, Func<Task<string>> Run)>
        {
            ("둘러보기", SmokeTour),
            ("스테이지", tests.StageMonitor),
            ("플레이리스트에 넣기", tests.AddToPlaylist),
            ("줄 지우고 되살리기", tests.RemoveAndRestoreRows),
            ("예배 진행 타이머", tests.ServiceTimer),
            ("예배 순서 가져오기", tests.ImportServicePlan),
            ("슬라이드 편집", tests.SlideEditing),
            ("콘텐츠 칸", tests.ContentShelves),
            ("전체 모드", CheckFullModeAsync),
            ("리모컨", CheckRemoteControlAsync),
            ("번역", CheckTranslation),
            ("미디어 폴더", CheckMediaFolder),
            ("멀티뷰", CheckMultiview),
            ("미디어 옮기기", MoveMediaSmokeAsync),
            ("여러 곡", MultiSongSmokeAsync),
            ("이름 바꾸기", RenameSmokeAsync),
            ("좁은 창", NarrowWindowSmokeAsync),
            ("빠른 편집", QuickEditSmokeAsync),
            ("음악", MusicSmokeAsync),
            ("음악 편집", MusicEditSmokeAsync), // needs the tone the music check leaves
            ("미디어 슬라이드", SmokeMediaSlides),
            ("새 곡 닫기", SmokeNewSongClose),
            ("반쪽 끌어 놓기", SmokeDropHalves),
            ("곡 배경", SmokeSongBackground),
            ("화면 공유 창", () => SmokeSteps.ShareScreen(this)),
            ("출력 전환", () => SmokeSteps.RedrawAfterFailedDraw(this)),
            ("출력 스레드", () => SmokeSteps.OutputThread(this)),
            ("방송 출력", CheckBroadcastOutput),
            ("예배 전 점검", () => SmokeSteps.PreServiceCheck(this)),
            ("미디어 순서", () => SmokeSteps.CustomMediaOrder(this)),
            ("연결한 미디어", () => SmokeSteps.LinkedMediaFile(this)),
            ("영상 칸", PrepareVideoCard),
            ("공유 칸", PrepareSharedCard),
            ("자막 다시 듣기", steps.CaptionReplaySmoke),
            ("자막과 출력 부하", steps.CaptionFrameLoadSmoke),
        };
        var lines = new List<string>();
        foreach (var (name, run) in flows)
        {
            try
            {
                // Each flow is awaited before the next starts, so flows never overlap on the
                // shared window.
                lines.Add($"흐름 {name}: {await run()}");
            }
            catch (Exception error)
            {
                // Any exception becomes a failure line with its type and message and is logged,
                // and the loop moves on to the next flow.
                lines.Add($"흐름 {name}: 실패 · {error.GetType().Name}: {error.Message}");
                AppLog.Error("smoke", error);
            }
        }
        return lines;
    }

    private static int PictureCount(string folder) => MediaCount(folder, MediaStore.Kind.Picture);

    private static int ClipCount(string folder) => MediaCount(folder, MediaStore.Kind.Clip);

    /// <summary>
    /// A missing folder counts as zero. Only files directly in the folder are counted, each sorted
    /// by MediaStore.KindOf.
    /// </summary>
    private static int MediaCount(string folder, MediaStore.Kind kind) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder).Count(f => MediaStore.KindOf(f) == kind) : 0;

    private sealed partial class SmokeTests(MainWindow main)
    {
        private readonly MainWindow main = main;
    }

    private sealed partial class SmokeSteps(MainWindow main)
    {
        private readonly MainWindow main = main;
    }
}

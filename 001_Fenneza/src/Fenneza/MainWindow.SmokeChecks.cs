/*
 * Smoke checks that drive the live main window through real controls and services. Each one waits
 * briefly for asynchronous updates, then asserts with Check or by throwing, and returns a summary
 * of what it exercised. CheckTranslation swaps in an echo translator, feeds heard words through
 * the caption pipeline and reads the broadcast caption back. CheckMediaFolder links a temporary
 * folder and walks the background shelf through source, name, search and list filters, and
 * CheckMultiview counts bright pixels in the multiview stage tile. Each check undoes its changes
 * in a finally block.
 */
using Fenneza.Captions;
using Fenneza.Live;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fenneza;

public partial class MainWindow
{
    /// <summary>설교 자막 번역과 들린 구절 단추를 확인합니다(시험용).</summary>
    private async Task<string> CheckTranslation()
    {
        // The two settings are saved here because the check switches translation on and changes
        // the display mode, and finally writes them back.
        var (translate, display) = (settings.CaptionTranslate, settings.CaptionDisplay);
        // This is a separate store with its own prefix, apart from translationKeys, which is read
        // below.
        var credentials = new CredentialKeys("app.fenneza.translation-smoke/");
        try
        {
            // 자격 증명 관리자에 실제로 저장되고 읽히고 지워지는지.
            credentials.SetKey("deepl-smoke-key:fx", TranslationEngine.DeepL, CloudProvider.OpenAI);
            Check(credentials.Key(TranslationEngine.DeepL, CloudProvider.OpenAI) == "deepl-smoke-key:fx", "자격 증명 관리자에 저장·읽기");
            // Setting null removes the key, so the next read is expected to be null.
            credentials.SetKey(null, TranslationEngine.DeepL, CloudProvider.OpenAI);
            Check(credentials.Key(TranslationEngine.DeepL, CloudProvider.OpenAI) is null, "지우면 없음");

            TranslateOn.IsChecked = true;
            OnTranslateOn(this, new RoutedEventArgs());
            Check(TranslatePanel.Visibility is Visibility.Visible, "번역을 켜면 번역 칸이 보임");
            // The missing-key message is only asserted when the real store has no key for the
            // chosen engine and provider; otherwise that check is skipped.
            if (translationKeys.Key(ChosenEngine, ChosenProvider) is null)
                Check(captions.TranslationStatus == "API 키를 넣어 주세요", $"키가 없으면 이유: {captions.TranslationStatus}");
            await Task.Delay(TimeSpan.FromSeconds(0.5));
            SmokeWindows.Save(this, Path.Combine(AppPaths.Support, "smoke-설교자막-번역.png"));

            // The echo translator's output shows up as "EN:" followed by the source text, which is
            // what the expected captions below rely on.
            captions.UseTranslator(new EchoTranslator(), TranslationLanguage.English,
                                   TimeSpan.FromSeconds(2), 0, Dispatcher.Invoke, null);
            captions.Display = CaptionDisplay.Both;
            live.ClearAll();
            Send();
            captions.Handle(new Heard.Words("주님은 나의 목자시니", true), DateTimeOffset.Now);
            // This polls every 50 ms, up to 40 times (about 2 seconds), until the translated line
            // arrives. In Both mode the caption is the Korean line, a newline, then the EN line.
            for (var wait = 0; wait < 40 && !live.LiveCaption.Contains("EN:"); wait++)
                await Task.Delay(50);
            Check(live.LiveCaption == "주님은 나의 목자시니\nEN:주님은 나의 목자시니" && live.BroadcastText().Contains("EN:"),
                  $"방송 자막에 한국어 + 번역: {live.LiveCaption.Replace("\n", " / ")}");
            captions.Display = CaptionDisplay.TranslationOnly;
            captions.Handle(new Heard.Words("내게 부족함이 없으리로다", true), DateTimeOffset.Now);
            for (var wait = 0; wait < 40 && !live.LiveCaption.Contains("부족함"); wait++)
                await Task.Delay(50);
            // With TranslationOnly the Korean line drops out and only the EN line remains.
            Check(live.LiveCaption == "EN:내게 부족함이 없으리로다", $"번역만: {live.LiveCaption}");

            // 들린 구절이 단추로 뜨고, 누르면 그 구절이 열리는지.
            var song = live.Song?.Path;
            captions.Handle(new Heard.Words("오늘 본문은 요한복음 3장 16절 말씀입니다", true), DateTimeOffset.Now);
            await Task.Delay(TimeSpan.FromSeconds(0.3));
            // The spoken form "요한복음 3장 16절" is expected to become the first button, written as
            // "요한복음 3:16".
            Check(HeardPanel.Visibility is Visibility.Visible && captions.HeardPassages.FirstOrDefault() == "요한복음 3:16",
                  $"들린 구절 단추: {string.Join(", ", captions.HeardPassages)}");
            ShowTool("caption");
            Card_caption.BringIntoView();
            await Task.Delay(TimeSpan.FromSeconds(0.5));
            SmokeWindows.Save(this, Path.Combine(AppPaths.Support, "smoke-설교자막-카드.png"));
            // OpenHeardPassage reports success, and the opened item is expected to live under the
            // "성경 바로 송출" path with at least one slide.
            Check(await OpenHeardPassage("요한복음 3장 16절") && live.Song?.Path.Contains("성경 바로 송출") == true
                  && live.Song.Slides.Count >= 1, $"누르면 구절이 열림: {live.Song?.Path}");
            // Either preview mode is off, or the preview sits at position 0.
            Check(!live.PreviewMode || live.PreviewPosition == 0, "");
            if (song != null) Open(song);

            return "키 저장·읽기·지우기(시험용 이름), 키 없음 안내, 한국어 + 번역 → 번역만, 들린 구절 단추 → 구절 열기";
        }
        finally
        {
            credentials.SetKey(null, TranslationEngine.DeepL, CloudProvider.OpenAI);
            await captions.Stop();
            captions.Tick(DateTimeOffset.Now.AddMinutes(5));
            settings.CaptionTranslate = translate;
            settings.CaptionDisplay = display;
            settings.Save();
            // The checkbox and translation are reapplied from the restored settings, so the UI
            // matches what the user had before.
            TranslateOn.IsChecked = settings.CaptionTranslate;
            ApplyTranslation();
            // The caption is cleared and sent so that the broadcast is not left showing test text.
            live.LiveCaption = "";
            Send();
        }
    }

    /// <summary>연결한 폴더, 출처 고르기, 이름 바꾸기, 재생목록이 배경 선반에 맞게 보이는지 확인합니다.</summary>
    private async Task<string> CheckMediaFolder()
    {
        // 연결해 볼 폴더는 임시 폴더에 만듭니다.
        var linked = Path.Combine(Path.GetTempPath(), $"fenneza-smoke-linked-{Environment.ProcessId}");
        // The process id in the folder name keeps separate runs from sharing a folder.
        Directory.CreateDirectory(linked);
        var picture = Path.Combine(linked, "연결한 그림.png");
        // The first PNG in the store's 배경 folder is copied into the linked folder. If there is
        // none, the check is skipped with a message.
        var sample = Directory.EnumerateFiles(Path.Combine(AppPaths.Root, "배경"), "*.png").FirstOrDefault();
        if (sample is null) return "배경 폴더에 그림이 없어 건너뜀";
        File.Copy(sample, picture, true);
        // The full path is used because shelf tile paths are compared as full paths.
        var store = Path.GetFullPath(sample);
        try
        {
            ShelfBackground.IsChecked = true;
            LinkFolder(linked);
            await Task.Delay(300);
            Check(backgrounds.Any(tile => tile.Path == picture) && backgrounds.Any(tile => tile.Path == store),
                  "연결하면 그 폴더의 그림도 선반에(복사 안 함)");
            Check(!File.Exists(Path.Combine(AppPaths.Root, "배경", "연결한 그림.png")), "미디어 폴더로 복사되지 않음");

            mediaSource = linked;
            ShowBackgrounds();
            await Task.Delay(300);
            // The trailing separator in the prefix stops a sibling folder whose name starts the
            // same way from matching. The count is one because only one picture was copied.
            Check(backgrounds.All(tile => tile.Path.StartsWith(Path.GetFullPath(linked) + Path.DirectorySeparatorChar))
                  && backgrounds.Count == 1, "출처를 그 폴더로: 그 폴더 것만");

            mediaSource = StoreOnly;
            ShowBackgrounds();
            await Task.Delay(300);
            Check(!backgrounds.Any(tile => tile.Path.StartsWith(Path.GetFullPath(linked) + Path.DirectorySeparatorChar)),
                  "미디어 폴더만");

            mediaSource = null;
            // This gives a display name only; the file on disk keeps its own name, as the check
            // below confirms.
            MediaNames.Set(picture, "성탄 배경");
            ShowBackgrounds();
            await Task.Delay(300);
            Check(backgrounds.First(tile => tile.Path == picture).Name == "성탄 배경" && File.Exists(picture),
                  "준 이름으로 보이고 파일 이름은 그대로");

            // 찾기는 준 이름으로도 찾아집니다.
            MediaSearch.Text = "성탄";
            await Task.Delay(600);
            Check(backgrounds.Count == 1 && backgrounds[0].Path == picture, "준 이름으로 찾음");
            MediaSearch.Text = "";
            // The given name is cleared so that later steps see the file under its own name.
            MediaNames.Set(picture, null);

            // 직접 연결한 곳은 컴퓨터에서 사라질 수 있으니, 그럴 때 목록이 비는 까닭을 알려 줍니다.
            Directory.Delete(linked, true);
            ShowBackgrounds();
            await Task.Delay(300);
            // U+2060 word joiners are stripped from the note before matching its text.
            var note = new string(BackgroundNote.Text.Where(c => c is not '\u2060').ToArray());
            Check(note.Contains("찾을 수 없습니다") && backgrounds.Any(tile => tile.Path == store),
                  $"연결 폴더가 없으면 안내, 나머지는 그대로: {note}");

            // 목록을 고르면 그 목록의 미디어만 나오는지, 그리고 정렬을 정할 수 없어지는지.
            var list = MediaLists.Create("스모크 목록");
            MediaLists.Add(list.Id, [store]);
            mediaList = list.Id;
            ShowBackgrounds();
            await Task.Delay(300);
            Check(backgrounds.Count == 1 && backgrounds[0].Path == store && !MediaSortButton.IsEnabled
                  && MediaListButton.Content as string == "목록: 스모크 목록", "목록을 고르면 그 목록의 미디어만(정렬은 목록 순서)");
            // Removing the only entry empties the shelf, and the file itself stays.
            MediaLists.Remove(list.Id, store);
            ShowBackgrounds();
            await Task.Delay(300);
            Check(backgrounds.Count == 0, "목록에서 빼면 사라짐(파일은 그대로)");
            MediaLists.Delete(list.Id);
            mediaList = null;
            ShowBackgrounds();

            return "연결(복사 없음)·출처 고르기·디스크 없음 안내·이름 바꾸기·준 이름으로 검색·재생목록";
        }
        finally
        {
            MediaSearch.Text = "";
            mediaSource = null;
            // The folder is unlinked by its full path with any trailing separator trimmed.
            UnlinkFolder(Path.GetFullPath(linked).TrimEnd(Path.DirectorySeparatorChar));
            // The folder may already be gone if the run reached the deletion step, so it is only
            // deleted if it still exists.
            if (Directory.Exists(linked)) Directory.Delete(linked, true);
        }
    }

    /// <summary>멀티뷰 창이 설정한 타일을 모두 그리는지 확인합니다.</summary>
    private async Task<string> CheckMultiview()
    {
        // The window is closed in finally whether the check passes or throws.
        var window = OpenMultiview();
        try
        {
            await Task.Delay(1500);     // 송출 그림이 오는 데 걸림
            var shown = window.Shown;
            // 타일 수는 설정한 배치대로, 프로그램 타일은 송출 그림 그대로.
            var expected = new Live.MultiviewLayout(settings.MultiviewTiles).Tiles.Count;
            // Shown maps each tile key to an image and a text. The program tile's image must equal
            // the program field.
            if (shown.Count != expected || shown.GetValueOrDefault("program").Item1 != program)
                throw new InvalidOperationException($"타일 {shown.Count}개, 프로그램 그림 "
                                                    + (shown.GetValueOrDefault("program").Item1 == program ? "같음" : "다름"));
            // 스테이지 타일에 실제로 그림이 그려졌는지 밝은 점을 셉니다.
            var stage = shown.GetValueOrDefault("stage").Item1 as System.Windows.Media.Imaging.BitmapSource;
            var bright = 0;
            if (stage is not null)
            {
                // The buffer assumes four bytes per pixel, and the stride is the width times 4. A
                // pixel counts as bright when its first three bytes sum past 200; for example, 80,
                // 70 and 60 give 210.
                var pixels = new byte[stage.PixelWidth * stage.PixelHeight * 4];
                stage.CopyPixels(pixels, stage.PixelWidth * 4, 0);
                for (var p = 0; p < pixels.Length; p += 4)
                    bright += pixels[p] + pixels[p + 1] + pixels[p + 2] > 200 ? 1 : 0;
            }
            // The screenshot is saved before the bright-pixel test, so a failing run still leaves
            // an image.
            SmokeWindows.Save(window, Path.Combine(AppPaths.Support, "smoke-멀티뷰.png"));
            if (stage is null || bright < 100) throw new InvalidOperationException($"스테이지 타일이 그려지지 않음(밝은 점 {bright})");
            // The summary lists each tile's name, whether it has an image, and its text.
            return $"타일 {shown.Count}개 · {string.Join(" | ", shown.Select(t => $"{Live.MultiviewLayout.NameOf(t.Key)}: {(t.Value.Item1 is null ? "그림 없음" : "그림")} {t.Value.Item2}"))} · 스테이지 밝은 점 {bright}";
        }
        finally { window.Close(); }
    }
}

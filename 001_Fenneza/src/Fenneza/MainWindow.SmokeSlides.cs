/*
 * Smoke checks on the main window: each drives a real feature, reads back the resulting state, and
 * returns a short summary or throws InvalidOperationException listing what it measured. The song
 * checks need a song already open in this.live. They undo their own edit with StepHistory(false)
 * and delete the files they created. Edits reach the song asynchronously, so the checks poll with
 * bounded Task.Delay loops. Cleanup runs before the final pass/fail test, so a failing check still
 * restores settings and removes its files.
 */
using Fenneza.Library;
using Fenneza.Remote;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Fenneza {
	public partial class MainWindow : Window, IRemoteHost {
		/// <summary>둘러보기 화면: 그려진 것, 다음 단계, 다른 키 통과, 송출 중이면 사라짐을 확인한다.</summary>
		private async Task<string> SmokeTour() {
			// Kept so it can be written back and saved after the tour is shown, leaving the stored
			// flag as it was found.
			bool seen = settings.HasSeenTour;
			ShowTourStep(4);
			UpdateLayout();
			// UpdateLayout just before this makes the tour layer's children exist and render for
			// the count and screenshot; at least 3 are required.
			int drawn = TourLayer.Children.Count;
			SmokeWindows.Save(this, Path.Combine(AppPaths.Support, "smoke-둘러보기-화면켜기.png"));
			// Synthetic preview key-down for B; TourKey returns true when it consumes a key, so
			// passed means B was let through.
			KeyEventArgs key = new(Keyboard.PrimaryDevice, PresentationSource.FromVisual(this), 0, Key.B) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
			bool passed = !TourKey(key);
			// Starting from step 4, one advance must leave tourAt at exactly 5.
			NextTourStep();
			int? next = tourAt;
			EndTourForService();
			// Both conditions are needed: the step index cleared and the layer no longer Visible.
			bool hidden = tourAt == null && TourLayer.Visibility != Visibility.Visible;
			settings.HasSeenTour = seen;
			settings.Save();
			if (drawn < 3 || next != 5 || !hidden || !passed) throw new InvalidOperationException($"그린 것 {drawn}개, 다음 단계 {next}, 송출 중 사라짐 {hidden}, B 키 통과 {passed}");
			await Task.Yield();
			return "어둡게·밝힌 테두리·카드, 다음 → 6단계, 다른 키는 통과, 송출 중이면 사라짐";
		}

		/// <summary>사진과 영상을 곡 끝에 슬라이드로 넣고, 사본이 곡 옆에만 생기는지와 편집 취소로 되돌아가는지 확인한다.</summary>
		private async Task<string> SmokeMediaSlides() {
			SongDetail? song = this.live.Song;
			if (song == null) throw new InvalidOperationException("연 곡 없음");
			int before = song.Slides.Count;
			// The process id keeps this temp file separate from other runs.
			string photo = Path.Combine(Path.GetTempPath(), $"fenneza-smoke-설교 {Environment.ProcessId}.png");
			PngBitmapEncoder encoder = new();
			encoder.Frames.Add(BitmapFrame.Create(Checkerboard));
			using (FileStream stream = File.Create(photo)) encoder.Save(stream);
			string shelfFolder = Path.Combine(AppPaths.Root, "이미지");
			// Shelf counts taken before inserting are compared afterwards to prove the insert did
			// not add files to either shelf.
			int pictures = PictureCount(shelfFolder);
			string clipShelf = Path.Combine(AppPaths.Root, "영상");
			int clips = ClipCount(clipShelf);
			string clip = Path.Combine(Path.GetTempPath(), $"fenneza-smoke-설교 영상 {Environment.ProcessId}.mp4");
			try {
				using Process? ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-y -loglevel error -f lavfi -i testsrc=size=320x180:rate=30:duration=2 -pix_fmt yuv420p \"{clip}\"") { CreateNoWindow = true, UseShellExecute = false });
				ffmpeg?.WaitForExit(30000);
			} catch (Win32Exception) { }
			bool hasClip = File.Exists(clip);
			InsertMediaSlides(!hasClip ? [photo] : [photo, clip]);
			// Waits up to 100 × 100 ms = 10 s for the slide count to change.
			for (int tries = 0; tries < 100 && this.live.Song?.Slides.Count == before; tries++) await Task.Delay(100);
			int after = this.live.Song?.Slides.Count ?? 0;
			string slideImages = Path.Combine(AppPaths.Root, "슬라이드 이미지");
			// Copies are found by the photo's file name anywhere under the slide-image folder;
			// exactly one is expected.
			string[] copies = Directory.Exists(slideImages) ? Directory.GetFiles(slideImages, Path.GetFileName(photo), SearchOption.AllDirectories) : [];
			bool videoSlide;
			// Passes only if two slides were added, the last plays a video labelled with the
			// clip's base name, and that video sits in the same folder as the photo copy.
			if (hasClip && this.live.Song is { } added && added.Slides.Count == before + 2 && added.Slides[^1].Clip is { Kind: "video" } video && added.Slides[^1].Label == Path.GetFileNameWithoutExtension(clip) && copies.Length == 1 && Path.GetDirectoryName(video.Path) == Path.GetDirectoryName(copies[0])) {
				videoSlide = ClipCount(clipShelf) == clips;
			} else {
				videoSlide = false;
			}
			int picturesAfter = PictureCount(shelfFolder);
			// Undoes the insert; the delay gives the song time to reload before the count is
			// compared.
			StepHistory(false);
			await Task.Delay(500);
			bool undone = this.live.Song?.Slides.Count == before;
			// Removes the whole folder holding each copy, recursively.
			foreach (string copy in copies) Directory.Delete(Path.GetDirectoryName(copy)!, true);
			File.Delete(photo);
			if (hasClip) File.Delete(clip);
			// For example, 10 slides with a clip should become 12, or 11 without one.
			int expected = before + (hasClip ? 2 : 1);
			if (after != expected || copies.Length != 1 || picturesAfter != pictures || !undone || (hasClip && !videoSlide)) throw new InvalidOperationException($"슬라이드 {before}→{after}, 곡 옆 사본 {copies.Length}, 이미지 칸 {pictures}→{picturesAfter}, 영상 슬라이드 {videoSlide}, 되돌림 {undone}");
			return $"끝에 {(after - before)}장({before}→{after}), 사진은 슬라이드 이미지 폴더에만(이미지 칸 그대로)" + (hasClip ? ", 영상도 곡 옆에 복사돼 그것을 재생하는 슬라이드(영상 칸 그대로)" : ", ffmpeg 없어 영상은 건너뜀") + ", 편집 취소로 되돌림";
		}

		/// <summary>새 곡 창을 미리보기를 만드는 중에 닫아도 창 스레드가 곧 응답하고 임시 폴더가 지워지는지 확인한다.</summary>
		private async Task<string> SmokeNewSongClose() {
			LibrarySettings? place = libraryPlace;
			if (place == null || engine == null) throw new InvalidOperationException("라이브러리 없음");
			NewSongPreview preview = new(place, engine);
			NewSongWindow dialog = new(library.Songs("", null).Categories, library.Templates()) { Owner = this, Preview = preview };
			dialog.Show();
			// Entering lyrics starts the preview build, and the delay lets it get under way before
			// the window closes.
			dialog.Lyrics.Text = string.Join(Environment.NewLine, ["1절", "주 하나님 지으신 모든 세계", "", "후렴", "주님의 높고 위대하심을"]);
			await Task.Delay(600);
			dialog.Close();
			preview.Dispose();
			Stopwatch watch = Stopwatch.StartNew();
			// Times a no-op queued at Background priority; over 2 s means the window thread was
			// blocked by the close.
			await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
			double seconds = watch.Elapsed.TotalSeconds;
			// Waits up to 60 × 250 ms = 15 s for the preview's temp folder to disappear.
			for (int tries = 0; tries < 60 && Directory.Exists(preview.Folder); tries++) await Task.Delay(250);
			if (seconds > 2 || Directory.Exists(preview.Folder)) throw new InvalidOperationException($"창 스레드 응답 {seconds:0.0}초, 임시 폴더 남음 {Directory.Exists(preview.Folder)}");
			return $"만드는 중 닫아도 창 스레드가 {seconds * 1000:0}ms 만에 응답, 임시 폴더는 일이 끝나자 지워짐";
		}

		/// <summary>배경 칸에서 끌 때 놓을 곳 두 칸이 보이고 연결만 쪽이 밝혀지며, 끝나면 숨는지 확인한다.</summary>
		private async Task<string> SmokeDropHalves() {
			ShelfBackground.IsChecked = true;
			ShowDropHalves(true);
			await Task.Delay(400);
			// ShowDropHalves(true) must show both halves with only the link half in SemiBold.
			bool lit = DropLink.FontWeight == FontWeights.SemiBold && DropCopy.FontWeight != FontWeights.SemiBold && DropHalves.IsVisible;
			SmokeWindows.Save(this, Path.Combine(AppPaths.Support, "smoke-빈-끌어놓기.png"));
			// Null hides the halves, which is checked next.
			ShowDropHalves(default(bool?));
			if (!lit || DropHalves.Visibility == Visibility.Visible) throw new InvalidOperationException($"연결만 칸 밝힘 {lit}, 끝나고 숨김 {DropHalves.Visibility != Visibility.Visible}");
			return "저장소로 복사 | 연결만 두 칸, 연결만 쪽 밝힘, 끝나면 숨김";
		}

		/// <summary>배경 칸 그림이 자기 배경이 없는 슬라이드 전부의 배경이 되고(새 슬라이드를 만들지 않음), 편집 취소로 되돌아가는지 확인한다.</summary>
		private async Task<string> SmokeSongBackground() {
			SongDetail? song = this.live.Song;
			if (song == null) throw new InvalidOperationException("연 곡 없음");
			int bare = song.Slides.Count(slide => slide.Background == null);
			int total = song.Slides.Count;
			string picture = Path.Combine(AppPaths.Root, "배경", $"fenneza-smoke-곡배경-{Environment.ProcessId}.png");
			Directory.CreateDirectory(Path.GetDirectoryName(picture)!);
			PngBitmapEncoder encoder = new();
			encoder.Frames.Add(BitmapFrame.Create(Checkerboard));
			using (FileStream stream = File.Create(picture)) encoder.Save(stream);
			// BecomesSlide must be false for a file in this folder, so it is treated as a
			// background.
			bool isBackground = !BecomesSlide(picture);
			SetSongBackground(picture);
			// Polls up to 5 s while the number of slides with a background is still unchanged.
			for (int tries = 0; tries < 50 && this.live.Song?.Slides.Count(slide => slide.Background != null) == total - bare; tries++) await Task.Delay(100);
			// For example, 8 slides with 3 bare should give 3 slides using this picture and still
			// 8 slides.
			int received = this.live.Song?.Slides.Count(slide => slide.Background?.Path == picture) ?? 0;
			bool sameCount = this.live.Song?.Slides.Count == total;
			StepHistory(false);
			await Task.Delay(300);
			bool undone = this.live.Song?.Slides.Count(slide => slide.Background == null) == bare;
			// Clears the live background and sends the cleared state before the picture file is
			// deleted.
			this.live.SetBackground(null);
			Send();
			File.Delete(picture);
			if (!isBackground || received != bare || !sameCount || !undone) throw new InvalidOperationException($"배경 칸은 배경 {isBackground} · 받은 슬라이드 {received}/{bare} · 장 수 그대로 {sameCount} · 되돌림 {undone}");
			return $"배경 칸 그림을 빈 곳에 → 자기 배경 없는 슬라이드 {received}장이 곡 배경으로(새 슬라이드 아님), 편집 취소로 되돌림";
		}
	}
}

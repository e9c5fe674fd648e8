/*
 * Runs a scripted smoke pass, closes the main window down, and redraws the preview bitmaps on
 * every composition frame. Smoke opens the first song, picks a window output and waits eight
 * seconds. It then gathers status notes and opens a list of dialogs through SmokeWindows.Run,
 * writing every note to smoke.txt. OnClosing can cancel the close while anything is on air, then
 * saves the window placement and hands off to BackUpBeforeQuit; OnClosed stops services, closes
 * outputs and disposes the engine last. OnRendering calls DrawFrame, which repaints the stage,
 * broadcast and program bitmaps only when their version counters, picture key or dirty flag say
 * something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Fenneza.Cuebook;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;

namespace Fenneza;

public partial class MainWindow {
	// MARK: Smoke

	private async void Smoke() {
		// Notes are collected in run order and written out only at the very end.
		var notes = new List<string>();
		// Kept so the right-hand tab can be restored once the dialogs have run, falling back to
		// "layers" when it is null.
		var tool = settings.RightTab;
		if (Songs.Items.Count > 0) {
			// Selecting index 0 opens the first song, so the note below reports its title and
			// slide count.
			Songs.SelectedIndex = 0;
			notes.Add($"곡 {Songs.Items.Count}개, 연 곡: {SongTitle.Text}, 슬라이드 {slides.Count}장");
			// Send runs only when GoLive returns true; a null live skips both.
			if (live?.GoLive(0) == true) Send();
		}
		// Picks the last output choice flagged as Window, if there is one.
		if (Outputs.ItemsSource is IEnumerable<OutputChoice> outs && outs.LastOrDefault(c => c.Window) is { } window) Outputs.SelectedItem = window;
		await Task.Delay(TimeSpan.FromSeconds(8));
		// Counts slides that already have a thumbnail after the delay, e.g. "3/5".
		notes.Add($"썸네일 {slides.Count(s => s.Thumbnail is not null)}/{slides.Count}");
		notes.Add("엔진: " + engine?.Status()?.ToJsonString());
		notes.Add("상태 줄: " + Status.Text);
		notes.Add("라이선스: " + license?.Summary());
		// The Support folder must exist before SmokeFlows runs and before smoke.txt is written.
		Directory.CreateDirectory(AppPaths.Support);
		notes.AddRange(await SmokeFlows());
		if (library is not null && engine is not null) {
			BibleText? smokeBible = null;
			// A load failure is recorded as a note and only drops the Bible window, because
			// smokeBible stays null.
			try { smokeBible = new(Path.Combine(AppContext.BaseDirectory, "Bible", "krv.json")); }
			catch (EngineException e) { notes.Add("성경: " + e.Message); }
			// Each entry pairs a title with a factory, so a window is created only when
			// SmokeWindows.Run invokes it.
			var windows = new List<(string Title, Func<Window> Open)> {
				("새곡", () => {
					LibrarySettings place = libraryPlace;
					// The preview is built only when both place and engine are present, and it is
					// disposed when the window closes.
					var preview = place is not null && engine is not null ? new NewSongPreview(place, engine) : null;
					var shown = new NewSongWindow(library.Songs().Categories, library.Templates()) { Preview = preview };
					shown.Lyrics.Text = string.Join(Environment.NewLine, "1절", "주 하나님 지으신 모든 세계", "내 마음 속에 그리어 볼 때", "", "후렴", "주님의 높고 위대하심을", "내 영혼이 찬양하네");
					shown.Closed += (_, _) => preview?.Dispose();
					return shown;
				}),
				("템플릿", () => new TemplateWindow(library, engine, live?.Song?.Path, live?.Song?.TemplateId)),
				("가사편집", () => new SongTextWindow(SongTitle.Text, live?.Song is { } detail ? library.SongText(detail.Path) : "[1절]\n시험", _ => "시험 — 저장하지 않음")),
				("설정", () => new SettingsWindow(settings, () => { }, onRunBackup: OpenBackup, onLoadBackups: BackupState)),
				("설정-리모컨", () => {
					// The remote pane gets its own settings object, loaded from a temp path keyed
					// by process id instead of the main settings.
					var ws = WindowsSettings.Load(Path.Combine(Path.GetTempPath(), $"fenneza-smoke-remote-{Environment.ProcessId}.json"));
					ws.RemoteOn = true; ws.RemotePin = "123456";
					var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
					var hash = new string('a', 64); var other = new string('b', 64);
					// Tokens follow "sha256:<hash>:<unix seconds>"; the second token is eight days
					// (8 × 86400 s) older than now, and the phone names are keyed by the same
					// hashes.
					ws.RemoteTokens = ["sha256:" + hash + ":" + now, "sha256:" + other + ":" + (now - 8 * 86400L)];
					ws.RemotePhoneNames = new() { [hash] = "방송실 아이폰", [other] = "안드로이드 (브라우저)" };
					return SettingsOn("remote", ws);
				}),
				("설정-단축키", () => SettingsOn("shortcuts", settings)),
				("설정-스테이지", () => {
					var ws = WindowsSettings.Load(Path.Combine(Path.GetTempPath(), $"fenneza-smoke-stage-settings-{Environment.ProcessId}.json"));
					return SettingsOn("stage", ws, stages: new(Path.Combine(Path.GetTempPath(), $"fenneza-smoke-stage-{Environment.ProcessId}.json")));
				}),
				("설정-룩", () => { var shown = SettingsOn("output", settings); shown.ContentRendered += (_, _) => shown.PaneScroll.ScrollToVerticalOffset(Math.Max(shown.LookRows.TranslatePoint(new(), (UIElement)shown.PaneScroll.Content).Y - 40, 0)); return shown; }),
				("설정-그룹", () => SettingsOn("groups", settings, new(Path.Combine(Path.GetTempPath(), $"fenneza-smoke-groups-{Environment.ProcessId}.json")))),
				("기능찾기", () => new FeatureFinderWindow(Features()) { Query = "번역" }),
				("설정-검색", () => { var shown = SettingsOn("output", settings); shown.SettingsSearch.Text = "저장"; return shown; }),
				("설정-파일", () => SettingsOn("files", settings)),
				("설정-카운트다운", () => { var shown = SettingsOn("general", settings); shown.ContentRendered += (_, _) => shown.PaneScroll.ScrollToVerticalOffset(Math.Max(shown.CountdownWords.TranslatePoint(new(), (UIElement)shown.PaneScroll.Content).Y - 40, 0)); return shown; }),
				("정보", () => new AboutWindow(license?.Summary(), false, new(() => true, _ => { }, () => null, () => Task.FromResult("")))),
				("처음사용", () => new WelcomeWindow())
			};
			// Inserted at index 0 so the Bible window opens first whenever the text loaded.
			if (smokeBible is not null) windows.Insert(0, ("성경", () => new BibleWindow(smokeBible, library, engine)));
			if (license is not null) windows.Add(("라이선스", () => new LicenseWindow(license)));
			windows.Add(("계정", () => new AccountWindow(AccountSignIn.Account, "콘텐츠를 받으려면 로그인해 주십시오.")));
			if (usage is not null) windows.Add(("사용기록", () => new SongUsageWindow(usage, library, _ => { })));
			windows.Add(("매크로", () => new MacroWindow(macros?.Macros ?? [])));
			windows.Add(("중복", () => new DuplicatesWindow(SeparateLibrary, settings, _ => { }, _ => false)));
			windows.Add(("식순", () => new EventProgramWindow()));
			windows.Add(("Cuebook", () => new CuebookWindow(settings, service => CuebookImport.Make(service, CuebookLibrary(), AppPaths.Songs), service => CuebookImport.Make(service, CuebookLibrary(), AppPaths.Songs), _ => false)));
			windows.Add(("저작권", () => new CopyrightWindow(SongTitle.Text, live?.Song?.Copyright, live?.Credit ?? LiveSession.CreditPlacement.Off)));
			// Windows that need an open song are added only when live has one, and they capture
			// that song here.
			if (live?.Song is { } openSong) {
				windows.Add(("번역", () => new SlideTextsWindow(SongTitle.Text, openSong, "translation")));
				windows.Add(("가사번역", () => new LyricTranslationWindow(library, [(openSong.Path, SongTitle.Text)], settings, new Captions.InMemoryKeys(), Path.GetTempPath(), () => false)));
				windows.Add(("슬라이드편집", () => new SlideEditorWindow(library, engine, openSong.Path, 0, openSong.Slides.Count, _ => { })));
			}
			if (googleBackup is not null) {
				windows.Add(("백업", () => new BackupWindow(googleBackup, () => true)));
				windows.Add(("복원", () => new RestoreWindow(googleBackup, () => true)));
			}
			windows.Add(("글꼴받기", () => new FontWindow(fontDownloads, () => true, (_, _) => { })));
			// SmokeWindows.Run returns its own notes, which are appended after the flow notes.
			notes.AddRange(await SmokeWindows.Run(this, windows, AppPaths.Support));
			// Disposed only after every window factory has run.
			smokeBible?.Dispose();
		}
		// Restores the tab remembered at the start.
		ShowTool(tool ?? "layers");
		notes.Add("상태 줄(창 뒤): " + Status.Text);
		// The log is flushed before the notes file is written.
		Diagnostics.AppLog.Flush();
		File.WriteAllLines(Path.Combine(AppPaths.Support, "smoke.txt"), notes);
	}

	// MARK: Close

	private bool OnAir => output is not null || stageOutput is not null || broadcastOutput is not null || NdiButton.IsChecked == true || YouTubeButton.IsChecked == true;

	/// <summary>
	/// After a backup-triggered close there is no prompt: the close is cancelled only while on air
	/// without quitOnAir. Otherwise a session end skips the prompt, and anything other than OK
	/// (Cancel is the default) keeps the app open.
	/// </summary>
	private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e) {
		if (closeAfterBackup) { e.Cancel = OnAir && !quitOnAir; return; }
		if (!sessionEnding && OnAir && MessageBox.Show(this, "송출 중입니다. 앱을 끄면 프로젝터·스테이지 모니터와 방송이 모두 꺼집니다.\n\n끄려면 [확인]을 누릅니다.", "Fenneza 끄기", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) {
			e.Cancel = true;
			return;
		}
		// The placement is saved before the backup step receives the event args.
		KeepPlace();
		if (!sessionEnding && OnAir) Diagnostics.AppLog.Note("app", "송출 중에 끔(확인함)");
		BackUpBeforeQuit(e);
	}

	private void KeepPlace() {
		KeepPanes();
		// Settings are saved only when the monitor placement actually differs from the stored one.
		var place = Displays.PlaceOf(new System.Windows.Interop.WindowInteropHelper(this).Handle);
		if (place is not null && place != settings.OperatorPlace) {
			settings.OperatorPlace = place;
			settings.Save();
		}
	}

	/// <summary>
	/// Timers and services are stopped first, then the static event hooks are removed and the
	/// outputs closed. After that, captures are stopped, and library and engine are disposed last.
	/// </summary>
	private void OnClosed(object? sender, EventArgs e) {
		captions.Stop();
		awake.Stop();
		shareTick.Stop();
		share?.Dispose();
		googleBackup?.Service.StopPeriodic();
		KeepAwake.Hold(false);
		control?.Dispose();
		bonjour?.Dispose();
		midiLook.Stop();
		midiInput?.Dispose();
		macros?.Dispose();
		Music.Close();
		// These are static events, so without the unhook they would keep calling into this closed
		// window.
		System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
		Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
		Microsoft.Win32.SystemEvents.TimeChanged -= OnTimeChanged;
		watcher?.Dispose();
		shelfWatcher?.Dispose();
		linkedWatchers.ForEach(w => w.Dispose());
		playlists?.Dispose();
		output?.Close();
		stageOutput?.Close();
		broadcastOutput?.Close();
		shareScreen?.Close();
		cameraFeed.Dispose();
		// Each running capture key is stopped through its derived capture id.
		foreach (var key in captureRunning) Fenneza.Engine.FrameSources.CaptureStop(CaptureId(key));
		stageClock.Stop();
		autoAdvance.Stop();
		usage?.Dispose();
		bible?.Dispose();
		library?.Dispose();
		engine?.Dispose();
		// Nulling these makes DrawFrame and DrawStage return false on any later frame.
		library = null;
		engine = null;
	}

	// MARK: Rendering

	private void OnRendering(object? sender, EventArgs e) {
		// Milliseconds since frameClock started; lastFrame holds the previous value.
		var at = frameClock.Elapsed.TotalMilliseconds;
		onAirNow = OnAir;
		onAirSong = onAirNow ? live?.Song?.Path : null;
		streamingNow = YouTubeButton.IsChecked == true;
		// Moving average weighted 90% old and 10% new, clamped to 4–40 ms; e.g. 16 ms with a 26 ms
		// gap gives 17 ms.
		frameInterval = Math.Clamp(frameInterval * 0.9 + (at - lastFrame) * 0.1, 4, 40);
		var drew = DrawFrame();
		// While on air, it records each frame gap plus draw time (null when nothing was drawn) and
		// logs a report once 60000 ms have passed. Off air, it resets the minute and discards the
		// samples.
		if (OnAir) { frameTimes.Add(at - lastFrame, drew ? frameClock.Elapsed.TotalMilliseconds - at : null); if (at - frameMinute >= 60000) { frameMinute = at; if (frameTimes.Take() is { } report) Diagnostics.AppLog.Note("frames", report); } }
		else { frameMinute = at; frameTimes.Take(); }
		lastFrame = at;
	}

	private bool DrawFrame() {
		if (engine is null) return false;

		var animating = engine.Animating;
		// Forces a stage redraw while stage video is moving, at most once per 66 ms.
		if (multiviewStage is not null && stageVideo && animating == Fenneza.Engine.EngineSession.Motion.Moving && DateTime.UtcNow - stageDrawn >= TimeSpan.FromMilliseconds(66)) tileStageDue = true;
		// The non-short-circuit | makes both DrawStage and DrawBroadcast run on every frame.
		var tilesChanged = DrawStage() | DrawBroadcast();
		var key = engine.PictureKey();
		// The program redraws when it is marked dirty or when a nonzero picture key differs from
		// the last drawn one.
		var drew = dirty || (key != 0 && key != paneKey);
		if (!drew && key != 0) return tilesChanged;
		var started = frameClock.Elapsed.TotalMilliseconds;
		// A zero key with no dirty flag is throttled to one draw per 1000/30 ≈ 33.3 ms.
		if (!drew && started - programDrawn < 1000.0 / 30) return tilesChanged;
		programDrawn = started;
		dirty = false;
		paneKey = key;
		// The bitmap stays locked only around the render; finally unlocks it even when the engine
		// throws, and the frame still counts as drawn.
		program.Lock();
		try {
			engine.Render(program.PixelWidth, program.PixelHeight, program.BackBuffer, program.BackBufferStride);
			program.AddDirtyRect(new(0, 0, program.PixelWidth, program.PixelHeight));
		} catch (EngineException e) { SayDrawError("회중 화면", e); } finally { program.Unlock(); }
		return true;
	}

	private bool DrawStage() {
		var view = multiviewStage;
		// Skipped when this stage version was already drawn and no redraw is due.
		if (engine is null || view is null || (stageVersion == tileStageSeen && !tileStageDue)) return false;
		tileStageSeen = stageVersion;
		tileStageDue = false;
		stageDrawn = DateTime.UtcNow;
		// Engine sizes are scaled to bitmap height; a 720 px tall view gives 720/1080 ≈ 0.667.
		var scale = (float)(view.PixelHeight / 1080.0);
		view.Lock();
		try {
			engine.RenderStage(view.PixelWidth, view.PixelHeight, scale, view.BackBuffer, view.BackBufferStride);
			view.AddDirtyRect(new(0, 0, view.PixelWidth, view.PixelHeight));
		} catch (EngineException e) { SayDrawError("스테이지 모니터", e); } finally { view.Unlock(); }
		return true;
	}

	private bool DrawBroadcast() {
		var view = multiviewBroadcast;
		if (engine is null || view is null) return false;
		var animating = engine.BroadcastAnimating;
		// Because broadcastWasMoving is still true, one extra draw happens on the first frame
		// after the animation stops.
		if (broadcastVersion == tileBroadcastSeen && !animating && !broadcastWasMoving) return false;
		tileBroadcastSeen = broadcastVersion;
		broadcastWasMoving = animating;
		view.Lock();
		try {
			engine.RenderBroadcast(view.PixelWidth, view.PixelHeight, view.BackBuffer, view.BackBufferStride);
			view.AddDirtyRect(new(0, 0, view.PixelWidth, view.PixelHeight));
		} catch (EngineException e) { SayDrawError("방송 화면", e); } finally { view.Unlock(); }
		return true;
	}
}

using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;

namespace Fenneza;

public partial class MainWindow : Window
{
	/// <summary>Every feature with where to find it and the words it answers to, for the feature search.</summary>
	private List<Feature> Features() =>
	[
		new("새 곡", "라이브러리 +", ["곡 만들기", "가사 붙여넣기"], () => OnNewSong(null, new())),
		new("성경", "라이브러리 ⋯", ["구절", "말씀", "본문"], () => OnBible(null, new())),
		new("가져오기", "라이브러리 ⋯", ["파일", "txt", "docx", "워드", "ppt", "파워포인트", "pdf", "pro6"], () => OnImportSongs(null, new())),
		new("식순 만들기", "라이브러리 ⋯ → 행사", ["행사", "결혼식", "돌잔치", "컨퍼런스", "공연"], () => OnEventProgram(null, new())),
		new("사진 슬라이드쇼", "라이브러리 ⋯ → 행사", ["행사", "사진"], () => OnSlideshow(null, new())),
		new("곡 사용 기록", "라이브러리 ⋯", ["CCLI", "보고", "많이 부른", "통계"], () => OnSongUsage(null, new())),
		new("중복 의심 곡 찾기", "라이브러리 ⋯", ["중복", "같은 곡", "정리"], () => OnDuplicates(null, new())),
		new("분류 정리", "라이브러리 ⋯ → 분류 정리", ["분류", "카테고리", "합치기"], null),
		new("가사 편집 (곡 전체)", "슬라이드 격자 위 '가사'", ["리플로우", "오타", "가사 수정"], () => OnSongText(null, new())),
		new("슬라이드 편집", "슬라이드 오른쪽 클릭 → 디자인", ["디자인", "글꼴", "+ 슬라이드"], null),
		new("템플릿 편집", "슬라이드 격자 위 '템플릿'", ["스타일", "글꼴", "자막 모양"], () => OnEditTemplates(null, new())),
		new("자동 넘김", "슬라이드 격자 위 '자동 넘김'", ["광고", "반복"], null),
		new("로고 켜기·끄기", "라이브 아래 '로고'", ["로고", "대기화면"], () => { live?.ToggleLogo(); Send(); }),
		new("블랙 (화면 끄기)", "키 B · Ctrl+B · 리모컨", ["블랙", "검은 화면", "끄기"], () => { live?.ToggleBlack(); Send(); }),
		new("멀티뷰", "출력 탭", ["모든 출력", "스테이지", "방송", "한눈에"], () => OpenMultiview()),
		new("예배 전 점검", "출력 탭", ["체크", "확인", "빠진 파일"], () => OpenServiceCheck()),
		new("휴대폰 리모컨", "위 막대 '리모컨'", ["폰", "리모트", "PIN", "웹 편집기"], null),
		new("스트림덱 · Companion", "설정 → 리모컨 · 스트림덱", ["버튼", "stream deck"], () => OnSettings("remote", new())),
		new("설교 자막", "오른쪽 '설교 자막' 탭", ["음성 인식", "자막", "받아쓰기"], () => ShowTool("caption")),
		new("실시간 번역", "오른쪽 '설교 자막' 탭", ["번역", "영어", "통역"], () => ShowTool("caption")),
		new("성경 구절 자동 띄우기", "오른쪽 '설교 자막' 탭", ["들린 구절"], () => ShowTool("caption")),
		new("매크로", "오른쪽 '매크로' 탭", ["한 번에", "자동"], () => ShowTool("macros")),
		new("공지 · 흐르는 자막", "오른쪽 '공지' 탭", ["티커", "알림", "번호", "공지"], () => ShowTool("notice")),
		new("시계 · 카운트다운 · 스톱워치", "오른쪽 '시계' 탭", ["시간", "타이머"], () => ShowTool("clock")),
		new("음악 · 곡 사이 겹치기", "오른쪽 '음악' 탭", ["크로스페이드", "배경음악"], () => ShowTool("music")),
		new("영상 재생", "오른쪽 '영상' 탭", ["영상", "동영상", "끝나면"], () => ShowTool("media")),
		new("룩 편집", "설정 → 출력", ["레이어", "가사 숨김", "배경 끄기", "가사만"], () => OnSettings("output", new())),
		new("전환 방식", "설정 → 출력", ["디졸브", "밀기", "확대", "트랜지션"], () => OnSettings("output", new())),
		new("가장자리 가리기 (마스크)", "설정 → 출력", ["마스크", "잘림", "오버스캔"], () => OnSettings("output", new())),
		new("방송 자막 모양", "설정 → 출력", ["크로마", "OBS", "NDI"], () => OnSettings("output", new())),
		new("소리 출력 · 음량 맞추기", "설정 → 출력", ["스피커", "소리", "LUFS"], () => OnSettings("output", new())),
		new("MIDI", "설정 → MIDI", ["패드", "페달", "playback", "ableton"], () => OnSettings("midi", new())),
		new("그룹 종류", "설정 → 그룹", ["후렴", "파트", "색", "그룹 추가"], () => OnSettings("groups", new())),
		new("단축키", "설정 → 단축키", ["키", "클리커", "키보드"], () => OnSettings("shortcuts", new())),
		new("스테이지 화면", "설정 → 스테이지", ["모니터", "무대", "코드"], () => OnSettings("stage", new())),
		new("미디어 저장 위치", "설정 → 파일", ["외장 디스크", "폴더", "USB"], () => OnSettings("files", new())),
		new("예배 진행 타이머", "설정 → 일반 (기본 꺼짐)", ["늦음", "시간 계획", "예상 시간", "진행 시작"], () => OnSettings("general", new())),
		new("음원 타임라인", "설정 → 일반 (기본 꺼짐)", ["타임라인", "반주", "MR", "넘김 기록"], () => OnSettings("general", new())),
		new("라이선스 · 업데이트", "위 막대 '활성화' · 정보", ["등록", "체험판", "키", "새 버전"], () => OnLicense(null, new())),
		new("화면 둘러보기", "출력 탭 '화면 둘러보기'", ["처음", "안내", "투어"], () => OnTour(null, new())),
		new("슬라이드 단축키 (A·D·F…)", "슬라이드 오른쪽 클릭 → 단축키", [], null),
		new("슬라이드에 소리 붙이기", "슬라이드 오른쪽 클릭", ["효과음"], null),
		new("슬라이드별 전환", "슬라이드 오른쪽 클릭 → 전환", [], null),
		new("슬라이드 라벨", "슬라이드 오른쪽 클릭 → 라벨…", [], null),
		new("슬라이드 합치기 · 나누기", "슬라이드 오른쪽 클릭", ["나누기", "합치기"], null),
		new("그룹 줄 수 바꾸기", "슬라이드 오른쪽 클릭", ["2줄", "4줄", "파트"], null),
		new("곡 정보 (저작권·번역 줄·코드)", "슬라이드 격자 위 '곡 정보'", ["CCLI", "저작권", "번역", "코드", "밴드"], null),
		new("가사 인쇄", "곡 오른쪽 클릭", ["순서지", "텍스트 저장"], null),
		new("카메라 입력", "미디어 → 공유", ["카메라", "캡처", "가사 얹기"], null),
		new("소품", "미디어 이미지 오른쪽 클릭", ["props", "로고"], null),
		new("영상 연속 재생", "미디어 영상 오른쪽 클릭", [], null),
	];

	/// <summary>
	/// Rows are updated in place by ShowLayers; the list itself is set once.
	/// </summary>
	private void StartLayers() => LayerList.ItemsSource = layerRows;

	private void ShowLayers()
	{
		if (live is null) return;
		var look = live.Look;
		void Add(string key, bool allowed, bool on, string detail)
		{
			// Keys with no row are ignored.
			if (!layerRows.Any(r => r.Key == key)) return;
			var row = layerRows.First(r => r.Key == key);
			row.Allowed = allowed;
			row.Visible = on;
			row.Detail = detail;
		}
		string Trim(string? path) => string.IsNullOrEmpty(path) ? "" : Path.GetFileName(path);
		Add("logo", look.Logo, live.ShowsLogo, live.ShowsLogo ? Trim(live.Logo) : "");
		var left = live.CountdownLeft;
		// Minutes are truncated and the sign is added for overtime. For example, −90 s gives
		// "카운트다운 -1:30", and 125 s gives "2:05".
		Add("clock", look.Clock, live.ShowsClock || left is not null,
			left is TimeSpan span ? $"카운트다운 {(span < TimeSpan.Zero ? "-" : "")}{(int)Math.Abs(span.TotalMinutes)}:{Math.Abs(span.Seconds):00}"
			: live.ShowsClock ? "시계" : "");
		Add("message", look.Message, live.Message is not null, live.Message ?? "");
		Add("props", look.Props, live.Props.Count > 0, live.Props.Count > 0 ? $"{live.Props.Count}개" : "");
		var line = live.LivePosition is not null && !live.IsCleared
			? (live.SentText() ?? "").Trim().Split('\n')[0].Trim()
			: "";
		Add("words", look.Words, live.LivePosition is not null && !live.IsCleared, line);
		Add("media", look.Media, live.Foreground is not null, Trim(live.Foreground?.Path));
		Add("background", look.Background, live.Background is not null, Trim(live.Background?.Path));
		ShowPlaylistMarks();
		ShowLock();
		var hidden = layerRows.Any(r => !r.Allowed) ? Visibility.Visible : Visibility.Collapsed;
		if (ShowAllLayers.Visibility != hidden) ShowAllLayers.Visibility = hidden;

		// 방송 레이어: 저장된 룩 중 지금 켜진 레이어와 정확히 일치하는 것을 콤보에 표시
		var match = LookList.FirstOrDefault(l => l.Layers == live.Look).Name;
		if (Looks.SelectedItem as string != match)
		{
			var keep = filling;
			filling = true;
			Looks.SelectedItem = match; // Looks에 없으면(직접 만든 조합) 선택 해제, 이벤트 없음
			filling = keep;
		}
		var state = live.IsBlack ? Visibility.Visible : Visibility.Collapsed;
		if (BlackPill.Visibility != state) BlackPill.Visibility = state;
		// The default look has all seven layers on; any other combination shows the pill.
		var changed = live.Look != new LiveSession.Layers(true, true, true, true, true, true, true) ? Visibility.Visible : Visibility.Collapsed;
		if (LookPill.Visibility != changed) LookPill.Visibility = changed;
		// With no matching saved look, match is null (the default tuple's Name), shown as "숨김".
		var pill = "룩: " + (match ?? "숨김");
		if (LookPillText.Text != pill)
		{
			LookPillText.Text = pill;
			LookPill.ToolTip = "룩: " + (match ?? "레이어를 숨김") + " — 눌러서 되돌리기";
		}
		var bar = state == Visibility.Visible || changed == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
		if (StateGroup.Visibility != bar) StateGroup.Visibility = bar;
		// A transition of zero or fewer seconds is labelled as a cut.
		var label = live.TransitionSeconds <= 0 ? "컷" : $"{TransitionName(live.TransitionStyle)} · {live.TransitionSeconds:0.#}초";
		if (TransitionChip.Content as string != label) TransitionChip.Content = label;
	}

	private static string TransitionName(string style) =>
		new Dictionary<string, string> { ["dissolve"] = "디졸브", ["rise"] = "올라오기", ["push"] = "밀기", ["zoom"] = "확대" }
		.GetValueOrDefault(style, "디졸브");

	/// <summary>The eye on a row: on means on — "가사" being hidden still shows the words.</summary>
	private void OnLayerEye(object sender, RoutedEventArgs e)
	{
		if (live is null || (sender as FrameworkElement)?.Tag is not LayerRow row) return;
		if (RefusedByLock()) return;
		// The flag is flipped for this one layer. The default arm covers "background" and any
		// unlisted key.
		var on = !row.Allowed;
		live.Look = row.Key switch
		{
			"logo" => live.Look with { Logo = on },
			"clock" => live.Look with { Clock = on },
			"message" => live.Look with { Message = on },
			"props" => live.Look with { Props = on },
			"words" => live.Look with { Words = on },
			"media" => live.Look with { Media = on },
			_ => live.Look with { Background = on },
		};
		KeepLook();
		Send();
	}

	private void OnShowAllLayers(object sender, RoutedEventArgs e)
	{
		if (live is null || RefusedByLock()) return;
		live.Look = new LiveSession.Layers(true, true, true, true, true, true, true);
		KeepLook();
		Send();
	}

	private void OnLookPill(object sender, RoutedEventArgs e) => OnShowAllLayers(sender, e);

	/// <summary>Opens something that may fail on disk; a failure is noted and gives null.</summary>
	private T? Opened<T>(Func<T> open) where T : class
	{
		try
		{
			return open();
		}
		catch (Exception failure) when (failure is EngineException or IOException or UnauthorizedAccessException)
		{
			Fenneza.Diagnostics.AppLog.Note("settings", typeof(T).Name + "를 열지 못함 · " + failure.Message);
			return null;
		}
	}

	/// <summary>The saved looks, or the built-in ones when none are saved.</summary>
	private IReadOnlyList<(string Name, LiveSession.Layers Layers)> LookList
	{
		get
		{
			// A null or empty saved list falls back to the built-in looks.
			if (settings.Looks is not { Count: > 0 } looks) return LiveSession.Looks;
			return [.. looks.Select(l => (l.Name, l.Layers))];
		}
	}

	private void ShowLookList()
	{
		filling = true;
		Looks.ItemsSource = LookList.Select(l => l.Name).ToList();
		// The look matching the screen is preferred, then the remembered name if it is still in
		// the list, else no selection.
		Looks.SelectedItem = LookList.FirstOrDefault(l => live is not null && l.Layers == live.Look).Name
			?? (LookList.Any(l => l.Name == settings.Look) ? settings.Look : null);
		filling = false;
	}

	/// <summary>Keeps the remembered Look in step with what's on screen — setup picks one, then hands control over.</summary>
	private void KeepLook()
	{
		if (live is null) return;
		// "기본" is stored when the screen matches no look.
		var name = LookList.FirstOrDefault(l => l.Layers == live.Look).Name ?? "기본";
		if (settings.Look != name) { settings.Look = name; settings.Save(); }
	}

	private void OnLayerClear(object sender, RoutedEventArgs e)
	{
		if (live is null || (sender as FrameworkElement)?.Tag is not LayerRow row) return;
		switch (row.Key)
		{
			// Each clear only toggles when the layer is on, because the Toggle calls flip state.
			case "logo": if (live.ShowsLogo) live.ToggleLogo(); break;
			case "clock": live.StopCountdown(); if (live.ShowsClock) live.ToggleClock(); break;
			case "message": live.HideMessage(); break;
			case "props": live.ClearProps(); ShowProps(); break;
			case "words": if (!live.IsCleared) live.ToggleClear(); break;
			case "media": live.ClearMedia(); break;
			default: live.SetBackground(null); break;
		}
		Send();
	}

	private void OnTransitionChip(object sender, RoutedEventArgs e)
	{
		if (live is null) return;
		var menu = new ContextMenu { PlacementTarget = TransitionChip, Placement = PlacementMode.Bottom };
		foreach (var (style, label) in new[] { ("dissolve", "디졸브"), ("rise", "올라오기"), ("push", "밀기"), ("zoom", "확대") })
		{
			var item = new MenuItem { Header = label, IsChecked = live.TransitionStyle == style };
			item.Click += (_, _) => { live.TransitionStyle = style; settings.TransitionStyle = style; settings.Save(); ShowLayers(); };
			menu.Items.Add(item);
		}
		menu.Items.Add(new Separator());
		foreach (var seconds in new[] { 0.0, 0.2, 0.3, 0.5, 0.8, 1.0, 1.5, 2.0, 3.0 })
		{
			var item = new MenuItem { Header = seconds == 0 ? "컷 (바로)" : $"{seconds:0.#}초",
				IsChecked = Math.Abs(live.TransitionSeconds - seconds) < 0.05 };
			item.Click += (_, _) => { live.TransitionSeconds = seconds; settings.TransitionSeconds = seconds; settings.Save(); ShowLayers(); };
			menu.Items.Add(item);
		}
		menu.IsOpen = true;
	}

	/// <summary>Uncategorized sinks to the bottom; everything else follows by count, biggest first.</summary>
	private static List<SongEntry> InCategoryOrder(IEnumerable<SongEntry> songs) =>
		songs.GroupBy(s => s.Category ?? "").OrderBy(g => g.Key.Length == 0).ThenByDescending(g => g.Count())
			.SelectMany(g => g).ToList();

	/// <summary>Categories are foldable; single is list mode, so there is no strip to hide.</summary>
	private void GroupSongs(bool grouped)
	{
		Songs.Items.GroupDescriptions.Clear();
		if (grouped) Songs.Items.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
	}

	/// <summary>Opens on search, with one category, or when the user left it open.</summary>
	private void OnCategoryLoaded(object sender, RoutedEventArgs e)
	{
		if (sender is not Expander { DataContext: CollectionViewGroup group }) return;
		// When Groups is null, `<= 1` is false, so only search or a remembered open state opens
		// the group.
		var open = Search.Text.Length > 0 || Songs.Items.Groups?.Count <= 1
			|| openCategories.Contains(group.Name as string ?? "");
		if (((Expander)sender).IsExpanded != open)
		{
			settingCategory = true; // the first drawing is not the user's choice — it would erase it
			((Expander)sender).IsExpanded = open;
			settingCategory = false;
		}
	}

	private void OnCategoryToggled(object sender, RoutedEventArgs e)
	{
		if (settingCategory || sender is not Expander { DataContext: CollectionViewGroup group }) return;
		var name = group.Name as string ?? "";
		if (((Expander)sender).IsExpanded) openCategories.Add(name);
		else openCategories.Remove(name);
	}

	/// <summary>Opens the shelf that holds the entry and scrolls it into view.</summary>
	private void RevealSong(SongEntry entry)
	{
		var category = entry.Category ?? "";
		// Only acts when grouped and the category is still closed.
		if (Songs.Items.GroupDescriptions.Count == 0 || openCategories.Contains(category)) return;
		openCategories.Add(category);
		var keep = Songs.SelectedItem; // regrouping rebuilds the list; keep the choice and where it sits
		var keepFilling = filling;
		filling = true;
		Songs.Items.Refresh();
		Songs.SelectedItem = keep;
		filling = keepFilling;
		// Scrolling waits for Loaded priority, after the refreshed list has laid out.
		_ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
			new Action(() => { if (keep is not null) Songs.ScrollIntoView(keep); }));
	}

	/// <summary>Restarts the wait so the media search runs once typing pauses.</summary>
	private void OnMediaSearchChanged(object sender, TextChangedEventArgs e)
	{
		mediaSearchTimer.Stop();
		mediaSearchTimer.Start();
	}

	private void OnSongHeaderSized(object sender, SizeChangedEventArgs e)
	{
		if (e.WidthChanged && SongToolbar.Children.Count > 0
			&& SongToolbar.Children[0] is FrameworkElement first)
			Fold(SongToolsRight, first, SongHeader.ActualWidth, 1, 2);
	}

	private void OnBinHeaderSized(object sender, SizeChangedEventArgs e)
	{
		if (e.WidthChanged) Fold(BinButtons, BinShelves, BinHeader.ActualWidth, 1, 2);
	}

	/// <summary>One row while everything fits; when it won't, the buttons take a second row under the shelves.</summary>
	private static void Fold(FrameworkElement right, FrameworkElement left, double available, int column, int columns)
	{
		if (available <= 0) return;
		left.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
		right.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
		// Uses an 8 px gap. For example, left 300 + right 200 + 8 = 508 > 500 available, so the
		// buttons stack.
		var stack = left.DesiredSize.Width + right.DesiredSize.Width + 8 > available;
		if (Grid.GetRow(right) == (stack ? 1 : 0)) return;
		// The first move stores the home margin in Tag, and it is restored when unstacking. A
		// non-Thickness Tag is overwritten.
		var home = right.Tag is Thickness t ? t : (Thickness)(right.Tag = right.Margin);
		Grid.SetRow(right, stack ? 1 : 0);
		Grid.SetColumn(right, stack ? 0 : column);
		Grid.SetColumnSpan(right, stack ? columns : 1);
		right.Margin = stack ? new Thickness(0, 6, home.Right, home.Bottom) : home;
	}

	/// <summary>Placeholder thumbnail: near-black checker squares, made once.</summary>
	private static BitmapSource Checkerboard => checkerboard ??= MakeCheckerboard(ThumbnailWidth, ThumbnailHeight);

	private static BitmapSource MakeCheckerboard(int width, int height)
	{
		// Cells are width/32, at least 4 px; a 256-wide image gets 8 px cells.
		var cell = Math.Max(4, (int)Math.Round(width / 32.0));
		var pixels = new byte[width * height * 4];
		for (var y = 0; y < height; y++)
			for (var x = 0; x < width; x++)
			{
				var shade = (byte)((x / cell + y / cell) % 2 == 1 ? 33 : 10);
				var at = (y * width + x) * 4;
				// Bgra32 order is B, G, R, A; equal channels give an opaque gray.
				pixels[at] = pixels[at + 1] = pixels[at + 2] = shade;
				pixels[at + 3] = 255;
			}
		var image = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
		// Frozen so the one shared image can be used from any thread.
		image.Freeze();
		return image;
	}
}

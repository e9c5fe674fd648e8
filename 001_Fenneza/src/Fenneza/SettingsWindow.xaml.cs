/*
 * Copies the settings object's values into the window's controls and builds in code the rows the
 * XAML cannot know in advance: looks, shortcuts, remote phones, stage widgets, group kinds and
 * MIDI pads. OnSave reads every field back, checks numbers against ranges, writes the file and
 * calls the applied callback. A bad field is listed and keeps its old value, and the rest are
 * still saved. Stage layouts, group kinds and pad bindings are changed in their own stores from
 * their handlers and then redrawn from those stores. A null optional callback leaves its button
 * disabled or its section empty.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Midi;
using Microsoft.Win32;

namespace Fenneza;

/// <summary>
/// 설정 창 — 쪽마다 WindowsSettings의 값을 보이고, '저장'에 써서 applied로 알린다. 그룹 종류·스테이지
/// 레이아웃·MIDI 바인딩은 제 저장소에 바로 바뀐다. 여는 쪽은 FENNEZA_SETTINGS_TAB이 고른다.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Key is what the settings store and Label is what the combo shows; the combo's index is used
    /// straight as an index into this array, so the two must stay in the same order.
    /// </summary>
    private static readonly (string Key, string Label)[] TransitionNames =
        [("dissolve", "디졸브"), ("rise", "올라오기"), ("push", "밀기"), ("zoom", "확대")];

    /// <summary>
    /// Needs an entry for every ShortcutAction value: the constructor and OnSave index it for each
    /// value Enum.GetValues returns, so a missing one throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ShortcutAction, string> ActionNames = new()
    {
        [ShortcutAction.Advance] = "다음 슬라이드",
        [ShortcutAction.Retreat] = "이전 슬라이드",
        [ShortcutAction.Blackout] = "블랙",
        [ShortcutAction.ClearAll] = "모두 지우기",
        [ShortcutAction.ClearText] = "가사 지우기",
        [ShortcutAction.ToggleTranslation] = "번역 줄 켜기·끄기",
        [ShortcutAction.MusicDuck] = "음악 줄이기",
        [ShortcutAction.MusicFadeOut] = "음악 페이드아웃",
        [ShortcutAction.DeleteSong] = "곡 지우기",
        [ShortcutAction.DeleteSlides] = "슬라이드 지우기",
        [ShortcutAction.CopySlides] = "슬라이드 복사",
        [ShortcutAction.PasteSlides] = "슬라이드 붙여넣기",
    };

    /// <summary>
    /// Used whole as the combo's items; ShowCountdown selects by a look's Corner string and
    /// CountdownShown casts the selected value back to string.
    /// </summary>
    private static readonly Dictionary<string, string> CornerNames = new()
    {
        ["topLeft"] = "왼쪽 위", ["top"] = "위", ["topRight"] = "오른쪽 위",
        ["left"] = "왼쪽", ["center"] = "가운데", ["right"] = "오른쪽",
        ["bottomLeft"] = "왼쪽 아래", ["bottom"] = "아래", ["bottomRight"] = "오른쪽 아래",
    };

    private static readonly Dictionary<string, string> LabelPlaceNames = new() { ["inline"] = "숫자 옆", ["above"] = "숫자 위", ["below"] = "숫자 아래" };

    private static readonly Dictionary<string, string> ScreenNames = new() { ["both"] = "회중 · 스테이지", ["audience"] = "회중 화면만", ["stage"] = "스테이지만" };

    private readonly WindowsSettings settings;
    private readonly Action applied;
    private readonly MidiControl? pads;
    private readonly Func<IReadOnlyList<string>>? midiDevices;
    private readonly Action<Window>? openFonts;
    private readonly Action<Window>? onRunBackup;
    private readonly Func<string>? onLoadBackups;
    private readonly Func<string, Task<string>>? moveMediaRoot;
    private readonly GroupKinds? groups;
    private readonly StageLayouts? stages;
    private readonly CountdownLook countdown;
    /// <summary>
    /// One row per look, its check boxes in the layer order AddLookRow fixes and OnSave reads back
    /// by position.
    /// </summary>
    private readonly List<(string Name, CheckBox[] Layers)> looks = [];
    /// <summary>
    /// The looks as first shown; OnSave compares against them so settings.Looks is written only
    /// when a box was changed.
    /// </summary>
    private readonly IReadOnlyList<(string Name, LiveSession.Layers Layers)> shownLooks;
    private readonly Dictionary<ShortcutAction, TextBox> shortcutBoxes = [];
    /// <summary>
    /// A working copy of the saved tokens: forgetting a phone removes it here, and OnSave writes
    /// the list back.
    /// </summary>
    private readonly List<string> tokens;
    private readonly Dictionary<string, string> phoneNames;

    public SettingsWindow(WindowsSettings settings, Action applied, MidiControl? pads = null,
        Func<IReadOnlyList<string>>? midiDevices = null, Action<Window>? openFonts = null,
        Action<Window>? onRunBackup = null, Func<string>? onLoadBackups = null,
        IReadOnlyList<TemplateInfo>? templates = null, Func<string, Task<string>>? moveMediaRoot = null,
        GroupKinds? groups = null, StageLayouts? stages = null,
        Func<(string Song, string Slide, string Title, int Number)?>? shownSlide = null,
        Func<IReadOnlyList<(string Id, string Name)>>? macroChoices = null)
    {
        // Must come first, since every named control used below is created by it.
        InitializeComponent();
        this.settings = settings;
        this.applied = applied;
        this.pads = pads;
        this.midiDevices = midiDevices;
        this.openFonts = openFonts;
        this.onRunBackup = onRunBackup;
        this.onLoadBackups = onLoadBackups;
        this.moveMediaRoot = moveMediaRoot;
        this.groups = groups;
        this.stages = stages;

        // 일반
        ServiceTimer.IsChecked = settings.ServiceTimer;
        TimelineOn.IsChecked = settings.TimelineOn;
        PreviewMode.IsChecked = settings.PreviewMode;
        CountdownLabel.Text = settings.ServiceCountdownLabel;
        // The saved look, made sane, is the base CountdownShown copies with `with`, so fields this
        // page has no control for keep their saved values.
        countdown = CountdownLook.Sane(settings.ServiceCountdownLook);
        CountdownCorner.ItemsSource = CornerNames;
        CountdownLabelPlace.ItemsSource = LabelPlaceNames;
        CountdownScreens.ItemsSource = ScreenNames;
        // The saved warning is appended and duplicates dropped, so a saved value the fixed choices
        // lack can still be selected; one already in the list appears once. Zero reads as no
        // warning.
        CountdownWarn.ItemsSource = CountdownLook.WarnChoices.Append(countdown.WarnSeconds).Distinct()
            .Select(seconds => new KeyValuePair<int, string>(seconds, seconds == 0 ? "경고 없음" : $"{seconds}초 전부터")).ToList();
        ShowCountdown(countdown);
        // 0이 되면: 없음 · 저장된 것 · 지금 띄운 슬라이드 · 매크로마다
        List<CountdownLook> zeros = [new(), countdown];
        if (shownSlide?.Invoke() is { } slide)
            zeros.Add(new() { ZeroAction = "slide", ZeroPath = slide.Song, ZeroSlideId = slide.Slide, ZeroTitle = slide.Title, ZeroNumber = slide.Number });
        zeros.AddRange((macroChoices?.Invoke() ?? []).Select(m => new CountdownLook { ZeroAction = "macro", ZeroMacroId = m.Id, ZeroMacroName = m.Name }));
        // DistinctBy keeps the first of entries with the same action, path, slide and macro, so a
        // choice equal to the saved one is not offered twice.
        CountdownZero.ItemsSource = zeros.DistinctBy(z => (z.ZeroAction, z.ZeroPath, z.ZeroSlideId, z.ZeroMacroId)).ToList();
        CountdownZero.SelectedIndex = countdown.ZeroAction == "none" ? 0 : 1;

        // 출력
        shownLooks = settings.Looks is { Count: > 0 } saved ? [.. saved.Select(l => (l.Name, l.Layers))] : LiveSession.Looks;
        foreach (var (name, layers) in shownLooks) AddLookRow(name, layers);
        Transition.ItemsSource = TransitionNames.Select(t => t.Label).ToList();
        // FindIndex gives -1 for a style not in the list; Max turns that into 0, the first style.
        Transition.SelectedIndex = Math.Max(0, Array.FindIndex(TransitionNames, t => t.Key == settings.TransitionStyle));
        // Invariant culture so the decimal point matches what OnSave parses; for example 0.5 shows
        // as "0.5" and 1.0 as "1".
        TransitionSeconds.Text = settings.TransitionSeconds.ToString("0.##", CultureInfo.InvariantCulture);
        MaskTop.Text = Number(settings.MaskTop);
        MaskBottom.Text = Number(settings.MaskBottom);
        MaskLeft.Text = Number(settings.MaskLeft);
        MaskRight.Text = Number(settings.MaskRight);
        Choices(BroadcastKey, ["green", "black"], settings.BroadcastKey);
        Choices(BroadcastPosition, ["bottom", "top"], settings.BroadcastPosition);
        Choices(BroadcastSize, ["small", "medium", "large"], settings.BroadcastSize);
        // These two entries are always offered; if the native engine is missing or fails, the list
        // stays at just them.
        List<Engine.EngineSession.SoundOutput> outputs = [new("default", "시스템 기본", true), new("off", "끄기", false)];
        try { outputs.AddRange(Engine.EngineSession.SoundOutputs()); }
        catch (Exception x) when (x is Engine.EngineException or DllNotFoundException or EntryPointNotFoundException) { }
        Sound.ItemsSource = outputs;
        Sound.SelectedValue = settings.Sound;
        LoudnessMatch.IsChecked = settings.LoudnessMatch;

        // 리모컨
        RemoteOn.IsChecked = settings.RemoteOn;
        RemotePin.Text = settings.RemotePin ?? "";
        ControlOn.IsChecked = settings.ControlOn;
        ControlPort.Text = settings.ControlPort.ToString(CultureInfo.InvariantCulture);
        tokens = [.. settings.RemoteTokens];
        phoneNames = new(settings.RemotePhoneNames);
        ShowPhones();
        // Built from the saved port, not the port box, so an edited port shows only after saving
        // and reopening.
        RemoteAddresses.Text = string.Join("\n", Fenneza.Remote.ControlServer.LocalAddresses().Select(address => $"http://{address}:{settings.ControlPort}/"))
            + (settings.ControlKey is { } controlKey ? "\n주소창 동작 열쇠: " + controlKey : "");

        // 유튜브 라이브
        StreamKeyNote.Text = string.IsNullOrEmpty(CredentialStore.Read(StreamKeyTarget)) ? "스트림 키가 없습니다" : "저장된 키가 있습니다 — 바꿀 때만 넣으세요";
        Choices(StreamQuality, ["hd1080", "hd720"], settings.StreamQuality);
        List<Engine.EngineSession.SoundInput> inputs = [new("none", "없음 (음악 · 영상 소리만)", 0, false), new("default", "시스템 기본 입력", 2, true)];
        try { inputs.AddRange(Engine.EngineSession.SoundInputs()); }
        catch (Exception x) when (x is Engine.EngineException or DllNotFoundException or EntryPointNotFoundException) { }
        StreamInput.ItemsSource = inputs;
        StreamInput.SelectedValue = settings.StreamInput;
        StreamInputLevel.Text = Number(settings.StreamInputLevel);
        StreamClipLevel.Text = Number(settings.StreamClipLevel);

        // 단축키
        foreach (var action in Enum.GetValues<ShortcutAction>())
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // Each box shows the action's current keys, as a comma-separated list that OnSave
            // splits again.
            var box = new TextBox { Text = Shortcuts.KeysOf(action, settings.Shortcuts), Width = 220, Padding = new Thickness(4, 2, 4, 2) };
            // Docked right and added before the label, so the label takes the rest of the row.
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box);
            row.Children.Add(new TextBlock { Text = ActionNames[action], VerticalAlignment = VerticalAlignment.Center });
            ShortcutRows.Children.Add(row);
            shortcutBoxes[action] = box;
        }

        // 스테이지 · 그룹
        ShowStages();
        // Kinds are offered only when there is a layout store to add widgets to.
        if (stages is not null) StageKind.ItemsSource = StageLayouts.Kinds.Select(k => new KeyValuePair<string, string>(k.Name, k.Label)).ToList();
        StageKind.SelectedIndex = 0;
        ShowGroups();

        // 파일
        MediaRoot.Text = AppPaths.Root;
        MoveRoot.IsEnabled = moveMediaRoot is not null;
        DefaultTemplate.ItemsSource = templates ?? [];
        DefaultTemplate.SelectedValue = settings.DefaultTemplate;
        Fonts.IsEnabled = openFonts is not null;
        BackupButton.IsEnabled = onRunBackup is not null;
        BackupText.Text = onLoadBackups?.Invoke() ?? "";

        // MIDI
        MidiOn.IsChecked = settings.MidiOn;
        var devices = midiDevices?.Invoke() ?? [];
        MidiDevices.Text = devices.Count > 0 ? "장치: " + string.Join(", ", devices) : "연결된 MIDI 장치가 없습니다";
        MidiAdd.IsEnabled = pads is not null;
        // Both events redraw the pad rows; the handlers are removed on close and any learning is
        // cancelled, so the pad store does not keep calling a closed window.
        if (pads is not null)
        {
            pads.Changed += OnPadsChanged;
            pads.Heard += OnPadsChanged;
            Closed += (_, _) => { pads.Changed -= OnPadsChanged; pads.Heard -= OnPadsChanged; pads.Learning = null; };
        }
        ShowPads();

        var page = Environment.GetEnvironmentVariable("FENNEZA_SETTINGS_TAB");
        // The page whose Tag matches the environment value; when it is unset or matches nothing,
        // the first page.
        Pages.SelectedItem = Pages.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag as string == page) ?? Pages.Items[0];
        // Saving still runs in this case; the text only tells the operator why changes will not
        // last.
        if (settings.ReadOnly) Said.Text = "설정 파일을 읽지 못해 이번에는 저장하지 않습니다: " + settings.Problem;
    }

    /// 유튜브 스트림 키가 자격 증명 관리자에 있는 이름 — 송출 단추가 같은 이름으로 읽는다.
    private const string StreamKeyTarget = "Fenneza 유튜브 스트림 키";

    /// <summary>
    /// Invariant, up to three decimals: 0.125 gives "0.125", 2.0 gives "2".
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static void Choices(ComboBox box, string[] values, string chosen)
    {
        // For example values [green, black] with "blue" saved give [green, black, blue] with blue
        // selected, so OnSave writes blue back unchanged.
        box.ItemsSource = values.Contains(chosen) ? values : [.. values, chosen]; // a value this list lacks is kept
        box.SelectedItem = chosen;
    }

    private void ShowCountdown(CountdownLook look)
    {
        CountdownCorner.SelectedValue = look.Corner;
        CountdownSize.Text = Number(look.Size);
        CountdownLabelPlace.SelectedValue = look.LabelPlace;
        CountdownEndText.Text = look.EndText;
        CountdownWarn.SelectedValue = look.WarnSeconds;
        CountdownScreens.SelectedValue = look.Screens;
        // The big button is disabled while the look is already the big one.
        CountdownBig.IsEnabled = !look.IsBig;
    }

    /// The service countdown's look as the fields have it, with the zero action chosen.
    private CountdownLook CountdownShown(double size)
    {
        // No selection gives a fresh look, whose zero fields replace the saved ones.
        var zero = CountdownZero.SelectedItem as CountdownLook ?? new();
        return countdown with
        {
            Corner = (string)CountdownCorner.SelectedValue, Size = size, LabelPlace = (string)CountdownLabelPlace.SelectedValue,
            EndText = CountdownEndText.Text, WarnSeconds = (int)CountdownWarn.SelectedValue, Screens = (string)CountdownScreens.SelectedValue,
            ZeroAction = zero.ZeroAction, ZeroPath = zero.ZeroPath, ZeroSlideId = zero.ZeroSlideId, ZeroNumber = zero.ZeroNumber,
            ZeroTitle = zero.ZeroTitle, ZeroMacroId = zero.ZeroMacroId, ZeroMacroName = zero.ZeroMacroName,
        };
    }

    /// <summary>
    /// Both presets start from what the fields show now and only refill the fields; nothing is kept
    /// until OnSave reads them back.
    /// </summary>
    private void OnCountdownCorner(object sender, RoutedEventArgs e) => ShowCountdown(CountdownLook.InCorner(CountdownShown(countdown.Size)));

    private void OnCountdownBig(object sender, RoutedEventArgs e) => ShowCountdown(CountdownLook.Big(CountdownShown(countdown.Size)));

    private void AddLookRow(string name, LiveSession.Layers layers)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        row.Children.Add(new TextBlock { Text = name, Width = 110, VerticalAlignment = VerticalAlignment.Center });
        // The order here and in labels must match the argument order OnSave passes to the Layers
        // constructor, on[0] to on[6].
        bool[] on = [layers.Background, layers.Media, layers.Words, layers.Props, layers.Message, layers.Clock, layers.Logo];
        string[] labels = ["배경", "미디어", "가사", "소품", "공지", "시계", "로고"];
        var boxes = on.Select((value, k) => new CheckBox { IsChecked = value, Content = labels[k], Margin = new Thickness(0, 0, 8, 0) }).ToArray();
        foreach (var box in boxes) row.Children.Add(box);
        LookRows.Children.Add(row);
        looks.Add((name, boxes));
    }

    private void ShowPhones()
    {
        Phones.Children.Clear();
        foreach (var token in tokens)
        {
            // A token's second part, when it has one, is the phone's hash, used for its name and
            // for forgetting it; a token without colons is its own hash.
            var parts = token.Split(':');
            var hash = parts.Length > 1 ? parts[1] : token;
            // A third part that parses as a number is Unix seconds, shown as the local month and
            // day the phone was last seen.
            var seen = parts.Length > 2 && long.TryParse(parts[2], out var at)
                ? " · " + DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime().ToString("M월 d일") : "";
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var forget = new Button { Content = "잊기", Padding = new Thickness(8, 1, 8, 1) };
            // Forgetting acts on the main window at once, but the token and name lists reach the
            // settings only at save; the rows are then redrawn.
            forget.Click += (_, _) => { (Owner as MainWindow)?.ForgetPhone(hash); tokens.Remove(token); phoneNames.Remove(hash); ShowPhones(); };
            DockPanel.SetDock(forget, Dock.Right);
            row.Children.Add(forget);
            row.Children.Add(new TextBlock { Text = phoneNames.GetValueOrDefault(hash, "이름 없는 휴대폰") + seen, VerticalAlignment = VerticalAlignment.Center });
            Phones.Children.Add(row);
        }
        if (tokens.Count == 0) Phones.Children.Add(new TextBlock { Text = "없음" });
    }

    private void ShowStages()
    {
        // Read before the items are replaced, so the same layout is reselected by Id; otherwise
        // the saved layout, otherwise the first.
        var shown = StageLayoutList.SelectedItem as StageLayoutDef;
        StageLayoutList.ItemsSource = stages?.Layouts.ToList() ?? [];
        StageLayoutList.SelectedItem = stages?.Find(shown?.Id ?? settings.StageLayoutId ?? "") ?? stages?.Layouts.FirstOrDefault();
        StageLayoutList.IsEnabled = stages is not null;
    }

    private void OnStageChosen(object sender, SelectionChangedEventArgs e)
    {
        var layout = StageLayoutList.SelectedItem as StageLayoutDef;
        var overlapping = layout?.Overlapping ?? [];
        // The widgets are listed in layout order, so the list's index is also the index into
        // layout.Widgets that the move and remove handlers use.
        StageWidgets.ItemsSource = layout?.Widgets.Select(w => $"{StageLayouts.Label(w.Kind)} · {w.Frame.Column}, {w.Frame.Row} · {w.Frame.Width}×{w.Frame.Height}"
            + (overlapping.Contains(w.Id) ? " · 겹침" : "")).ToList() ?? [];
    }

    private void OnStageWidgetChosen(object sender, SelectionChangedEventArgs e)
    {
        if (StageLayoutList.SelectedItem is not StageLayoutDef layout || StageWidgets.SelectedIndex < 0) return;
        // Fills the four cell boxes so the move button starts from the widget's current frame.
        var frame = layout.Widgets[StageWidgets.SelectedIndex].Frame;
        (StageColumn.Text, StageRow.Text, StageWidth.Text, StageHeight.Text) = ($"{frame.Column}", $"{frame.Row}", $"{frame.Width}", $"{frame.Height}");
    }

    /// The chosen layout saved with its widgets edited, the widget at <paramref name="chosen"/> picked.
    private void StageEdited(StageLayoutDef layout, List<StageWidget> widgets, int chosen)
    {
        // Callers check stages first. The store is updated at once; after redrawing, the chosen
        // index is capped at the last widget, so removing the last of three (index 2) selects
        // index 1, and removing the only one selects none.
        stages!.Update(layout with { Widgets = widgets });
        Said.Text = "";
        ShowStages();
        StageWidgets.SelectedIndex = Math.Min(chosen, widgets.Count - 1);
    }

    private void OnStageWidgetAdd(object sender, RoutedEventArgs e)
    {
        if (stages is null || StageLayoutList.SelectedItem is not StageLayoutDef layout || StageKind.SelectedValue is not string kind) return;
        // The new widget is appended, so its index is the old count.
        StageEdited(layout, [.. layout.Widgets, StageLayouts.Placed(layout, kind)], layout.Widgets.Count);
    }

    private void OnStageWidgetRemove(object sender, RoutedEventArgs e)
    {
        if (stages is null || StageLayoutList.SelectedItem is not StageLayoutDef layout || StageWidgets.SelectedIndex is not (>= 0 and var at)) return;
        StageEdited(layout, [.. layout.Widgets.Where((_, i) => i != at)], at);
    }

    private void OnStageWidgetMove(object sender, RoutedEventArgs e)
    {
        if (stages is null || StageLayoutList.SelectedItem is not StageLayoutDef layout || StageWidgets.SelectedIndex is not (>= 0 and var at)) return;
        // A number inside the given range, or null; trimmed text that does not parse also gives
        // null.
        static int? Cell(TextBox box, int low, int high) => int.TryParse(box.Text.Trim(), out var n) && n >= low && n <= high ? n : null;
        // The || order guarantees column and row are read before width and height, whose upper
        // limits are what the grid leaves from that cell, so a widget never reaches past the right
        // or bottom edge.
        if (Cell(StageColumn, 0, StageLayouts.Columns - 1) is not { } column || Cell(StageRow, 0, StageLayouts.Rows - 1) is not { } row
            || Cell(StageWidth, 1, StageLayouts.Columns - column) is not { } width || Cell(StageHeight, 1, StageLayouts.Rows - row) is not { } height)
        {
            Said.Text = $"칸은 {StageLayouts.Columns}×{StageLayouts.Rows} 격자 안의 숫자로 넣습니다";
            return;
        }
        List<StageWidget> widgets = [.. layout.Widgets];
        widgets[at] = widgets[at] with { Frame = new(column, row, width, height) };
        StageEdited(layout, widgets, at);
    }

    private void OnStageDuplicate(object sender, RoutedEventArgs e)
    {
        if (stages is null || StageLayoutList.SelectedItem is not StageLayoutDef layout) return;
        // The copy is made in the store, then selected by Id once the list is rebuilt.
        var copy = stages.Duplicate(layout, layout.Name + " 사본");
        ShowStages();
        StageLayoutList.SelectedItem = stages.Find(copy.Id);
    }

    private void OnStageDelete(object sender, RoutedEventArgs e)
    {
        if (stages is null || StageLayoutList.SelectedItem is not StageLayoutDef layout) return;
        // Delete returns false when the store refuses; selection is cleared either way, so
        // ShowStages falls back to the saved layout or the first.
        if (!stages.Delete(layout.Id)) Said.Text = "이 레이아웃은 지울 수 없습니다";
        StageLayoutList.SelectedItem = null;
        ShowStages();
    }

    private void OnStageReset(object sender, RoutedEventArgs e)
    {
        // Does nothing without a store; the list is redrawn in both cases.
        stages?.ResetToPresets();
        ShowStages();
    }

    private void ShowGroups(int chosen = -1)
    {
        GroupList.ItemsSource = groups?.Kinds.ToList() ?? [];
        // The default -1 selects nothing; after a removal Min caps the index, so removing the
        // fifth of five selects the new last, index 3.
        GroupList.SelectedIndex = Math.Min(chosen, GroupList.Items.Count - 1);
    }

    private void OnGroupChosen(object sender, SelectionChangedEventArgs e) =>
        GroupName.Text = (GroupList.SelectedItem as GroupKind)?.Name ?? "";

    private void OnGroupRename(object sender, RoutedEventArgs e)
    {
        if (groups is null || GroupList.SelectedIndex < 0) return;
        var at = GroupList.SelectedIndex;
        // Rename and Remove return a message to show, or null when there is none.
        Said.Text = groups.Rename(at, GroupName.Text.Trim()) ?? "";
        ShowGroups(at);
    }

    private void OnGroupAdd(object sender, RoutedEventArgs e)
    {
        if (groups is null) return;
        groups.AddNew();
        ShowGroups(groups.Kinds.Count - 1);
    }

    private void OnGroupRemove(object sender, RoutedEventArgs e)
    {
        if (groups is null || GroupList.SelectedIndex < 0) return;
        var at = GroupList.SelectedIndex;
        Said.Text = groups.Remove(at) ?? "";
        ShowGroups(at);
    }

    private void OnGroupUp(object sender, RoutedEventArgs e) => MoveGroup(-1);

    private void OnGroupDown(object sender, RoutedEventArgs e) => MoveGroup(1);

    private void MoveGroup(int by)
    {
        if (groups is null || GroupList.SelectedIndex < 0) return;
        var at = GroupList.SelectedIndex;
        groups.Move(at, by);
        // Clamped so the selection follows the group and stays in range at either end: moving the
        // first up keeps index 0.
        ShowGroups(Math.Clamp(at + by, 0, groups.Kinds.Count - 1));
    }

    private void OnGroupReset(object sender, RoutedEventArgs e)
    {
        groups?.Reset();
        ShowGroups();
    }

    /// <summary>
    /// The button is off while the move runs and comes back even if it throws; the message the move
    /// returns is shown, and the root is re-read because the move may have changed it.
    /// </summary>
    private async void OnMoveRoot(object sender, RoutedEventArgs e)
    {
        if (moveMediaRoot is null) return;
        var dialog = new OpenFolderDialog { Title = "미디어를 옮길 폴더" };
        if (dialog.ShowDialog(this) != true) return;
        MoveRoot.IsEnabled = false;
        Said.Text = "옮기는 중…";
        try { Said.Text = await moveMediaRoot(dialog.FolderName); }
        finally { MoveRoot.IsEnabled = true; }
        MediaRoot.Text = AppPaths.Root;
    }

    private void OnFonts(object sender, RoutedEventArgs e) => openFonts?.Invoke(this);

    private void OnBackup(object sender, RoutedEventArgs e)
    {
        onRunBackup?.Invoke(this);
        // Re-read so the list includes the backup just made.
        BackupText.Text = onLoadBackups?.Invoke() ?? "";
    }

    /// <summary>
    /// The redraw is queued on the window's dispatcher, so it runs on the UI thread whichever
    /// thread raised the pad event.
    /// </summary>
    private void OnPadsChanged() => Dispatcher.BeginInvoke(ShowPads);

    private void ShowPads()
    {
        MidiRows.Children.Clear();
        if (pads is null) return;
        // Walks a copy of the bindings; each row's remove and action handlers call the store,
        // whose Changed event rebuilds all rows.
        foreach (var binding in pads.Bindings.ToList())
        {
            var id = binding.Id;
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var remove = new Button { Content = "지우기", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(6, 0, 0, 0) };
            remove.Click += (_, _) => pads.Remove(id);
            var action = new ComboBox
            {
                Width = 200, DisplayMemberPath = "Value", SelectedValuePath = "Key",
                ItemsSource = MidiControl.Actions.Select(a => new KeyValuePair<string, string>(a.Path, a.Label)).ToList(),
                SelectedValue = binding.Action,
            };
            // Set only when the choice differs from the bound action, so reselecting the same
            // action writes nothing.
            action.SelectionChanged += (_, _) => { if (action.SelectedValue is string path && path != binding.Action) pads.SetAction(id, path); };
            DockPanel.SetDock(remove, Dock.Right);
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(action);
            // The binding being learned shows a prompt; the others show their trigger, or a word
            // for none.
            var heard = pads.Learning == id ? "배우는 중… 패드를 누릅니다" : binding.Trigger?.Label ?? "없음";
            row.Children.Add(new TextBlock { Text = heard, VerticalAlignment = VerticalAlignment.Center });
            MidiRows.Children.Add(row);
        }
    }

    private void OnMidiAdd(object sender, RoutedEventArgs e) => pads?.Add();

    private void OnPage(object sender, SelectionChangedEventArgs e)
    {
        // Clearing a search raises OnSearch, which shows the page when the text is empty, so the
        // page is shown once on either path.
        if (SettingsSearch.Text.Length > 0) SettingsSearch.Text = "";
        else ShowPage();
    }

    private void ShowPage()
    {
        var page = (Pages.SelectedItem as ListBoxItem)?.Tag as string;
        foreach (var pane in Panes.Children.OfType<StackPanel>())
        {
            pane.Visibility = pane.Tag as string == page ? Visibility.Visible : Visibility.Collapsed;
            // Makes visible again any setting a search had hidden.
            foreach (UIElement part in pane.Children) part.Visibility = Visibility.Visible;
        }
        PaneScroll.ScrollToTop();
    }

    /// <summary>While something is typed, every page shows only the settings whose words hold it.</summary>
    private void OnSearch(object sender, TextChangedEventArgs e)
    {
        var typed = SettingsSearch.Text.Trim();
        if (typed.Length == 0) { ShowPage(); return; }
        foreach (var pane in Panes.Children.OfType<StackPanel>())
        {
            var any = false;
            // The first child of each pane is never matched; it stays visible whenever its pane is
            // shown.
            foreach (var part in pane.Children.OfType<FrameworkElement>().Skip(1))
            {
                var hit = Words(part).Contains(typed, StringComparison.CurrentCultureIgnoreCase);
                part.Visibility = hit ? Visibility.Visible : Visibility.Collapsed;
                any |= hit;
            }
            // A page with no match is hidden whole, so a search shows the hits of every page
            // together.
            pane.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        }
        PaneScroll.ScrollToTop();
    }

    /// <summary>
    /// Text blocks give their text; buttons and check boxes with string content give it plus their
    /// tooltip; panels join their children. Any other element gives nothing and matches only
    /// through a label beside it in the same panel.
    /// </summary>
    private static string Words(object element) => element switch
    {
        TextBlock text => text.Text,
        ContentControl { Content: string content } control => content + " " + control.ToolTip,
        Panel panel => string.Join(" ", panel.Children.OfType<object>().Select(Words)),
        _ => "",
    };

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var problems = new List<string>();
        // A value in [low, high] or null; each failure adds one problem, and the caller then keeps
        // the old setting.
        double? Read(TextBox box, double low, double high)
        {
            if (double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= low && value <= high)
                return value;
            // double.MaxValue marks the checks that only need a number of 0 or more, so they get
            // the shorter message.
            problems.Add(high == double.MaxValue ? $"'{box.Text}'는 0 이상의 숫자가 아닙니다" : $"'{box.Text}'는 {low}~{high} 사이 숫자가 아닙니다");
            return null;
        }

        settings.ServiceTimer = ServiceTimer.IsChecked == true;
        settings.TimelineOn = TimelineOn.IsChecked == true;
        settings.PreviewMode = PreviewMode.IsChecked == true;
        // A blank label is ignored and the previous one kept.
        if (CountdownLabel.Text.Trim().Length > 0) settings.ServiceCountdownLabel = CountdownLabel.Text.Trim();
        // A size outside 0.04 to 0.35, say 0.5, is listed as a problem and the saved size is kept.
        settings.ServiceCountdownLook = CountdownShown(Read(CountdownSize, 0.04, 0.35) ?? countdown.Size);

        var edited = looks.Select(l =>
        {
            var on = l.Layers.Select(b => b.IsChecked == true).ToArray();
            return (l.Name, Layers: new LiveSession.Layers(on[0], on[1], on[2], on[3], on[4], on[5], on[6]));
        }).ToList();
        if (!edited.SequenceEqual(shownLooks)) settings.Looks = [.. edited.Select(l => new SavedLook(l.Name, l.Layers))];
        // Max guards against no selection by falling back to the first style.
        settings.TransitionStyle = TransitionNames[Math.Max(0, Transition.SelectedIndex)].Key;
        if (Read(TransitionSeconds, 0, double.MaxValue) is { } seconds) settings.TransitionSeconds = seconds;
        if (Read(MaskTop, 0, double.MaxValue) is { } top) settings.MaskTop = top;
        if (Read(MaskBottom, 0, double.MaxValue) is { } bottom) settings.MaskBottom = bottom;
        if (Read(MaskLeft, 0, double.MaxValue) is { } left) settings.MaskLeft = left;
        if (Read(MaskRight, 0, double.MaxValue) is { } right) settings.MaskRight = right;
        // The casts rely on Choices having put the saved value among the items and selected it.
        settings.BroadcastKey = (string)BroadcastKey.SelectedItem;
        settings.BroadcastPosition = (string)BroadcastPosition.SelectedItem;
        settings.BroadcastSize = (string)BroadcastSize.SelectedItem;
        if (Sound.SelectedValue is string sound) settings.Sound = sound;
        settings.LoudnessMatch = LoudnessMatch.IsChecked == true;

        settings.RemoteOn = RemoteOn.IsChecked == true;
        settings.RemotePin = RemotePin.Text.Trim() is { Length: > 0 } pin ? pin : null;
        settings.ControlOn = ControlOn.IsChecked == true;
        // The port is read as a number in 1 to 65535 and cast to int.
        if (Read(ControlPort, 1, 65535) is { } port) settings.ControlPort = (int)port;
        settings.RemoteTokens = tokens;
        settings.RemotePhoneNames = phoneNames;

        // The key goes to the credential store, not the settings file; an empty box leaves the
        // stored key as it is.
        if (StreamKey.Password.Trim() is { Length: > 0 } key && !CredentialStore.Write(StreamKeyTarget, key))
            problems.Add("스트림 키를 저장하지 못했습니다");
        settings.StreamQuality = (string)StreamQuality.SelectedItem;
        if (StreamInput.SelectedValue is string input) settings.StreamInput = input;
        if (Read(StreamInputLevel, 0, 1) is { } inputLevel) settings.StreamInputLevel = inputLevel;
        if (Read(StreamClipLevel, 0, 1) is { } clipLevel) settings.StreamClipLevel = clipLevel;

        foreach (var (action, box) in shortcutBoxes)
        {
            // Splitting and joining again normalizes the spacing: "Ctrl+A ,  F5" becomes "Ctrl+A,
            // F5".
            var keys = string.Join(", ", box.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // If any key in the list fails to parse, the action is skipped and keeps its saved
            // keys.
            if (keys.Split(", ", StringSplitOptions.RemoveEmptyEntries).Any(k => Shortcuts.Parse(k) is null))
            {
                problems.Add($"{ActionNames[action]}: '{box.Text}'를 키로 읽지 못했습니다");
                continue;
            }
            // A list equal to the default is removed rather than stored, so the entry stays absent
            // and only keys that differ from the defaults are saved.
            if (keys == Shortcuts.Defaults[action]) settings.Shortcuts.Remove(action.ToString());
            else settings.Shortcuts[action.ToString()] = keys;
        }

        if (StageLayoutList.SelectedItem is StageLayoutDef stage) settings.StageLayoutId = stage.Id;
        if (DefaultTemplate.SelectedValue is string template) settings.DefaultTemplate = template;
        settings.MidiOn = MidiOn.IsChecked == true;

        // Applied runs even when the write fails, so the running program uses the new values for
        // this session.
        var saved = settings.Save();
        applied();
        if (!saved) problems.Add("설정 파일에 쓰지 못했습니다 — 이번 실행 동안만 유지됩니다");
        // With any problem the window stays open and lists them all; it closes only after a clean
        // save.
        if (problems.Count > 0)
        {
            Said.Text = string.Join(" · ", problems);
            return;
        }
        Close();
    }
}

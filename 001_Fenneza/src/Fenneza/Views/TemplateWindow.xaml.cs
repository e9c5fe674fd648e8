/*
 * Edits the library's text templates as JSON objects. The stored copy sits in kept, and a deep
 * clone in draft takes every change made through the form. Each change ends in Changed, which
 * compares canonical strings of draft and kept to enable saving, then asks the engine to render
 * the open song with draft applied into a bitmap, with draft's box drawn as an outline on top.
 * Picking another template, adding one or closing first runs Settle, which flushes half-typed text
 * boxes and asks whether to save. The window also finds slides whose text boxes were placed by
 * hand and can return them all to template placement. The public flags tell the caller afterward
 * what changed.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Text;

namespace Fenneza;

public partial class TemplateWindow : Window
{
    /// <summary>
    /// Set whenever a library write succeeds (save, add, rename, overwrite, delete, default change)
    /// and never cleared, so the caller can reload after the window closes.
    /// </summary>
    public bool Edited { get; private set; }

    /// <summary>
    /// Holds what SetDefaultTemplate returned for the last default change. That can be null, so
    /// DefaultChanged tells "never changed" apart from a null result.
    /// </summary>
    public string? DefaultChosen { get; private set; }

    public bool DefaultChanged { get; private set; }

    // 손으로 옮겨 박은 자리를 템플릿 위치로 되돌렸으면 참
    public bool PlacesReset { get; private set; }

    private readonly SongLibrary library;
    private readonly EngineSession engine;
    /// <summary>
    /// Null when no song is open. Then previews, the hand-placed count and the box estimate are all
    /// skipped.
    /// </summary>
    private readonly string? songPath;
    /// <summary>
    /// Id of the template the open song uses. Its row is marked Worn, and it is the first template
    /// loaded if it still exists.
    /// </summary>
    private readonly string? songTemplate;
    /// <summary>
    /// A mixed list: font names as strings, a disabled Separator between installed and imported
    /// names when both groups exist, and any unknown name from a template inserted at the front.
    /// Code that needs names filters with OfType&lt;string&gt;.
    /// </summary>
    private readonly List<object> fonts;
    /// <summary>
    /// Replaced by the list each library write returns, so rows are rebuilt from the library's
    /// latest answer.
    /// </summary>
    private IReadOnlyList<TemplateInfo> templates;

    // 편집 중인 초안과 디스크에 있는 것 — 다르면 저장 안 한 변경
    private JsonObject draft = new();
    /// <summary>
    /// The last loaded or saved copy. After Edit or Save, draft is a deep clone of it, so form
    /// edits never touch it until they are saved.
    /// </summary>
    private JsonObject kept = new();

    /// <summary>
    /// True while code itself fills controls, so handlers that would write back into draft or
    /// re-render return early. It starts true so events raised during construction are ignored.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Guards the slider handler from Pair while code moves a slider to match its text box, so the
    /// value is not rounded and committed a second time.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Set while Fill rebuilds the list, so the resulting SelectionChanged is not taken as the user
    /// picking a template.
    /// </summary>
    private bool listing;
    /// <summary>
    /// Flush actions for text boxes that commit only on focus loss or Enter. CommitPending runs
    /// them before dirty checks, so a typed but unconfirmed value is not lost.
    /// </summary>
    private readonly List<Action> commits = [];

    // 오른쪽 미리보기 그림
    private WriteableBitmap? picture;

    // 미리보기 시트의 slide.size — 글 상자 윤곽을 그림에 맞춘다
    private double[]? documentSize;

    /// <summary>
    /// One list row. Default mirrors the library flag, and Worn marks the template the open song
    /// uses.
    /// </summary>
    private sealed record Row(string Id, string Name, bool Default, bool Worn);

    /// <summary>
    /// Order matters here. Controls are wired while loading is still true, the list is filled,
    /// loading is cleared, and only then is the first template loaded, so its ShowDraft ends with a
    /// real Changed and preview.
    /// </summary>
    public TemplateWindow(SongLibrary library, EngineSession engine, string? songPath, string? songTemplate)
    {
        InitializeComponent();
        this.library = library;
        this.engine = engine;
        this.songPath = songPath;
        this.songTemplate = songTemplate;

        templates = library.Templates();

        var (installed, imported) = library.Fonts();
        fonts = [.. installed];
        // The separator goes in only when both groups are non-empty, so a single group never shows
        // a stray divider.
        if (installed.Count > 0 && imported.Count > 0)
        {
            fonts.Add(new Separator { IsEnabled = false, Focusable = false });
        }
        fonts.AddRange(imported);
        FontChoice.ItemsSource = fonts;

        TextSwatches.ItemsSource = TextColors;
        PlateSwatches.ItemsSource = PlateColors;

        // Per-number ranges and decimals: font size 8–400 in whole numbers, line spacing 0–400
        // with one decimal, box offsets ±1920 and ±1080, sizes from 10. The trailing strings are
        // the draft key and, for box fields, the key inside the box object.
        Pair(SizeSlider, SizeBox, 8, 400, 0, "fontSize");
        Pair(SpacingSlider, SpacingBox, 0, 400, 1, "lineSpacing");
        Pair(BoxXSlider, BoxXBox, -1920, 1920, 0, "box", "x");
        Pair(BoxYSlider, BoxYBox, -1080, 1080, 0, "box", "y");
        Pair(BoxWidthSlider, BoxWidthBox, 10, 1920, 0, "box", "width");
        Pair(BoxHeightSlider, BoxHeightBox, 10, 1080, 0, "box", "height");

        // The hex box commits on focus loss or Enter, like the number boxes, so it joins the same
        // flush list.
        commits.Add(OnHex);
        ColorHex.LostFocus += (_, _) => OnHex();
        ColorHex.KeyDown += (_, e) => { if (MainWindow.RealKey(e) == Key.Enter) OnHex(); };

        // 오른쪽 클릭은 선택을 바꾸지 않고 누른 줄을 메뉴의 대상으로 잡는다
        TemplateList.PreviewMouseRightButtonDown += OnListRightDown;
        TemplateList.ContextMenuOpening += OnMenuOpening;

        // PreviewKeyDown tunnels down before the focused control sees the key, so Ctrl+S saves
        // even while a text box has focus.
        PreviewKeyDown += (_, e) =>
        {
            // Ctrl이 Shift와 겹쳐도 저장
            if (MainWindow.RealKey(e) == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                e.Handled = true;
                Save();
            }
        };
        KeyDown += (_, e) =>
        {
            if (MainWindow.RealKey(e) != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            Close();
        };

        // The outline position depends on the panel's actual size, so it is redrawn whenever the
        // panel resizes.
        Outline.SizeChanged += (_, _) => ShowOutline();
        ShowHandPlaced();

        // Starts on the song's template if it still exists, otherwise on the first in the list.
        // With no templates, nothing is loaded.
        var initial = templates.FirstOrDefault(t => t.Id == songTemplate) ?? templates.FirstOrDefault();
        // draft is still empty here, so no row is selected until Edit runs.
        Fill();
        loading = false;

        if (initial != null)
        {
            Edit(initial.Id);
        }
    }

    /// <summary>
    /// Rebuilds rows from templates, reselects draft's row, enables Remove only when more than one
    /// template exists, and writes the song caption.
    /// </summary>
    private void Fill()
    {
        listing = true;
        TemplateList.ItemsSource = templates.Select(t => new Row(t.Id, t.Name, t.Default, t.Id == songTemplate)).ToList();
        // Reselects the row whose id matches draft. With no match, the selection is cleared.
        TemplateList.SelectedItem = (TemplateList.ItemsSource as List<Row>)?.FirstOrDefault(r => r.Id == IdIn(draft));
        listing = false;

        RemoveButton.IsEnabled = templates.Count > 1;

        // When the song's id is missing or unknown, the caption falls back to the default template
        // and adds the (기본) suffix. If there is no default either, the name shows as "-".
        var worn = templates.FirstOrDefault(t => t.Id == songTemplate) ?? templates.FirstOrDefault(t => t.Default);
        SongCaption.Text = songPath == null
            ? "열린 곡 없음"
            : songTemplate == null || templates.All(t => t.Id != songTemplate)
                ? $"이 곡: {worn?.Name ?? "-"} (기본)"
                : $"이 곡: {worn?.Name}";
    }

    // ------------------------------------------------------------ 템플릿 줄

    private void Edit(string id)
    {
        // On an engine error the message is shown and draft is left as it was, so the previous
        // template stays in the form.
        try
        {
            kept = library.Template(id);
        }
        catch (EngineException ex)
        {
            ListProblem.Text = ex.Message;
            return;
        }

        // draft is a deep clone, so form edits never alter kept, which Dirty compares against.
        draft = (JsonObject)kept.DeepClone();
        ListProblem.Text = "";
        // Fill runs after draft is replaced, so the selected row follows the new id.
        Fill();
        ShowDraft();
    }

    private void OnTemplateChosen(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by Fill, a deselection, and reselecting the template already in
        // draft.
        if (listing || TemplateList.SelectedItem is not Row target || target.Id == IdIn(draft))
        {
            return;
        }

        // If the user cancels or the save fails, Fill puts the selection back on draft's row.
        if (!Settle())
        {
            Fill();
            return;
        }

        Edit(target.Id);
    }

    /// <summary>
    /// The row under the last right-click, or null when the click missed every row. The
    /// context-menu handlers act on this instead of on the selection.
    /// </summary>
    private Row? menuTarget;

    private void OnListRightDown(object sender, MouseButtonEventArgs e)
    {
        // 선택을 바꾸지는 않는다 — 위치가 아니라 누른 줄 자체가 메뉴의 대상이다
        menuTarget = ItemsControl.ContainerFromElement(TemplateList, e.OriginalSource as DependencyObject) is ListBoxItem item
            ? item.DataContext as Row
            : null;
        // Marking the preview handled is what keeps the item from receiving the press.
        e.Handled = true;
    }

    private void OnMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A click on empty space leaves no target, so the menu is suppressed.
        if (menuTarget == null)
        {
            e.Handled = true;
            return;
        }

        // On a row that is already the default, the item clears the default. OnMakeDefault then
        // passes null.
        MakeDefaultItem.Header = menuTarget.Default ? "기본에서 빼기 (원본으로)" : "기본으로";
        DeleteItem.IsEnabled = templates.Count > 1;
    }

    private void OnMakeDefault(object sender, RoutedEventArgs e)
    {
        if (menuTarget is not { } target)
        {
            return;
        }

        try
        {
            // null clears the default; otherwise the row's id becomes the default. The list is
            // reloaded because Default flags changed.
            DefaultChosen = library.SetDefaultTemplate(target.Default ? null : target.Id);
            DefaultChanged = true;
            templates = library.Templates();
            Edited = true;
            Fill();
        }
        catch (EngineException ex)
        {
            ListProblem.Text = ex.Message;
        }
    }

    private void OnRename(object sender, RoutedEventArgs e)
    {
        if (menuTarget is not { } target)
        {
            return;
        }

        // null means the prompt was cancelled.
        var name = PromptWindow.Ask(this, "이름 바꾸기", "템플릿 이름", target.Name);
        if (name == null)
        {
            return;
        }

        // 고른 줄 자체를 저장한다 — 가운데의 이어서 쓰는 글이 이미 바뀌어 있어도 방금 고른 줄은 바뀌지 않는다
        try
        {
            // For the template in the form, kept is used rather than draft, so unsaved form edits
            // are not written along with the name. Other rows are read fresh from the library.
            var renamed = target.Id == IdIn(draft) ? (JsonObject)kept.DeepClone() : library.Template(target.Id);
            renamed["name"] = name.Trim();
            templates = library.SaveTemplate(renamed);
            Edited = true;

            // 이름은 초안까지 함께 올린다 — 가운데의 이어서 쓰는 글이 바뀌어 있으면, 방금 건 이름만 지금의 글 설정에 끼우지 않도록 초안까지 같이 둔다
            if (target.Id == IdIn(draft))
            {
                // kept, draft and the name box all take the new name, so the rename alone does not
                // make the form dirty.
                kept["name"] = name.Trim();
                draft["name"] = name.Trim();
                // loading keeps form handlers from reacting to this assignment.
                loading = true;
                NameBox.Text = name.Trim();
                loading = false;
            }

            ListProblem.Text = "";
            Fill();
        }
        catch (EngineException ex)
        {
            ListProblem.Text = ex.Message;
        }
    }

    private void OnOverwrite(object sender, RoutedEventArgs e)
    {
        if (menuTarget is not { } target)
        {
            return;
        }

        // 줄 행동이 아니다 — 가운데의 이어서 쓰는 글 설정을 줄에 넣는 것. 메뉴 이름이 이 차이를 드러낸다.
        if (MessageBox.Show(
                this,
                $"‘{target.Name}’을(를) 현재 설정으로 덮어씁니다.\n가운데에서 편집 중인 설정(‘{NameIn(draft)}’)으로 바뀝니다. 이름은 그대로입니다. 되돌릴 수 없습니다.",
                "현재 설정으로 덮어쓰기",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        // The target receives draft's settings under its own id and name. Edit then switches the
        // form to the target, leaving the template draft came from as last stored.
        var replacement = (JsonObject)draft.DeepClone();
        replacement["id"] = target.Id;
        replacement["name"] = target.Name;

        try
        {
            templates = library.SaveTemplate(replacement);
            Edited = true;
            Edit(target.Id);
        }
        catch (EngineException ex)
        {
            ListProblem.Text = ex.Message;
        }
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        if (!Settle())
        {
            return;
        }

        // Numbering starts at count+1 and climbs past names in use. With 3 templates, where the
        // name numbered 4 already exists, the new template gets number 5.
        var number = templates.Count + 1;
        while (templates.Any(t => t.Name == $"새 템플릿 {number}"))
        {
            number++;
        }

        // 새 줄은 기본 설정으로 시작한다 — 지금 편집 중인 설정을 베끼지 않는다
        var fresh = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString().ToUpperInvariant(),
            ["name"] = $"새 템플릿 {number}",
        };

        try
        {
            // The stored object holds only an uppercase GUID id and a name. Edit then loads
            // whatever the library stored for it.
            templates = library.SaveTemplate(fresh);
            Edited = true;
            Edit(IdIn(fresh));
        }
        catch (EngineException ex)
        {
            ListProblem.Text = ex.Message;
        }
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // From the context menu the clicked row is removed; from the button, the template shown in
        // the form is removed.
        var (id, name) = sender is MenuItem && menuTarget is { } target
            ? (target.Id, target.Name)
            : (IdIn(draft), NameIn(draft));

        // The last remaining template is never removed.
        if (templates.Count <= 1)
        {
            return;
        }

        if (MessageBox.Show(
                this,
                $"‘{name}’ 템플릿을 지웁니다.\n되돌릴 수 없습니다. 곡 파일에 이미 적용한 서식은 그대로 남습니다.",
                "템플릿 삭제",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            templates = library.DeleteTemplate(id);
            Edited = true;

            // Removing the edited template moves the form to the song's template, or else to the
            // first one left. Draft's edits go with the removed template.
            if (id == IdIn(draft))
            {
                var next = templates.FirstOrDefault(t => t.Id == songTemplate) ?? templates.First();
                Edit(next.Id);
            }
            else
            {
                Fill();
            }
        }
        catch (EngineException ex)
        {
            ListProblem.Text = ex.Message;
        }
    }

    // ------------------------------------------------------------ 폼

    private void ShowDraft()
    {
        // Pushes every draft value into the controls under loading, then calls Changed once, so
        // the preview and the Save button reflect the whole draft rather than each control's own
        // event.
        loading = true;
        NameBox.Text = NameIn(draft);

        var font = draft["fontName"]?.GetValue<string>();
        FontOn.IsChecked = font != null;
        // A font name not in the list is added at the front so the combo can select it. It stays
        // in the list for later templates.
        if (font != null && !fonts.Contains(font))
        {
            fonts.Insert(0, font);
            FontChoice.ItemsSource = null;    // 항목을 넣을 땐 원본 목록을 다시 잡도록 알린다
            FontChoice.ItemsSource = fonts;
        }

        FontChoice.SelectedItem = font;

        // A missing key unchecks the switch and leaves the slider and box showing their previous
        // numbers.
        Number(SizeOn, SizeSlider, SizeBox, draft["fontSize"], 0);
        Number(SpacingOn, SpacingSlider, SpacingBox, draft["lineSpacing"], 1);

        var color = draft["textColor"] as JsonObject;
        ColorOn.IsChecked = color != null;
        ColorHex.Text = color == null ? "" : Hex(color);

        var align = draft["alignment"]?.GetValue<string>();
        AlignOn.IsChecked = align != null;
        AlignLeft.IsChecked = align == "left";
        // With no alignment stored, the radios show center, the same value OnAlignSwitched writes
        // when it is turned on.
        AlignCenter.IsChecked = align == "center" || align == null;
        AlignRight.IsChecked = align == "right";

        // 0 위 · 1 가운데 · 2 아래
        var vertical = draft["verticalAlignment"]?.GetValue<int>();
        VerticalOn.IsChecked = vertical != null;
        VerticalTop.IsChecked = vertical == 0;
        // With no vertical value stored, middle (1) is shown, matching what OnVerticalSwitched
        // writes.
        VerticalMiddle.IsChecked = vertical == null || vertical == 1;
        VerticalBottom.IsChecked = vertical == 2;

        var box = draft["box"] as JsonObject;
        BoxOn.IsChecked = box != null;
        // Box fields have no switches of their own. BoxOn alone shows whether a box exists.
        Number(null, BoxXSlider, BoxXBox, box?["x"], 0);
        Number(null, BoxYSlider, BoxYBox, box?["y"], 0);
        Number(null, BoxWidthSlider, BoxWidthBox, box?["width"], 0);
        Number(null, BoxHeightSlider, BoxHeightBox, box?["height"], 0);

        AllCaps.IsChecked = draft["allCaps"]?.GetValue<bool>() ?? false;

        var shadow = draft["shadow"] as JsonObject;
        // Shadow and stroke count as on only when isEnabled is literally true, unlike the plate.
        ShadowOn.IsChecked = shadow?["isEnabled"]?.GetValue<bool>() == true;
        // Missing values fall back to the defaults the switch handlers create: radius 24, alpha
        // 1.0, and stroke width 3.
        ShadowBlur.Value = Double(shadow?["radius"]) ?? 24;
        ShadowStrength.Value = Double(shadow?["color"]?["alpha"]) ?? 1.0;

        var stroke = draft["stroke"] as JsonObject;
        StrokeOn.IsChecked = stroke?["isEnabled"]?.GetValue<bool>() == true;
        StrokeWidth.Value = Double(stroke?["width"]) ?? 3;

        // 판은 isEnabled가 없으면 켜진 것이다 — false로 적힌 것만 끈 것
        var plate = draft["plate"] as JsonObject;
        PlateOn.IsChecked = plate != null && plate["isEnabled"]?.GetValue<bool>() != false;
        // These fallbacks match LightPlate: alpha 0.42, corner 32, padding 0.
        PlateStrength.Value = Double(plate?["color"]?["alpha"]) ?? 0.42;
        PlateCorner.Value = Double(plate?["cornerRadius"]) ?? 32;
        PlatePadding.Value = Double(plate?["padding"]) ?? 0;

        loading = false;
        Changed();
    }

    /// <summary>
    /// Sets the switch to whether value is numeric. When it is, the slider moves under syncing and
    /// the box text is rewritten. A missing or non-numeric value changes only the switch.
    /// </summary>
    private void Number(CheckBox? on, Slider slider, TextBox box, JsonNode? value, int decimals)
    {
        var number = Double(value);
        if (on != null)
        {
            on.IsChecked = number != null;
        }

        if (number is double actual)
        {
            syncing = true;
            slider.Value = actual;
            syncing = false;
            box.Text = Format(actual, decimals);
        }
    }

    // key/part는 초안의 JSON 경로 — part가 null이면 줄 맨 위의 숫자, 있으면 그 아래 객체의 값. 경로가 두 군데에 흩어지지 않게 여기 한 번만 적는다.
    private void Pair(Slider slider, TextBox box, double min, double max, int decimals, string key, string? part = null)
    {
        // A control is live only while its key is present: a top-level key must exist, and for box
        // fields the box object must exist. Switched-off keys ignore slider moves and typing.
        bool Present() => part == null ? draft[key] != null : draft[key] is JsonObject;

        // Writes only when the number differs from what draft holds, so re-entering the same value
        // leaves draft and the dirty state untouched.
        void Committed(double value)
        {
            var target = part == null ? draft : draft[key] as JsonObject;
            if (target == null)
            {
                return;
            }

            var node = part == null ? draft[key] : target[part];
            if (Double(node) != value)
            {
                target[part ?? key] = value;
                Changed();
            }
        }

        // Slider moves round to the pair's decimals, update the box, and commit. For example, line
        // spacing 1.26 becomes 1.3.
        slider.ValueChanged += (_, _) =>
        {
            if (loading || syncing || !Present())
            {
                return;
            }

            var value = Math.Round(slider.Value, decimals);
            box.Text = Format(value, decimals);
            Committed(value);
        };

        // 칸을 고쳐도 저장 버튼이 따라오게 — 보이는 줄과 비교하므로 숫자를 그대로 다시 써 넣을 때는 변한 것이 없다
        void Commit()
        {
            if (loading || !Present())
            {
                return;
            }

            // Unparseable text falls back to draft's current value, or to the slider's value when
            // draft has none, so the box reverts instead of committing.
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                value = Double(part == null ? draft[key] : (draft[key] as JsonObject)?[part]) ?? slider.Value;
            }

            // Clamp, then round. Font size typed as 512.7 becomes 400, and -3 for line spacing
            // becomes 0.
            value = Math.Round(Math.Clamp(value, min, max), decimals);
            box.Text = Format(value, decimals);
            // syncing keeps the slider handler from committing the same value again.
            syncing = true;
            slider.Value = value;
            syncing = false;

            Committed(value);
        }

        // Registered for CommitPending. The same closure also serves focus loss and Enter.
        commits.Add(Commit);

        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (MainWindow.RealKey(e) == Key.Enter) Commit(); };
    }

    // 저장 직전 — 칸을 고쳤어도 아직 초안에 옮겨지지 않은 값을 초안으로 가져온다
    private void CommitPending()
    {
        // Runs every Pair commit and OnHex in registration order. Each returns early while loading
        // or when its key is switched off.
        foreach (var commit in commits)
        {
            commit();
        }
    }

    private void OnFormChanged(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        draft["name"] = NameBox.Text;

        // 이름·정렬 같은 값은 칸을 고치는 대로 초안에 옮긴다. 켜기/끄기는 따로 다룬다.
        if (FontOn.IsChecked == true && FontChoice.SelectedItem is string font)
        {
            draft["fontName"] = font;
        }

        if (AlignOn.IsChecked == true)
        {
            // Radio state maps to left or right, with center as the fallback. Vertical maps top to
            // 0, bottom to 2, and anything else to 1.
            draft["alignment"] = AlignLeft.IsChecked == true ? "left" : AlignRight.IsChecked == true ? "right" : "center";
        }

        if (VerticalOn.IsChecked == true)
        {
            draft["verticalAlignment"] = VerticalTop.IsChecked == true ? 0 : VerticalBottom.IsChecked == true ? 2 : 1;
        }

        // Unchecking removes the key rather than writing false.
        Set("allCaps", AllCaps.IsChecked == true ? true : null);

        Changed();
    }

    // ------------------------------------------------------------ 켜짐/꺼짐

    // 꺼진 줄은 초안에서 키를 통째로 없앤다.
    private void OnFontSwitched(object sender, RoutedEventArgs e)
    {
        if (FontOn.IsChecked == true)
        {
            // Turning the font on reuses draft's font, else the first real name in the list (the
            // separator is skipped), else a fixed fallback name.
            var face = draft["fontName"]?.GetValue<string>()
                ?? fonts.OfType<string>().FirstOrDefault()
                ?? "Pretendard-Bold";
            draft["fontName"] = face;
            // loading stops the combo's selection change from running the form handler mid-switch.
            loading = true;
            FontChoice.SelectedItem = face;
            loading = false;
        }
        else
        {
            draft.Remove("fontName");
        }

        Changed();
    }

    private void OnSizeSwitched(object sender, RoutedEventArgs e)
    {
        // Size starts at 90 when turned on, unless draft already has a value. Whether fontSize
        // exists also decides the box note in Changed.
        Switch(SizeOn, "fontSize", 90, SizeSlider, SizeBox, 0);
    }

    private void OnSpacingSwitched(object sender, RoutedEventArgs e)
    {
        if (SpacingOn.IsChecked == true)
        {
            // Removes any lineSpacingScale entry so the draft carries the explicit lineSpacing
            // instead.
            draft.Remove("lineSpacingScale");
        }

        Switch(SpacingOn, "lineSpacing", 0, SpacingSlider, SpacingBox, 1);
    }

    private void Switch(CheckBox on, string key, double start, Slider slider, TextBox box, int decimals)
    {
        if (on.IsChecked == true)
        {
            // 초안에 이미 값이 있으면 그것을 쓴다
            var value = Double(draft[key]) ?? start;
            draft[key] = value;
            // Passing no switch makes Number sync only the slider and box.
            Number(null, slider, box, value, decimals);
        }
        else
        {
            draft.Remove(key);
        }

        Changed();
    }

    private void OnColorSwitched(object sender, RoutedEventArgs e)
    {
        if (ColorOn.IsChecked == true)
        {
            // Turning color on keeps an existing color, or starts from opaque white.
            var color = draft["textColor"] as JsonObject ?? Rgba(1, 1, 1, 1);
            draft["textColor"] = color;
            ColorHex.Text = Hex(color);
        }
        else
        {
            draft.Remove("textColor");
        }

        Changed();
    }

    private void OnTextSwatch(object sender, RoutedEventArgs e)
    {
        // The swatch color comes from the button's DataContext. Text color is always written
        // opaque.
        if (sender is FrameworkElement { DataContext: Swatch chosen })
        {
            draft["textColor"] = Rgba(chosen.Red, chosen.Green, chosen.Blue, 1);
            ColorHex.Text = Hex((JsonObject)draft["textColor"]!);
            Changed();
        }
    }

    private void OnHex()
    {
        // Skips while loading, while color is off, and when there is no color object to compare
        // against.
        if (loading || ColorOn.IsChecked != true || draft["textColor"] is not JsonObject color)
        {
            return;
        }

        // Text equal to the current color, ignoring case, changes nothing. This keeps
        // CommitPending from marking the draft dirty.
        if (string.Equals(ColorHex.Text.Trim(), Hex(color), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var text = ColorHex.Text.Trim().TrimStart('#');
        // Accepts exactly six hex digits, with or without "#". For example, FF8000 gives red 1,
        // green 128/255 ≈ 0.502, blue 0.
        if (text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
        {
            draft["textColor"] = Rgba(((argb >> 16) & 0xFF) / 255.0, ((argb >> 8) & 0xFF) / 255.0, (argb & 0xFF) / 255.0, 1);
            Changed();
        }

        // Always rewritten from draft, so invalid text snaps back to the stored color and valid
        // text is normalized to uppercase with "#".
        ColorHex.Text = Hex((JsonObject)draft["textColor"]!);
    }

    private void OnAlignSwitched(object sender, RoutedEventArgs e)
    {
        if (AlignOn.IsChecked == true)
        {
            // Keeps a stored alignment, else center. ShowDraft then updates the radios and the
            // preview.
            draft["alignment"] = draft["alignment"]?.GetValue<string>() ?? "center";
            ShowDraft();
        }
        else
        {
            draft.Remove("alignment");
            Changed();
        }
    }

    private void OnVerticalSwitched(object sender, RoutedEventArgs e)
    {
        if (VerticalOn.IsChecked == true)
        {
            draft["verticalAlignment"] = draft["verticalAlignment"]?.GetValue<int>() ?? 1;
            ShowDraft();
        }
        else
        {
            draft.Remove("verticalAlignment");
            Changed();
        }
    }

    private void OnBoxSwitched(object sender, RoutedEventArgs e)
    {
        if (BoxOn.IsChecked == true)
        {
            // The box comes from, in order: an existing box, the first text box the engine lays
            // out without one, or a 1728×908 box at the center.
            draft["box"] = draft["box"] ?? WordsNow() ?? Box(0, 0, 1728, 908);
            ShowDraft();
        }
        else
        {
            draft.Remove("box");
            Changed();
        }
    }

    private void OnShadowSwitched(object sender, RoutedEventArgs e)
    {
        // A missing shadow gets defaults. The switch only flips isEnabled, so turning it off keeps
        // the settings for later.
        var shadow = draft["shadow"] as JsonObject ?? new JsonObject
        {
            ["radius"] = 24.0,
            ["color"] = Rgba(0, 0, 0, 1),
            ["offsetX"] = 2.0,
            ["offsetY"] = -2.0,
        };
        shadow["isEnabled"] = ShadowOn.IsChecked == true;
        draft["shadow"] = shadow;
        ShowDraft();
    }

    private void OnStrokeSwitched(object sender, RoutedEventArgs e)
    {
        // The same pattern as the shadow: the stroke object is kept and only isEnabled changes.
        var stroke = draft["stroke"] as JsonObject ?? new JsonObject
        {
            ["width"] = 3.0,
            ["color"] = Rgba(0, 0, 0, 1),
        };
        stroke["isEnabled"] = StrokeOn.IsChecked == true;
        draft["stroke"] = stroke;
        ShowDraft();
    }

    private void OnPlateSwitched(object sender, RoutedEventArgs e)
    {
        if (PlateOn.IsChecked == true)
        {
            // 꺼 둔 판이 있으면 그 설정 그대로 다시 켠다
            var plate = draft["plate"] as JsonObject ?? LightPlate();
            plate["isEnabled"] = true;
            draft["plate"] = plate;
        }
        else
        {
            // enabled=false를 실제로 적어 간다
            var off = draft["plate"] as JsonObject ?? LightPlate();
            off["isEnabled"] = false;
            draft["plate"] = off;
        }

        ShowDraft();
    }

    private void OnPlateMiddle(object sender, RoutedEventArgs e)
    {
        // The preset overwrites the whole box in center units, replacing any hand-set size.
        draft["box"] = Box(0, -10, 1500, 460);
        ShowDraft();
    }

    // 가사를 화면 위쪽으로 올린다
    private void OnPlateTop(object sender, RoutedEventArgs e)
    {
        draft["box"] = Box(0, -320, 1500, 300);
        ShowDraft();
    }

    private void OnPlateLight(object sender, RoutedEventArgs e)
    {
        // The light preset pairs LightPlate with dark gray text and a switched-off shadow that
        // keeps its default settings.
        draft["plate"] = LightPlate();
        draft["textColor"] = Rgba(0.16, 0.16, 0.16, 1);
        draft["shadow"] = new JsonObject { ["isEnabled"] = false, ["radius"] = 24.0, ["color"] = Rgba(0, 0, 0, 1), ["offsetX"] = 2.0, ["offsetY"] = -2.0 };
        ShowDraft();
    }

    private void OnPlateDark(object sender, RoutedEventArgs e)
    {
        // The dark preset uses a black plate at 0.30 alpha with a faint white border, plus white
        // text.
        draft["plate"] = new JsonObject
        {
            ["isEnabled"] = true,
            ["color"] = Rgba(0, 0, 0, 0.30),
            ["cornerRadius"] = 32.0,
            ["padding"] = 0.0,
            ["borderWidth"] = 2.0,
            ["borderColor"] = Rgba(1, 1, 1, 0.10),
        };
        draft["textColor"] = Rgba(1, 1, 1, 1);
        draft["shadow"] = new JsonObject { ["isEnabled"] = false, ["radius"] = 24.0, ["color"] = Rgba(0, 0, 0, 1), ["offsetX"] = 2.0, ["offsetY"] = -2.0 };
        ShowDraft();
    }

    private void OnPlateSwatch(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Swatch chosen } && draft["plate"] is JsonObject plate)
        {
            // Keeps the current plate alpha so only the hue changes. Without a plate object, the
            // click does nothing.
            var alpha = Double(plate["color"]?["alpha"]) ?? 0.42;
            plate["color"] = Rgba(chosen.Red, chosen.Green, chosen.Blue, alpha);
            Changed();
        }
    }

    private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (loading)
        {
            return;
        }

        // One handler serves every effect slider. Any move rewrites all of them, each only where
        // its object exists: radius and width to 1 decimal, alphas to 2, corner and padding to
        // whole numbers.
        if (draft["shadow"] is JsonObject shadow)
        {
            shadow["radius"] = Math.Round(ShadowBlur.Value, 1);
            if (shadow["color"] is JsonObject color)
            {
                color["alpha"] = Math.Round(ShadowStrength.Value, 2);
            }
        }

        if (draft["stroke"] is JsonObject stroke)
        {
            stroke["width"] = Math.Round(StrokeWidth.Value, 1);
        }

        if (draft["plate"] is JsonObject plate)
        {
            if (plate["color"] is JsonObject color)
            {
                color["alpha"] = Math.Round(PlateStrength.Value, 2);
            }

            plate["cornerRadius"] = Math.Round(PlateCorner.Value);
            plate["padding"] = Math.Round(PlatePadding.Value);
        }

        Changed();
    }

    // ------------------------------------------------------------ 손으로 박은 자리

    // 이 곡에서 손으로 옮겨 박은 글 상자 — slide index → (판의 버전, 상자 목록). 판의 버전은 낡은 줄을 알아본다.
    private Dictionary<int, (string Version, List<string> Uuids)> HandPlaced()
    {
        var placed = new Dictionary<int, (string, List<string>)>();
        if (songPath == null)
        {
            return placed;
        }

        try
        {
            // Walks every slide of the song and keeps only those with at least one element flagged
            // TemplatePlaced. Each entry records that slide layout's version for the later edit.
            var count = library.Song(songPath).Slides.Count;
            for (var index = 0; index < count; index++)
            {
                var layout = library.SlideElements(songPath, index);
                var uuids = layout.Elements.Where(e => e.TemplatePlaced == true).Select(e => e.Uuid).ToList();
                if (uuids.Count > 0)
                {
                    placed[index] = (layout.Version, uuids);
                }
            }
        }
        catch (EngineException)
        {
            // 곡을 읽지 못하면 안내를 보이지 않을 뿐이다
        }

        // Slides found before a failure are still returned.
        return placed;
    }

    private void ShowHandPlaced()
    {
        var placed = HandPlaced();
        // The count shown is of slides, not of text boxes.
        HandPlacedPanel.Visibility = placed.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Korean.SetText(HandPlacedNote, $"이 곡의 슬라이드 {placed.Count}장은 글 상자를 직접 옮겨서 템플릿 위치를 따르지 않습니다.");
    }

    // 옮겨 박은 자리를 전부 템플릿 위치로 되돌린다 — 글 상자마다 해당 슬라이드의 판의 버전을 들고 부르므로,
    // 도중에 판이 바뀐 슬라이드는 실패하고 그 까닭만 알린다.
    private void OnAllToTemplatePlace(object sender, RoutedEventArgs e)
    {
        if (songPath == null)
        {
            return;
        }

        var restored = 0;
        foreach (var (index, (version, uuids)) in HandPlaced())
        {
            // Each slide is edited on its own with its own version, so one stale slide fails alone
            // while the others still reset. The last error message is the one left showing.
            try
            {
                // One look op per element, each clearing placedByHand.
                library.EditSlide(songPath!, index, version, [.. uuids.Select(uuid => new JsonObject
                {
                    ["op"] = "look",
                    ["uuid"] = uuid,
                    ["placedByHand"] = false,
                })]);
                restored++;
            }
            catch (EngineException ex)
            {
                PreviewProblems.Text = ex.Message;
            }
        }

        // PlacesReset is set only when at least one slide succeeded.
        if (restored > 0)
        {
            PlacesReset = true;
            AppLog.Note("editor", $"모두 템플릿 위치로 · {restored}장");
        }

        // Recounts and re-renders, so the notice and the preview reflect what actually reset.
        ShowHandPlaced();
        ShowPicture();
    }

    private void ShowPicture()
    {
        if (songPath == null)
        {
            // 그릴 곡이 없으면 그림을 비우고 안내만 남긴다
            Picture.Source = null;
            PictureHint.Visibility = Visibility.Visible;
            ShowOutline();
            return;
        }

        try
        {
            // The engine returns a preview sheet of the open song with draft applied, plus a list
            // of problems.
            var (sheet, problems) = library.TemplatePreview(songPath!, draft);
            // slide.size is kept for ShowOutline. When it is absent, the field becomes null and
            // the outline falls back to 1920×1080.
            documentSize = sheet["slide"]?["size"] is { } size
                ? [.. size.AsArray().Select(n => n!.GetValue<double>())]
                : null;
            // One 640×360 bitmap is created once and reused. Lock, render into the back buffer,
            // mark the whole area dirty, then Unlock so WPF shows the new pixels.
            picture ??= new WriteableBitmap(640, 360, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
            picture.Lock();
            try
            {
                engine.RenderStill(sheet, picture.PixelWidth, picture.PixelHeight, picture.BackBuffer, picture.BackBufferStride);
                picture.AddDirtyRect(new Int32Rect(0, 0, picture.PixelWidth, picture.PixelHeight));
            }
            finally
            {
                picture.Unlock();
            }

            Picture.Source = picture;
            PictureHint.Visibility = Visibility.Collapsed;
            PreviewProblems.Text = KoreanText.KeepAll(string.Join(" · ", problems));
        }
        catch (EngineException ex)
        {
            // On failure the previous picture and documentSize stay, with the error shown beneath.
            PreviewProblems.Text = KoreanText.KeepAll(ex.Message);
        }

        ShowOutline();
    }

    // 초안의 box를 미리보기 그림 위에 윤곽으로 그린다.
    private void ShowOutline()
    {
        // Hidden when draft has no box, nothing has been drawn yet, or the panel has no size.
        if (draft["box"] is not JsonObject box || Picture.Source == null || Outline.ActualWidth <= 0)
        {
            BoxOutline.Visibility = Visibility.Collapsed;
            return;
        }

        // Uses the sheet's slide size only when it has two positive numbers.
        var slide = documentSize?.Length == 2 && documentSize[0] > 0 && documentSize[1] > 0
            ? [documentSize[0], documentSize[1]]
            : new double[] { 1920, 1080 };
        var x = Double(box["x"]) ?? 0;
        var y = Double(box["y"]) ?? 0;
        var width = Double(box["width"]) ?? 1728;
        var height = Double(box["height"]) ?? 908;

        // Box values live in a 1920×1080 space measured from the center. horizontal and vertical
        // rescale them to the sheet's size, and scale fits the slide into the panel, with left and
        // top as letterbox offsets.
        var horizontal = slide[0] / 1920;
        var vertical = slide[1] / 1080;
        var scale = Math.Min(Outline.ActualWidth / slide[0], Outline.ActualHeight / slide[1]);
        var left = (Outline.ActualWidth - slide[0] * scale) / 2;
        var top = (Outline.ActualHeight - slide[1] * scale) / 2;

        // Example: panel 640×360, slide 1920×1080 gives scale 1/3 and no offsets. A 1500-wide box
        // at x 0 starts (1920−1500)/2 = 210 units in, which is 70 px, and is 500 px wide.
        Canvas.SetLeft(BoxOutline, left + ((1920 - width) / 2 + x) * horizontal * scale);
        Canvas.SetTop(BoxOutline, top + ((1080 - height) / 2 + y) * vertical * scale);
        // At least 1 px, so a tiny box stays visible.
        BoxOutline.Width = Math.Max(width * horizontal * scale, 1);
        BoxOutline.Height = Math.Max(height * vertical * scale, 1);
        BoxOutline.Visibility = Visibility.Visible;
    }

    // 곡이 있을 때만. box 없이 그린 미리보기에서 첫 글 상자의 자리를 가운데 기준 좌표로 옮겨 온다.
    private JsonObject? WordsNow()
    {
        if (songPath == null)
        {
            return null;
        }

        try
        {
            // box를 빼고 그려 본다
            var free = (JsonObject)draft.DeepClone();
            free.Remove("box");
            var (sheet, _) = library.TemplatePreview(songPath!, free);
            // Gives up unless the first box has a four-number frame and the slide size has two
            // numbers.
            if (sheet["slide"]?["boxes"]?[0]?["frame"]?.AsArray() is not { Count: 4 } frame ||
                sheet["slide"]?["size"]?.AsArray() is not { Count: 2 } size)
            {
                return null;
            }

            // Turns the frame's left, top, width and height back into center-based 1920×1080
            // units. On a 1920×1080 slide, frame [96, 86, 1728, 908] gives x = 96 − (1920−1728)/2
            // = 0 and y = 86 − (1080−908)/2 = 0.
            var horizontal = 1920 / size[0]!.GetValue<double>();
            var vertical = 1080 / size[1]!.GetValue<double>();
            var width = Math.Round(frame[2]!.GetValue<double>() * horizontal);
            var height = Math.Round(frame[3]!.GetValue<double>() * vertical);
            return Box(Math.Round(frame[0]!.GetValue<double>() * horizontal - (1920 - width) / 2), Math.Round(frame[1]!.GetValue<double>() * vertical - (1080 - height) / 2), width, height);
        }
        catch (EngineException)
        {
            return null;   // 추정치를 얻지 못하면 기본 상자로 간다
        }
    }

    // ------------------------------------------------------------ 저장

    private bool Dirty => Canonical(draft) != Canonical(kept);

    private void OnSave(object sender, RoutedEventArgs e) => Save();

    private bool Save()
    {
        CommitPending();   // 칸을 고친 채로 저장해도 보이는 줄과 어긋나지 않게
        // With nothing to write, reports success without touching the library.
        if (!Dirty)
        {
            return true;
        }

        try
        {
            // The library returns the refreshed list. kept then becomes a clone of draft, so Dirty
            // goes false.
            templates = library.SaveTemplate(draft);
            draft["name"] = NameIn(draft).Trim();
            kept = (JsonObject)draft.DeepClone();
            Edited = true;
            ListProblem.Text = "";
            Fill();
            // Changed turns Save off and re-renders with the trimmed name.
            Changed();
            return true;
        }
        catch (EngineException ex)
        {
            ListProblem.Text = ex.Message;
            // false lets Settle keep the window or the current selection in place.
            return false;
        }
    }

    /// <summary>
    /// true means the caller may move on, because the draft is clean, saved, or its changes were
    /// declined. Cancel or a failed save gives false.
    /// </summary>
    private bool Settle()
    {
        CommitPending();
        if (!Dirty)
        {
            return true;
        }

        var choice = MessageBox.Show(this, $"‘{NameIn(draft)}’에 저장하지 않은 변경이 있습니다. 저장합니까?", "텍스트 템플릿", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No leaves draft as it is; the caller then loads another template or closes, which drops
        // it.
        return choice switch
        {
            MessageBoxResult.Yes => Save(),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Cancelling the prompt or a failed save keeps the window open.
        if (!Settle())
        {
            e.Cancel = true;
        }
    }

    // ------------------------------------------------------------ 초안 값

    private void Changed()
    {
        // Skipped while loading, so ShowDraft renders once at its end.
        if (loading)
        {
            return;
        }

        SaveButton.IsEnabled = Dirty;

        // The note depends only on whether fontSize is set.
        BoxNote.Text = KoreanText.KeepAll(draft["fontSize"] == null
            ? "상자 높이를 바꾸면 글자도 같은 비율로 커지고 작아집니다"
            : "글자 크기를 직접 정해 두어서 상자를 바꿔도 글자는 그대로입니다");

        ShowPicture();
    }

    private void Set(string key, JsonNode? value)
    {
        // null removes the key instead of storing a JSON null.
        if (value == null)
        {
            draft.Remove(key);
        }
        else
        {
            draft[key] = value;
        }
    }

    // ------------------------------------------------------------ 템플릿 JSON

    private static string IdIn(JsonObject template) => template["id"]?.GetValue<string>() ?? "";

    private static string NameIn(JsonObject template) => template["name"]?.GetValue<string>() ?? "";

    private static double? Double(JsonNode? value)
    {
        // Only values readable as double count. Objects, arrays, missing nodes and other
        // non-numbers give null.
        return value is JsonValue json && json.TryGetValue<double>(out var number) ? number : null;
    }

    /// <summary>
    /// With 0 decimals, whole numbers are printed; otherwise one optional decimal. For example, 1.0
    /// gives "1" and 1.26 gives "1.3".
    /// </summary>
    private static string Format(double value, int decimals) => value.ToString(decimals == 0 ? "0" : "0.#", CultureInfo.InvariantCulture);

    private static JsonObject Rgba(double red, double green, double blue, double alpha) => new()
    {
        ["red"] = red,
        ["green"] = green,
        ["blue"] = blue,
        ["alpha"] = alpha,
    };

    /// <summary>
    /// unit "center" matches the center-based math in ShowOutline and WordsNow.
    /// </summary>
    private static JsonObject Box(double x, double y, double width, double height) => new()
    {
        ["x"] = x,
        ["y"] = y,
        ["width"] = width,
        ["height"] = height,
        ["unit"] = "center",
    };

    private static JsonObject LightPlate() => new()
    {
        ["isEnabled"] = true,
        ["color"] = Rgba(1, 1, 1, 0.42),
        ["cornerRadius"] = 32.0,
        ["padding"] = 0.0,
        ["borderWidth"] = 2.0,
        ["borderColor"] = Rgba(1, 1, 1, 0.35),
    };

    /// <summary>
    /// Clamps to 0–1, then scales. 0.5 gives 127.5, which rounds to even, 128.
    /// </summary>
    private static byte Byte(double channel) => (byte)Math.Round(Math.Clamp(channel, 0, 1) * 255);

    private static string Hex(JsonObject color)
    {
        // Missing channels count as 0, and the alpha is left out.
        return $"#{Byte(Double(color["red"]) ?? 0):X2}" +
               $"{Byte(Double(color["green"]) ?? 0):X2}" +
               $"{Byte(Double(color["blue"]) ?? 0):X2}";
    }

    private static string Canonical(JsonNode node)
    {
        // Sorts object keys ordinally and prints doubles in round-trip form, so key order and 3
        // versus 3.0 do not make two drafts differ.
        return node switch
        {
            JsonObject obj => "{" + string.Join(",", obj.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"\"{p.Key}\":{Canonical(p.Value!)}")) + "}",
            JsonArray array => "[" + string.Join(",", array.Select(n => Canonical(n!))) + "]",
            JsonValue value when value.TryGetValue<double>(out var number) => number.ToString("R", CultureInfo.InvariantCulture),
            null => "null",
            _ => node.ToJsonString(),
        };
    }

    /// <summary>
    /// Channels run 0–1 and are turned into bytes only for the swatch brush.
    /// </summary>
    private static readonly Swatch[] TextColors =
    [
        new("흰색", 1, 1, 1),
        new("밝은 회색", 0.85, 0.85, 0.85),
        new("노랑", 1, 0.88, 0.40),
        new("금색", 0.96, 0.77, 0.26),
        new("하늘", 0.56, 0.83, 1.0),
        new("연두", 0.72, 0.95, 0.63),
        new("분홍", 1, 0.70, 0.78),
        new("진회색", 0.16, 0.16, 0.16),
        new("검정", 0, 0, 0),
    ];

    private static readonly Swatch[] PlateColors =
    [
        new("흰색", 1, 1, 1),
        new("검정", 0, 0, 0),
        new("남색", 0.08, 0.12, 0.30),
        new("자주", 0.30, 0.10, 0.25),
        new("초록", 0.08, 0.25, 0.16),
        new("갈색", 0.30, 0.20, 0.12),
    ];

    private sealed record Swatch(string Name, double Red, double Green, double Blue)
    {
        /// <summary>
        /// Built once per record from the same Byte conversion that Hex uses, so a swatch and its
        /// hex text agree.
        /// </summary>
        public Brush Brush { get; } = new SolidColorBrush(Color.FromRgb(TemplateWindow.Byte(Red), TemplateWindow.Byte(Green), TemplateWindow.Byte(Blue)));
    }
}

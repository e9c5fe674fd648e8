/*
 * Edits one slide at a time in a WPF window. The engine renders the slide into a bitmap, and a
 * Canvas overlay on top is rebuilt to show element outlines, corner grips, grid, rulers, safe
 * areas and snap lines. Presses on the overlay find an element through each shape's Tag. A drag
 * updates a working frame that is only previewed until release, when it is sent as a frame edit.
 * Inspector fields are filled from the chosen element while the filling flag is set, and Commit
 * writes them back; navigation, adding and undo call Commit first so typed values are kept. Every
 * change goes through Apply as a JSON operation against the current slide version, and a new
 * revision pushes an undo step, calls the changed callback and redraws that slide's thumbnail.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Fenneza.Engine;
using Fenneza.Library;
using Path = System.IO.Path;
using Fenneza.Text;

namespace Fenneza;

/// <summary>
/// 발표할 슬라이드를 매만지는 창입니다. 미리보기에서 글상자·그림·도형을 잡아 옮기고
/// 키우며, 글·무늬·그림틀을 고릅니다. 실행 취소·다시 실행과 보기 옵션(안전 영역·눈금·
/// 눈금자·확대)이 있습니다.
/// </summary>
public partial class SlideEditorWindow : Window
{
    /// <summary>
    /// Shared frozen brushes: Accent marks the chosen element, its grips and snap lines, Faint
    /// dashes the other elements, and the rest colour the safe areas, grid and ruler labels.
    /// </summary>
    static readonly Brush Accent = Frozen(Color.FromRgb(0x0A, 0x84, 0xFF));
    static readonly Brush Faint = Frozen(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
    static readonly Brush ActionSafe = Frozen(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
    static readonly Brush TitleSafe = Frozen(Color.FromArgb(0xE6, 0xFF, 0xD6, 0x0A));
    static readonly Brush GridLine = Frozen(Color.FromArgb(0x73, 0xFF, 0xFF, 0xFF));
    static readonly Brush GridMiddle = Frozen(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF));
    static readonly Brush RulerText = Frozen(Color.FromArgb(0xB3, 0xEB, 0xEB, 0xF5));

    /// <summary>
    /// Freezing makes each brush read-only, so one static instance can go on every shape that the
    /// overlay rebuilds on each redraw.
    /// </summary>
    static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Move drags the whole frame, and each corner value resizes from that corner. Grip rectangles
    /// carry one of these as their Tag, while element boxes carry their uuid string, which is how
    /// OnBoardPress tells the two apart.
    /// </summary>
    enum Grip { Move, TopLeft, TopRight, BottomLeft, BottomRight }

    readonly SongLibrary library;
    readonly EngineSession engine;
    /// <summary>
    /// Library path of the slides being edited; every library call pairs it with a slide index.
    /// </summary>
    readonly string path;
    /// <summary>
    /// Number of slides; OnAddSlide raises it by one, and Go and the counter use it as the upper
    /// bound.
    /// </summary>
    int count;
    /// <summary>
    /// Called with a slide index whenever an edit, undo or redo produces a new revision of that
    /// slide.
    /// </summary>
    readonly Action<int> changed;

    // 되돌리기는 슬라이드 하나 단위로, 바뀌기 전의 슬라이드와 판을 쌓습니다.
    readonly Stack<(int Index, JsonNode Slide, string Version)> undo = new();
    /// <summary>
    /// Apply pushes onto undo and clears redo when an edit lands. OnUndo and OnRedo move steps
    /// between the two stacks through PutBack, each time pushing the inverse that RestoreSlide
    /// returns.
    /// </summary>
    readonly Stack<(int Index, JsonNode Slide, string Version)> redo = new();

    /// <summary>
    /// Zero-based slide being edited; PutBack can move it to the slide an undo step belongs to.
    /// </summary>
    int index;
    /// <summary>
    /// Elements, size, notes and version of the current slide as last read from the library. It is
    /// null until the first successful Load, and most handlers do nothing while it is null.
    /// </summary>
    SlideLayout? layout;
    /// <summary>
    /// Uuid of the chosen element, or null when nothing is chosen.
    /// </summary>
    string? selected;
    /// <summary>
    /// Screen units per slide unit, recomputed by Draw; dividing overlay positions by it gives
    /// slide coordinates.
    /// </summary>
    double scale = 1;
    /// <summary>
    /// ZoomTo keeps it between 0.25 and 8.
    /// </summary>
    double zoom = 1;                 // 1이면 창에 맞춘 크기
    Vector pan;                      // 확대했을 때 판을 옮긴 만큼
    /// <summary>
    /// Render target for the main preview, reallocated only when Draw needs a different pixel size.
    /// </summary>
    WriteableBitmap? picture;
    bool filling;                    // 값을 넣는 동안의 바뀜은 의도가 아닙니다
    /// <summary>
    /// Commit, Restyle and Look send their edits to this uuid. ShowInspector sets it, and OnDelete
    /// clears it.
    /// </summary>
    string? fieldsFor;               // 열린 칸들이 가리키는 글상자
    (Grip Grip, Point At, SlideFrame Frame)? dragging;
    /// <summary>
    /// During a drag, dragging holds the grip, the press point in overlay coordinates and the
    /// element's frame at press time. working holds the frame computed from the current pointer
    /// position, and both are null outside a drag.
    /// </summary>
    SlideFrame? working;             // 끈 동안의 틀 (미리보기 전용)
    bool moving;                     // 기준점을 넘어 끌렸는가
    /// <summary>
    /// Snap lines found by Snapped, as slide-unit positions of vertical or horizontal lines. They
    /// are cleared at each snap, on resize and on release.
    /// </summary>
    readonly List<(bool Vertical, double At)> guides = [];  // 맞춤선
    readonly List<StripItem> strip = [];  // 아래 늘어선 슬라이드 차례
    Point? cycleAt;                   // 겹친 자리를 누른 곳 — 떼면 한 칸 내려갑니다
    /// <summary>
    /// Set when the press lands on a different box while the current choice lies under the same
    /// point. It becomes the choice only if the pointer then moves past the drag threshold.
    /// </summary>
    string? pendingTop;               // 끌기 시작하면 고를 요소

    // 소수 한 자리까지 적습니다.
    static string Number(double value) =>
        System.Math.Round(value, 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Clamps the start index into the slide range: index 7 with count 5 gives 4, and count 0 gives
    /// 0.
    /// </summary>
    public SlideEditorWindow(SongLibrary library, EngineSession engine,
        string path, int index, int count, Action<int> changed)
    {
        InitializeComponent();
        this.library = library;
        this.engine = engine;
        this.path = path;
        this.index = Math.Clamp(index, 0, Math.Max(count - 1, 0));
        this.count = count;
        this.changed = changed;
        try
        {
            // System fonts come first, then the library's own, as suggestions in the editable font
            // box.
            var (system, own) = library.Fonts();
            FontChoice.ItemsSource = system.Concat(own).ToList();
        }
        catch (EngineException) { }  // 글꼴 목록이 없어도 글꼴 이름은 적을 수 있습니다
        Closing += OnClosing;
        // The toggles are restored before Load so the first Draw already reserves ruler space and
        // draws the grid. The strip is filled before Load so Load can select the current slide in
        // it.
        Loaded += (_, _) =>
        {
            // Without settings, both views start off.
            GridToggle.IsChecked = Settings?.EditorShowsGrid ?? false;
            RulersToggle.IsChecked = Settings?.EditorShowsRulers ?? false;
            strip.AddRange(Enumerable.Range(0, count).Select(k => new StripItem(k)));
            Strip.ItemsSource = strip;
            Load();
            foreach (var item in strip)
                DrawStripSoon(item);
        };
    }

    /// <summary>마지막으로 켜 둔 보기(눈금·눈금자)를 기억합니다.</summary>
    public WindowsSettings? Settings { get; init; }

    /// <summary>슬라이드를 더했을 때 본 창에 알립니다.</summary>
    public Action? Rearranged { get; init; }

    // 차례의 작은 그림은 한가할 때 그립니다.
    void DrawStripSoon(StripItem item)
    {
        // Background priority runs each thumbnail render after pending input and layout work, so
        // the strip fills in gradually. Each item gets its own queued callback.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // The callback can run after the window has closed, when the thumbnail is no longer
            // needed.
            if (!IsLoaded)
                return;
            try
            {
                // Each thumbnail is a fresh 150 by 84 pixel bitmap at 96 dpi.
                var thumbnail = new WriteableBitmap(150, 84, 96, 96, PixelFormats.Pbgra32, null);
                var (scene, _) = library.Scene(path, item.Index);
                // The engine writes straight into the locked back buffer using its stride, and the
                // dirty rectangle covers the whole bitmap. Unlock sits in finally, so a failed
                // render does not leave the bitmap locked.
                thumbnail.Lock();
                try
                {
                    engine.RenderStill(scene, thumbnail.PixelWidth, thumbnail.PixelHeight,
                        thumbnail.BackBuffer, thumbnail.BackBufferStride);
                    thumbnail.AddDirtyRect(new Int32Rect(0, 0, thumbnail.PixelWidth, thumbnail.PixelHeight));
                }
                finally { thumbnail.Unlock(); }
                // Frozen once drawn, since nothing writes to it again.
                thumbnail.Freeze();
                item.Thumbnail = thumbnail;
            }
            catch (EngineException) { }
        }));
    }

    void OnStripChosen(object sender, SelectionChangedEventArgs e)
    {
        // Load and OnAddSlide set filling while they change the strip's selection themselves, so
        // those changes do not trigger navigation.
        if (!filling && Strip.SelectedItem is StripItem item)
            Go(item.Index);
    }

    void OnAddSlide(object sender, RoutedEventArgs e)
    {
        // Pending field edits are written to the current slide before a slide is inserted and the
        // index moves.
        Commit();
        try
        {
            // A false result means no slide was added, and nothing else changes.
            if (!library.AddSlideAfter(path, index))
                return;
        }
        catch (EngineException exception)
        {
            Status.Text = KoreanText.KeepAll(exception.Message);
            return;
        }
        count += 1;
        // The strip is rebuilt with one item per slide. Clearing and resetting ItemsSource makes
        // the list control pick up the new items, and filling keeps the resulting selection change
        // from navigating.
        filling = true;
        strip.Clear();
        strip.AddRange(Enumerable.Range(0, count).Select(k => new StripItem(k)));
        Strip.ItemsSource = null;
        Strip.ItemsSource = strip;
        filling = false;
        foreach (var item in strip)
            DrawStripSoon(item);
        Rearranged?.Invoke();
        // The new slide follows the current one, so the index moves forward by one and the status
        // shows it one-based.
        index += 1;
        selected = null;
        Load();
        Status.Text = $"{index + 1}번에 빈 슬라이드를 넣었습니다";
    }

    void OnPrevious(object sender, RoutedEventArgs e) => Go(index - 1);
    void OnNext(object sender, RoutedEventArgs e) => Go(index + 1);
    void Go(int to)
    {
        // Commits even when the target is out of range or unchanged, so the arrow buttons at
        // either end still save typed values.
        Commit();
        if (to < 0 || to >= count || to == index)
            return;
        index = to;
        selected = null;
        Load();
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();

    // 닫으며 적용에 실패했으면 한 번은 닫기를 막고 알립니다.
    bool applyFailed;
    bool closingAnyway;  // 실패를 알렸으면 다시 물을 때는 닫습니다
    /// <summary>
    /// Commit on the close path can fail inside Apply, which sets applyFailed. The first failure
    /// cancels the close and appends the warning, and closingAnyway then lets the next close
    /// through.
    /// </summary>
    void OnClosing(object? sender, CancelEventArgs e)
    {
        applyFailed = false;
        Commit();
        if (applyFailed && !closingAnyway)
        {
            e.Cancel = true;
            closingAnyway = true;
            Status.Text = KoreanText.KeepAll(Status.Text + " — 입력한 것은 그대로 있습니다. 닫기를 한 번 더 누르면 저장하지 않고 닫습니다.");
        }
    }

    // ─── 불러오기·되돌리기 ───

    void Load()
    {
        // A read failure shows the message and keeps the previous layout and view.
        try
        {
            layout = library.SlideElements(path, index);
        }
        catch (EngineException exception)
        {
            Status.Text = KoreanText.KeepAll(exception.Message);
            return;
        }
        // The selection is dropped if its element no longer exists, for example after an undo
        // removed it.
        if (selected != null && layout.Elements.All(e => e.Uuid != selected))
            selected = null;
        TemplateHint.Visibility = layout.Templated ? Visibility.Visible : Visibility.Collapsed;
        Counter.Text = $"{index + 1} / {count}";
        var notes = layout.Notes ?? "";
        // Notes are compared after line-ending normalisation, so a box holding CRLF text is not
        // rewritten when the stored text uses LF. filling stops the rewrite from counting as a
        // user edit.
        if (Lines(NotesBox.Text) != notes)
        {
            filling = true;
            NotesBox.Text = notes;
            filling = false;
        }
        // Keeps the strip highlight on the current slide without firing OnStripChosen.
        if (index < strip.Count && !ReferenceEquals(Strip.SelectedItem, strip[index]))
        {
            filling = true;
            Strip.SelectedItem = strip[index];
            Strip.ScrollIntoView(strip[index]);
            filling = false;
        }
        // Draw renders the picture and overlay, then ShowInspector refills the fields from the
        // fresh layout.
        Draw();
        ShowInspector();
    }

    void OnStageSized(object sender, SizeChangedEventArgs e) => Draw();

    // 그림은 엔진이 그리고, 틀과 손잡이는 여기서 겹쳐 그립니다.
    void Draw()
    {
        // Nothing is drawn before the stage has a usable size or while the slide size is missing.
        if (layout == null || layout.Size.Length < 2 ||
            Stage.ActualWidth < 40 || Stage.ActualHeight < 40)
            return;
        var wide = Math.Max(layout.Size[0], 1);
        var high = Math.Max(layout.Size[1], 1);
        // With rulers on, 34 units on the left and 16 on top are kept free for the labels.
        var ruler = RulersToggle.IsChecked == true ? 34.0 : 0;
        var ceiling = RulersToggle.IsChecked == true ? 16.0 : 0;
        // The fit scale is the smaller of the two ratios left after 24 units of padding, never
        // below 0.01, then multiplied by zoom. For a 1920 by 1080 slide on a 1000 by 600 stage
        // without rulers, 976/1920 ≈ 0.508 and 576/1080 ≈ 0.533, so scale ≈ 0.508 at zoom 1 and ≈
        // 1.017 at zoom 2.
        scale = Math.Max(
            Math.Min((Stage.ActualWidth - 24 - ruler) / wide,
                     (Stage.ActualHeight - 24 - ceiling) / high), 0.01) * zoom;
        Board.Width = wide * scale; Board.Height = high * scale;
        Board.Margin = new Thickness(ruler, ceiling, 0, 0);
        PlaceBoard();
        ZoomLabel.Content = $"{Math.Round(zoom * 100)}%";
        // 확대해도 그림은 슬라이드 본래 크기를 넘겨 그리지 않습니다.
        var dpi = VisualTreeHelper.GetDpi(this);
        // Above scale 1 the bitmap stays at slide resolution: at scale 2, a 3840-unit-wide board
        // is rendered 1920 units wide. That width is then multiplied by the display DPI factor to
        // give device pixels.
        var upscale = Math.Min(1, 1 / scale);
        int width = (int)Math.Max(1, Math.Round(Board.Width * upscale * dpi.DpiScaleX));
        int height = (int)Math.Max(1, Math.Round(Board.Height * upscale * dpi.DpiScaleY));
        // The bitmap DPI follows the display, so its logical size equals the board's whenever
        // upscale is 1.
        if (picture == null || picture.PixelWidth != width || picture.PixelHeight != height)
            picture = new WriteableBitmap(width, height, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY,
                PixelFormats.Pbgra32, null);
        try
        {
            var (scene, _) = library.Scene(path, index);
            picture.Lock();
            try
            {
                engine.RenderStill(scene, picture.PixelWidth, picture.PixelHeight,
                    picture.BackBuffer, picture.BackBufferStride);
                picture.AddDirtyRect(new Int32Rect(0, 0, picture.PixelWidth, picture.PixelHeight));
            }
            finally { picture.Unlock(); }
            Picture.Source = picture;
        }
        catch (EngineException exception)
        {
            Status.Text = KoreanText.KeepAll(exception.Message);
        }
        // The overlay is rebuilt after every render so outlines follow the new scale.
        DrawOutlines();
    }

    // 옮긴 만큼 판을 놓되, 판이 무대 밖으로 너무 나가지 않게 합니다.
    void PlaceBoard()
    {
        // Each axis may pan by half the amount the board overflows the usable stage, plus 12
        // units. A 1952-wide board on a 1000-wide stage with no ruler overflows by 976, so pan.X
        // is clamped to ±500; a board that fits gets a limit of zero or a few units.
        var (left, top) = (Board.Margin.Left, Board.Margin.Top);
        var marginX = Math.Max(0, (Board.Width - (Stage.ActualWidth - 24 - left)) / 2 + 12);
        var marginY = Math.Max(0, (Board.Height - (Stage.ActualHeight - 24 - top)) / 2 + 12);
        pan = new Vector(
            Math.Clamp(pan.X, -marginX, marginX),
            Math.Clamp(pan.Y, -marginY, marginY));
        // Panning only moves the board through a render transform, so it needs no re-render.
        Board.RenderTransform = new TranslateTransform(pan.X, pan.Y);
    }

    void ZoomTo(double wanted)
    {
        // Zoom stays between 25% and 800%, and a request that changes nothing returns before any
        // redraw.
        var next = Math.Clamp(wanted, 0.25, 8);
        if (Math.Abs(next - zoom) < 1e-9)
            return;
        // At or below fit size the pan resets. Above it, the pan scales with the zoom ratio, so
        // going from 2 to 2.5 turns a pan of (100, 0) into (125, 0).
        pan = next <= 1 ? default : pan * (next / zoom);
        zoom = next;
        Draw();
    }

    void OnZoomIn(object sender, RoutedEventArgs e) => ZoomTo(zoom * 1.25);
    void OnZoomOut(object sender, RoutedEventArgs e) => ZoomTo(zoom / 1.25);
    /// <summary>
    /// Clears the pan first, so fitting also centres the board when zoom is already 1 and ZoomTo
    /// returns early.
    /// </summary>
    void OnZoomFit(object sender, RoutedEventArgs e) { pan = default; ZoomTo(1); Draw(); }

    // Ctrl+휠은 확대, 확대 중에는 휠로 판을 옮깁니다 (Shift는 가로).
    void OnStageWheel(object sender, MouseWheelEventArgs e)
    {
        // With Ctrl, each wheel notch changes zoom by a factor of 1.1 up or down.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            ZoomTo(zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1));
            e.Handled = true;
            return;
        }
        // When zoomed in, one standard notch of 120 moves the board 40 units, vertically or, with
        // Shift, horizontally. At fit size the wheel event is left unhandled.
        if (zoom > 1)
        {
            pan += Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                ? new Vector(e.Delta / 3.0, 0) : new Vector(0, e.Delta / 3.0);
            PlaceBoard();
            e.Handled = true;
        }
    }

    void OnGuidesShown(object sender, RoutedEventArgs e)
    {
        if (Settings != null)
        {
            // Both toggles are saved together, whichever one was clicked.
            Settings.EditorShowsGrid = GridToggle.IsChecked == true;
            Settings.EditorShowsRulers = RulersToggle.IsChecked == true;
            Settings.Save();
        }
        Draw();
    }

    void DrawGuides(double wide, double high)
    {
        if (GridToggle.IsChecked == true)
        {
            // 가로 16칸 눈금과 가운데 선
            double step = wide / 16;
            // The grid step is a sixteenth of the slide width and is used in both directions, so
            // the cells are square. The 0.01 slack lets the last line land on the edge despite
            // rounding in the running sum; a 1920 by 1080 slide gives a step of 120, with 17
            // vertical and 10 horizontal lines.
            var grid = new StreamGeometry();
            using (var c = grid.Open())
            {
                for (double x = 0; x <= wide + 0.01; x += step)
                {
                    c.BeginFigure(new Point(x * scale, 0), false, false);
                    c.LineTo(new Point(x * scale, high * scale), true, false);
                }
                for (double y = 0; y <= high + 0.01; y += step)
                {
                    c.BeginFigure(new Point(0, y * scale), false, false);
                    c.LineTo(new Point(wide * scale, y * scale), true, false);
                }
            }
            // The geometry is frozen and the path ignores hit testing, so clicks pass through to
            // the element boxes.
            grid.Freeze();
            Overlay.Children.Add(new System.Windows.Shapes.Path
            {
                Data = grid, Stroke = GridLine, StrokeThickness = 1, IsHitTestVisible = false
            });
            // Thicker lines mark the centre of each axis.
            var middle = new StreamGeometry();
            using (var c = middle.Open())
            {
                c.BeginFigure(new Point(wide / 2 * scale, 0), false, false);
                c.LineTo(new Point(wide / 2 * scale, high * scale), true, false);
                c.BeginFigure(new Point(0, high / 2 * scale), false, false);
                c.LineTo(new Point(wide * scale, high / 2 * scale), true, false);
            }
            middle.Freeze();
            Overlay.Children.Add(new System.Windows.Shapes.Path
            {
                Data = middle, Stroke = GridMiddle, StrokeThickness = 1.5, IsHitTestVisible = false
            });
        }
        if (RulersToggle.IsChecked == true)
        {
            // 눈금자는 가로 8칸마다 숫자를 적습니다
            double step = wide / 8;
            // Ruler labels come every eighth of the width on both axes, written as whole slide
            // units. For 1920 by 1080 that is 0 to 1920 in steps of 240 across, and 0 to 960 down.
            for (double x = 0; x <= wide + 0.01; x += step)
            {
                var mark = new TextBlock
                {
                    Text = $"{(int)x}", FontSize = 9, Foreground = RulerText,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(mark, x * scale + 2);
                // Negative canvas positions put the labels into the margin that Draw reserved
                // outside the board.
                Canvas.SetTop(mark, -14);
                Overlay.Children.Add(mark);
            }
            for (double y = 0; y <= high + 0.01; y += step)
            {
                var mark = new TextBlock
                {
                    Text = $"{(int)y}", FontSize = 9, Foreground = RulerText,
                    IsHitTestVisible = false, Width = 30, TextAlignment = TextAlignment.Right
                };
                // Left labels sit in a 30-unit right-aligned column, so numbers of different
                // widths end at the same spot.
                Canvas.SetLeft(mark, -33);
                Canvas.SetTop(mark, y * scale - 6);
                Overlay.Children.Add(mark);
            }
        }
        // Snap lines from the current drag are drawn across the whole slide.
        foreach (var (vertical, at) in guides)
        {
            var line = vertical
                ? new Line { X1 = at * scale, X2 = at * scale, Y1 = 0, Y2 = high * scale }
                : new Line { X1 = 0, X2 = wide * scale, Y1 = at * scale, Y2 = at * scale };
            line.Stroke = Accent;
            line.StrokeThickness = 1;
            line.IsHitTestVisible = false;
            Overlay.Children.Add(line);
        }
    }

    // 끌어 옮기는 틀을 가장자리·가운데에 맞추고 맞춤선을 남깁니다.
    SlideFrame Snapped(SlideFrame f)
    {
        // Old lines are cleared on every call, so a frame that no longer snaps leaves none behind.
        guides.Clear();
        if (layout == null || layout.Size.Length < 2 || scale <= 0)
            return f;
        // The tolerance is 6 screen units expressed in slide units: 12 at scale 0.5 and 3 at scale
        // 2.
        var (snapped, found) = SlideGeometry.Snap(
            f, layout.Size[0], layout.Size[1], 6 / scale);
        guides.AddRange(found);
        return snapped;
    }

    void DrawOutlines()
    {
        // The overlay is rebuilt from scratch each time; nothing drawn earlier is reused.
        Overlay.Children.Clear();
        if (layout == null)
            return;
        if (layout.Size.Length >= 2)
            DrawGuides(layout.Size[0], layout.Size[1]);
        // 안전 영역 두 겹 (동작·자막)
        if (SafeAreas.IsChecked == true && layout.Size.Length >= 2)
        {
            // Two dashed insets at 3.5% and 5% of each side; on 1920 by 1080 the inner one is 1728
            // by 972 at (96, 54).
            double wide = layout.Size[0], high = layout.Size[1];
            foreach (var (margin, brush) in new[] { (0.035, ActionSafe), (0.05, TitleSafe) })
            {
                var rect = new Rectangle
                {
                    Width = Math.Max(wide * (1 - 2 * margin) * scale, 1),
                    Height = Math.Max(high * (1 - 2 * margin) * scale, 1),
                    Stroke = brush, StrokeThickness = 1.5, StrokeDashArray = [4, 2.7],
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, wide * margin * scale);
                Canvas.SetTop(rect, high * margin * scale);
                Overlay.Children.Add(rect);
            }
        }
        // OrderBy is stable and puts false before true, so the Stacked order is kept and the
        // chosen element is drawn last.
        var shown = Stacked().OrderBy(e => e.Uuid == selected);  // 고른 것이 맨 위
        foreach (var element in shown)
        {
            // While dragging, the chosen element shows the working frame rather than its stored
            // one.
            var frame = element.Uuid == selected && working is { } dragged
                ? dragged : element.Shown;
            {
                var on = element.Uuid == selected;
                // The transparent fill makes the whole box hit-testable, not only its outline, and
                // its Tag holds the uuid that OnBoardPress reads. Boxes are at least 2 units each
                // way so tiny elements can still be clicked.
                var box = new Rectangle
                {
                    Width = Math.Max(frame.Width * scale, 2),
                    Height = Math.Max(frame.Height * scale, 2),
                    Stroke = on ? Accent : Faint,
                    StrokeThickness = on ? 2 : 1,
                    StrokeDashArray = on ? null : [4, 3],
                    Fill = Brushes.Transparent,
                    Tag = element.Uuid,
                    Cursor = Cursors.SizeAll,
                    ToolTip = element.Kind == "text" ? "글상자" : element.Kind == "image" ? "그림" : "도형"
                };
                Canvas.SetLeft(box, frame.X * scale);
                Canvas.SetTop(box, frame.Y * scale);
                Overlay.Children.Add(box);
                if (on)
                {
                    // 네 귀퉁이 손잡이
                    foreach (var (grip, x, y, cursor) in new[]
                    {
                        (Grip.TopLeft, frame.X, frame.Y, Cursors.SizeNWSE),
                        (Grip.TopRight, frame.X + frame.Width, frame.Y, Cursors.SizeNESW),
                        (Grip.BottomLeft, frame.X, frame.Y + frame.Height, Cursors.SizeNESW),
                        (Grip.BottomRight, frame.X + frame.Width, frame.Y + frame.Height, Cursors.SizeNWSE)
                    })
                    {
                        // Grips exist only for the chosen element: 10 units square, centred on
                        // each corner by the −5 offset and tagged with their Grip.
                        var dot = new Rectangle
                        {
                            Width = 10, Height = 10, Fill = Accent,
                            Stroke = Brushes.White, StrokeThickness = 1,
                            Tag = grip, Cursor = cursor
                        };
                        Canvas.SetLeft(dot, x * scale - 5);
                        Canvas.SetTop(dot, y * scale - 5);
                        Overlay.Children.Add(dot);
                    }
                }
            }
        }
    }

    // 그리는 차례 — 글상자가 아닌 것 위에 글상자
    IEnumerable<SlideElement> Stacked()
    {
        // Drawing order is every non-text element in layout order, then every text element in
        // layout order.
        if (layout == null) return [];
        return layout.Elements.Where(e => e.Kind != "text")
            .Concat(layout.Elements.Where(e => e.Kind == "text"));
    }

    // 누른 자리의 요소들, 위에 그려진 것부터
    List<string> Under(Point point)
    {
        // The point is turned into slide units and tested against each stored frame, edges
        // included. The list is then reversed so the element drawn on top comes first.
        var x = point.X / scale;
        var y = point.Y / scale;
        return Stacked()
            .Where(e => x >= e.Shown.X && x <= e.Shown.X + e.Shown.Width
                && y >= e.Shown.Y && y <= e.Shown.Y + e.Shown.Height)
            .Reverse()
            .Select(e => e.Uuid)
            .ToList();
    }

    // ─── 고르고 바꾸기 ───

    void ShowInspector()
    {
        // Buttons and panels follow the kind of the chosen element; with no choice, only the
        // empty-state hints show.
        var element = Chosen();
        var isText = element?.Kind == "text";
        DeleteButton.IsEnabled = FrontButton.IsEnabled = BackButton.IsEnabled =
            DuplicateButton.IsEnabled = element != null;
        UndoButton.IsEnabled = undo.Count > 0;
        RedoButton.IsEnabled = redo.Count > 0;
        FirstTab.Content = element?.Kind == "image" ? "그림" : element?.Kind == "shape" ? "도형" : "글자";
        NothingChosen.Visibility = BoxNothing.Visibility =
            element == null ? Visibility.Visible : Visibility.Collapsed;
        FramePanel.Visibility = element == null ? Visibility.Collapsed : Visibility.Visible;
        WordsPanel.Visibility = VerticalPanel.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
        TemplatePlacePanel.Visibility = isText && element?.TemplatePlaced == true
            ? Visibility.Visible : Visibility.Collapsed;
        PicturePanel.Visibility = element?.Kind == "image" ? Visibility.Visible : Visibility.Collapsed;
        ShapePanel.Visibility = element?.Kind == "shape" ? Visibility.Visible : Visibility.Collapsed;
        OpacityPanel.Visibility = element?.Kind is "image" or "shape" ? Visibility.Visible : Visibility.Collapsed;
        ShowPages();
        // fieldsFor is updated even when nothing is chosen, so Commit has no target until another
        // element is picked.
        fieldsFor = element?.Uuid;
        if (element == null)
            return;
        // filling stays on while the fields are written, so change handlers ignore these values.
        filling = true;
        var frame = element.Shown;
        XField.Text = Number(frame.X); YField.Text = Number(frame.Y);
        WidthField.Text = Number(frame.Width); HeightField.Text = Number(frame.Height);
        // A missing opacity shows as 100%.
        OpacitySlider.Value = Math.Round((element.Opacity ?? 1) * 100);
        OpacityText.Text = $"{OpacitySlider.Value:0}%";
        ShapeColorField.Text = element.Kind == "shape" && element.Color is { } color ? Hex(color) : "";
        if (isText)
        {
            Words.Text = element.Text ?? "";
            // The selection is cleared before the text is set so a previously picked list item
            // does not override the font name.
            FontChoice.SelectedIndex = -1;
            FontChoice.Text = element.FontName ?? "";
            SizeField.Text = element.PointSize is { } size ? Number(size) : "";
            SpacingField.Text = Number(element.LineSpacing ?? 0);
            TrackingField.Text = Number(element.Tracking ?? 0);
            ColorField.Text = element.Color is { } textColor ? Hex(textColor) : "";
            AllCaps.IsChecked = element.AllCaps == true;
            Shrinks.IsChecked = element.Shrinks == true;
            ShadowOn.IsChecked = element.Shadow != null;
            // Missing shadow or outline settings show defaults: blur 5, strength 100%, width 4 and
            // an empty colour.
            ShadowBlur.Value = element.Shadow?.Blur ?? 5;
            ShadowStrength.Value = Math.Round((element.Shadow?.Alpha ?? 1) * 100);
            OutlineOn.IsChecked = element.Outline != null;
            OutlineWidth.Value = element.Outline?.Width ?? 4;
            OutlineColorField.Text = element.Outline is { } outline ? Hex(outline.Color) : "";
        }
        filling = false;
    }

    // 세 탭
    void OnTab(object sender, RoutedEventArgs e) => ShowPages();
    void ShowPages()
    {
        FirstPage.Visibility = FirstTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BoxPage.Visibility = BoxTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SlidePage.Visibility = SlideTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    SlideElement? Chosen()
    {
        // Null when nothing is chosen or the uuid is not in the current layout.
        return layout?.Elements.FirstOrDefault(e => e.Uuid == selected);
    }

    // ─── 옮기고 키우기 ───

    void OnBoardPress(object sender, MouseButtonEventArgs e)
    {
        // Focusing the overlay takes keyboard focus out of the fields, which the Tab case in OnKey
        // requires.
        Overlay.Focus();
        var heard = Commit();  // 칸에 적다가 여기를 누른 것도 빠뜨리지 않음
        var target = e.OriginalSource as FrameworkElement;
        var point = e.GetPosition(Overlay);
        cycleAt = null;
        // A grip resizes the current choice, a box selects it or starts a move, and anything else
        // clears the choice.
        if (target?.Tag is Grip grip && Chosen() is { } chosen)
            Begin(grip, point, chosen.Shown);
        else if (target?.Tag is string uuid
            && layout?.Elements.FirstOrDefault(x => x.Uuid == uuid) is { } element)
        {
            // 고른 것이 누른 자리 아래에 있으면 고름을 바로 바꾸지 않습니다.
            if (Chosen() is { } current && Under(point).Contains(current.Uuid))
            {
                // When the chosen element lies under the press, the choice is kept, and releasing
                // without a drag then steps down one layer through cycleAt. pendingTop names the
                // box actually clicked, unless it is the chosen one.
                cycleAt = point;
                pendingTop = uuid == current.Uuid ? null : uuid;
            }
            else
            {
                selected = uuid;
                ShowInspector();
            }
            // The drag starts from the clicked box's own frame, which is also the element that
            // OnBoardMove selects once the drag starts.
            Begin(Grip.Move, point, element.Shown);
        }
        else
        {
            selected = null;
            ShowInspector();
        }
        // A committed edit changes the slide and so needs a full render; otherwise only the
        // overlay is redrawn.
        if (heard) Draw(); else DrawOutlines();
        e.Handled = true;
    }

    void Begin(Grip grip, Point at, SlideFrame frame)
    {
        // Capturing the mouse keeps move and release events coming when the pointer leaves the
        // overlay.
        dragging = (grip, at, frame);
        working = frame;
        moving = false;
        Overlay.CaptureMouse();
    }

    void OnBoardMove(object sender, MouseEventArgs e)
    {
        // Moves without a drag, or with the left button up, are ignored.
        if (dragging is not { } drag
            || e.LeftButton != MouseButtonState.Pressed)
            return;
        var (grip, origin, frame) = drag;
        var point = e.GetPosition(Overlay);
        // Until the pointer passes the system drag distance the frame is not touched, so a plain
        // click never moves anything.
        if (!moving && Math.Abs(point.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(point.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // Once a real drag starts from a covered press, the clicked top box becomes the choice and
        // the layer cycle is dropped.
        if (!moving && pendingTop is { } inside)
        {
            selected = inside;
            cycleAt = null;
            ShowInspector();
        }
        pendingTop = null;
        moving = true;
        // Pointer offsets become slide units by dividing by scale.
        double dx = (point.X - origin.X) / scale, dy = (point.Y - origin.Y) / scale;
        // Shift를 누르면 옮길 때는 가로나 세로로만, 키울 때는 비율을 지킵니다.
        var keep = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // For a move with Shift, only the larger offset is kept: dx 30 and dy 8 move horizontally
        // only.
        if (keep && grip == Grip.Move)
        {
            if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0;
        }
        // Corner resizes keep at least 10 units each way, and the opposite corner stays fixed.
        // Frame (100, 100, 200, 100) dragged at its top-left by dx 250 gives X = min(350, 290) =
        // 290 and width max(−50, 10) = 10. Moves go through Snapped.
        working = grip switch
        {
            Grip.Move => Snapped(frame with { X = frame.X + dx, Y = frame.Y + dy }),
            Grip.TopLeft => new SlideFrame(Math.Min(frame.X + dx, frame.X + frame.Width - 10),
                Math.Min(frame.Y + dy, frame.Y + frame.Height - 10),
                Math.Max(frame.Width - dx, 10), Math.Max(frame.Height - dy, 10)),
            Grip.TopRight => new SlideFrame(frame.X,
                Math.Min(frame.Y + dy, frame.Y + frame.Height - 10),
                Math.Max(frame.Width + dx, 10), Math.Max(frame.Height - dy, 10)),
            Grip.BottomLeft => new SlideFrame(Math.Min(frame.X + dx, frame.X + frame.Width - 10),
                frame.Y, Math.Max(frame.Width - dx, 10), Math.Max(frame.Height + dy, 10)),
            _ => frame with { Width = Math.Max(frame.Width + dx, 10), Height = Math.Max(frame.Height + dy, 10) }
        };
        // Resizing never snaps, so stale lines are cleared. With Shift, the frame goes to
        // Proportional along with which edges move.
        if (grip != Grip.Move)
        {
            guides.Clear();
            if (keep && working is { } at)
                working = SlideGeometry.Proportional(frame, at,
                    grip is Grip.TopLeft or Grip.BottomLeft,
                    grip is Grip.TopLeft or Grip.TopRight, 10);
        }
        DrawOutlines();
    }

    void OnBoardRelease(object sender, MouseButtonEventArgs e)
    {
        // A release without a press on the overlay does nothing.
        if (dragging is not { } drag)
            return;
        Overlay.ReleaseMouseCapture();
        // Only a drag past the threshold yields a result, and the dragging state is reset before
        // any edit is applied.
        var result = moving ? working : null;
        dragging = null;
        working = null;
        moving = false;
        var clicked = cycleAt;
        cycleAt = null;
        pendingTop = null;
        guides.Clear();
        // The frame is sent rounded to whole units, and only if some side moved more than half a
        // unit. A press that stayed put on a covered spot steps to the next layer instead.
        if (result is { } moved && selected != null && Distance(moved, drag.Frame) > 0.5)
            Apply(Frame(selected, Rounded(moved)), reload: true);
        else if (clicked is { } point && Beneath(point) is { } under)
        {
            selected = under;
            ShowInspector();
            DrawOutlines();
        }
        else
            DrawOutlines();
    }

    // 겹친 자리를 누르면 한 번에 한 겹씩 내려가고, 맨 아래 다음은 맨 위입니다.
    string? Beneath(Point point)
    {
        // With the topmost-first list [A, B, C], a chosen B gives C and a chosen C wraps to A.
        // Fewer than two elements, or a choice not under the point, gives null.
        var covered = Under(point);
        var at = covered.IndexOf(selected ?? "");
        return covered.Count >= 2 && at >= 0 ? covered[(at + 1) % covered.Count] : null;
    }

    /// <summary>
    /// Largest absolute difference among the four frame values: (10, 20, 100, 50) against (10,
    /// 21.5, 100, 50) gives 1.5.
    /// </summary>
    static double Distance(SlideFrame a, SlideFrame b) =>
        new[] { a.X - b.X, a.Y - b.Y, a.Width - b.Width, a.Height - b.Height }.Max(Math.Abs);

    /// <summary>
    /// Math.Round without a mode rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
    /// </summary>
    static SlideFrame Rounded(SlideFrame f) =>
        new(System.Math.Round(f.X), System.Math.Round(f.Y), System.Math.Round(f.Width), System.Math.Round(f.Height));

    // ─── 키보드 ───

    void OnKey(object sender, KeyEventArgs e)
    {
        // PageUp·PageDown은 본 창의 슬라이드 넘기기로 보냅니다.
        if (MainWindow.RealKey(e) is Key.PageUp or Key.PageDown)
        {
            // Only unmodified presses are forwarded, and only to an owner that is a MainWindow; a
            // non-null result from SlideKey marks the key as handled.
            if (Keyboard.Modifiers == ModifierKeys.None
                && Owner is MainWindow parent
                && parent.SlideKey(MainWindow.RealKey(e), ModifierKeys.None, e.IsRepeat) is not null)
            {
                e.Handled = true;
                return;
            }
        }
        // Typing in text boxes and combo boxes keeps its own key handling.
        if (Keyboard.FocusedElement is TextBox or ComboBox or ComboBoxItem)
            return;
        // With a slider or list focused, arrows and Delete belong to that control.
        bool slider = Keyboard.FocusedElement is RangeBase or ListBox or ListBoxItem;
        // Ctrl is read as keep and Shift as big; big also makes arrow steps 10 instead of 1.
        bool keep = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool big = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        int step = big ? 10 : 1;
        switch (e.Key)
        {
            case Key.Tab:
                // 그리는 차례대로 다음 요소를 고릅니다 (Shift는 거꾸로)
                if (keep || Keyboard.FocusedElement != Overlay || layout?.Elements is not { Count: > 0 })
                    return;
                // Tab steps forward through the drawing order and Shift+Tab backwards, wrapping
                // round. With three elements, index 2 goes to 0, and index 0 with Shift goes to (0
                // + 2) % 3 = 2; with no choice, Tab picks the first and Shift+Tab the last.
                var stack = Stacked().Select(x => x.Uuid).ToList();
                var where = stack.IndexOf(selected ?? "");
                selected = stack[where < 0 ? (big ? stack.Count - 1 : 0)
                    : (where + (big ? stack.Count - 1 : 1)) % stack.Count];
                ShowInspector();
                DrawOutlines();
                break;
            case Key.OemPlus or Key.Add when keep:
                ZoomTo(zoom * 1.25);
                break;
            case Key.OemMinus or Key.Subtract when keep:
                ZoomTo(zoom / 1.25);
                break;
            case Key.D0 or Key.NumPad0 when keep:
                OnZoomFit(this, new RoutedEventArgs());
                break;
            // Ctrl+Shift+Z must come before Ctrl+Z, since switch cases are tested in order and the
            // plain Ctrl case would also match.
            case Key.Z when keep && big:
                OnRedo(this, new RoutedEventArgs());
                break;
            case Key.Z when keep:
                OnUndo(this, new RoutedEventArgs());
                break;
            case Key.Y when keep:
                OnRedo(this, new RoutedEventArgs());
                break;
            case Key.D when keep && selected != null:
                OnDuplicate(this, new RoutedEventArgs());
                break;
            case Key.Delete or Key.Back when selected != null && !slider:
                OnDelete(this, new RoutedEventArgs());
                break;
            case Key.Left or Key.Right or Key.Up or Key.Down when !slider && Chosen() is { } picked:
                // 화살표로 1씩, Shift와 함께 10씩 옮깁니다
                var frame = picked.Shown;
                // Each arrow press is applied at once as a frame edit and becomes its own undo
                // step.
                var moved = e.Key switch
                {
                    Key.Left => frame with { X = frame.X - step },
                    Key.Right => frame with { X = frame.X + step },
                    Key.Up => frame with { Y = frame.Y - step },
                    _ => frame with { Y = frame.Y + step }
                };
                Apply(Frame(picked.Uuid, moved), reload: true);
                break;
            default:
                // Unhandled keys return before e.Handled is set, so they keep their normal
                // routing.
                return;
        }
        e.Handled = true;
    }


    // ─── 더하기 ───

    // 가운데에 새 글상자를 더합니다.
    void OnAddText(object sender, RoutedEventArgs e)
    {
        // The new box is centred, at most 1200 by 240 and at most 80% by 30% of the slide. On 1920
        // by 1080 that is 1200 by 240 at (360, 420).
        if (layout == null)
            return;
        Commit();
        double wide = layout.Size[0], high = layout.Size[1];
        double w = Math.Round(Math.Min(1200, wide * 0.8));
        double h = Math.Round(Math.Min(240, high * 0.3));
        // The new uuid is passed as select, so the box is chosen after the reload. The words field
        // then gets focus with its text selected for replacing.
        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        Apply(new JsonObject
        {
            ["op"] = "addText",
            ["uuid"] = uuid,
            ["frame"] = FrameNode(new SlideFrame(Math.Round((wide - w) / 2), Math.Round((high - h) / 2), w, h)),
            ["text"] = "새 글"
        }, uuid, reload: true);
        Words.Focus();
        Words.SelectAll();
    }

    void OnAddShape(object sender, RoutedEventArgs e)
    {
        if (layout == null) return;
        Commit();
        double wide = layout.Size[0], high = layout.Size[1];
        // A centred square 30% of the shorter side: 324 at (798, 378) on 1920 by 1080.
        double side = Math.Round(Math.Min(wide, high) * 0.3);
        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        Apply(new JsonObject
        {
            ["op"] = "addShape",
            ["uuid"] = uuid,
            ["frame"] = FrameNode(new SlideFrame(Math.Round((wide - side) / 2), Math.Round((high - side) / 2), side, side))
        }, uuid, reload: true);
    }

    void OnSafeAreas(object sender, RoutedEventArgs e) => DrawOutlines();

    void OnAddPicture(object sender, RoutedEventArgs e)
    {
        if (layout == null) return;
        Commit();
        // The dialog opens in the images folder under the app root.
        var open = new Microsoft.Win32.OpenFileDialog
        {
            Title = "슬라이드에 넣을 그림",
            Filter = "그림|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.heic;*.tif;*.tiff|모든 파일|*.*",
            InitialDirectory = Path.Combine(AppPaths.Root, "이미지")
        };
        if (open.ShowDialog(this) != true)
            return;
        double wide = layout.Size[0], high = layout.Size[1];
        // 슬라이드의 60% 안에 맞게 비율 그대로 맞춥니다
        var (iw, ih) = PixelSize(open.FileName) ?? (wide, high);
        // If the size cannot be read, the slide size is used, so the picture fills 60% of the
        // slide. A 4000 by 3000 image on 1920 by 1080 gets min(0.288, 0.216) = 0.216, giving 864
        // by 648 at (528, 216); smaller images are scaled up the same way.
        double shrink = Math.Min(wide * 0.6 / iw, high * 0.6 / ih);
        double w = System.Math.Round(iw * shrink), h = System.Math.Round(ih * shrink);
        var uuid = Guid.NewGuid().ToString().ToUpperInvariant();
        Apply(new JsonObject
        {
            ["op"] = "addPicture",
            ["uuid"] = uuid,
            ["frame"] = FrameNode(new SlideFrame(Math.Round((wide - w) / 2), Math.Round((high - h) / 2), w, h)),
            ["path"] = open.FileName,
            ["fit"] = "fit"
        }, uuid, reload: true);
    }

    // 그림 파일의 픽셀 크기
    static (double, double)? PixelSize(string file)
    {
        // The frame is created with DelayCreation and no caching, and only its pixel size is read;
        // zero sizes give null.
        try
        {
            using var stream = File.OpenRead(file);
            var frame = BitmapFrame.Create(stream,
                BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);
            return frame.PixelWidth > 0 && frame.PixelHeight > 0
                ? (frame.PixelWidth, frame.PixelHeight) : null;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException
            or FileFormatException or ArgumentException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            // Unreadable or unsupported files give null, and the caller falls back to the slide
            // size.
            return null;
        }
    }

    void OnDelete(object sender, RoutedEventArgs e)
    {
        // Only the notes are committed, so fields for the element about to be removed are not
        // sent. Clearing fieldsFor also stops a later focus loss from sending them.
        if (selected != null)
        {
            CommitNotes();
            fieldsFor = null;  // 지울 글상자의 칸이 뒤늦게 적히지 않게
            // Apply reloads by default, and Load runs again once the selection is cleared.
            Apply(new JsonObject { ["op"] = "delete", ["uuid"] = selected });
            selected = null;
            Load();
        }
    }

    /// <summary>
    /// Front passes int.MaxValue and back passes 0 as the target position of the order op.
    /// </summary>
    void OnFront(object sender, RoutedEventArgs e) => Arrange(int.MaxValue);
    void OnBack(object sender, RoutedEventArgs e) => Arrange(0);

    // ─── 되돌리기·다시 실행 ───

    void OnUndo(object sender, RoutedEventArgs e)
    {
        // Typed values are committed first, so they become the newest step and are the first thing
        // undone.
        Commit();
        // A step that is restored is pushed onto redo as the inverse that RestoreSlide returns.
        if (undo.TryPop(out var step))
            if (PutBack(step.Index, step.Slide, step.Version) is { } inverse)
                redo.Push((step.Index, inverse.Slide, inverse.Version));
        Load();
    }

    void OnRedo(object sender, RoutedEventArgs e)
    {
        // If Commit wrote anything, redo only reloads, since a new revision from that commit
        // clears the redo stack through Apply.
        if (Commit() || !redo.TryPop(out var step))
        {
            Load();
            return;
        }
        if (PutBack(step.Index, step.Slide, step.Version) is { } inverse)
            undo.Push((step.Index, inverse.Slide, inverse.Version));
        Load();
    }

    (JsonNode Slide, string Version)? PutBack(int at, JsonNode slide, string version)
    {
        try
        {
            // RestoreSlide puts the saved slide back at the given version and returns the state it
            // replaced. The editor then moves to that slide, which may not be the one on screen,
            // and refreshes its thumbnail.
            var result = library.RestoreSlide(path, at, version, slide);
            index = at;
            changed(at);
            if (at < strip.Count)
                DrawStripSoon(strip[at]);
            return result;
        }
        catch (EngineException exception)
        {
            // On failure the status shows the message, and null tells the caller to push nothing.
            Status.Text = KoreanText.KeepAll(exception.Message);
            return null;
        }
    }

    void Arrange(int to)
    {
        // Needs both a chosen element and a loaded layout.
        if (selected is not { } uuid || layout == null)
            return;
        Commit();
        Apply(new JsonObject { ["op"] = "order", ["uuid"] = uuid, ["to"] = to });
    }

    // ─── 칸 적기 ───

    // 적던 칸들을 슬라이드에 옮겨 적습니다. 바뀐 것이 있었으면 true.
    bool Commit()
    {
        // Notes are committed first, then the fields of the element in fieldsFor. Nothing more is
        // sent while filling or if that element is gone.
        var heard = CommitNotes();
        if (filling || fieldsFor is not { } uuid
            || layout?.Elements.FirstOrDefault(x => x.Uuid == uuid) is not { } element)
            return heard;
        if (element.Kind == "text")
        {
            // Text is compared after line-ending normalisation, so unchanged text is not sent.
            var text = Lines(Words.Text);
            if (text != (element.Text ?? ""))
            {
                // Each Apply here passes reload false, which still re-reads layout, so the next
                // edit in this method is sent against the current version.
                Apply(new JsonObject { ["op"] = "text", ["uuid"] = uuid, ["text"] = text }, reload: false);
                heard = true;
            }
            // An empty font box never clears the font.
            var font = FontChoice.Text.Trim();
            if (font.Length > 0 && font != element.FontName)
            {
                Apply(new JsonObject { ["op"] = "style", ["uuid"] = uuid, ["fontName"] = font }, reload: false);
                heard = true;
            }
            // Each number is sent only when it differs from the shown value and lies in range:
            // size 4 to 1000, line spacing 0 to 120 and tracking −50 to 50.
            foreach (var (field, key, value, least, most) in new[]
            {
                (SizeField, "pointSize", element.PointSize ?? 0, 4.0, 1000.0),
                (SpacingField, "lineSpacing", element.LineSpacing ?? 0, 0.0, 120.0),
                (TrackingField, "tracking", element.Tracking ?? 0, -50.0, 50.0)
            })
            {
                if (Typed(field, value, least, most) is { } typed)
                {
                    Apply(new JsonObject { ["op"] = "style", ["uuid"] = uuid, [key] = typed }, reload: false);
                    heard = true;
                }
            }
        }
        // Frame fields apply to every kind and are sent when any side differs by more than half a
        // unit.
        if (ReadFrame() is { } frame && Distance(frame, element.Shown) > 0.5)
        {
            Apply(Frame(uuid, frame), reload: false);
            heard = true;
        }
        return heard;
    }

    void OnWordsDone(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Load afterwards refreshes the fields from what the library stored.
        Commit();
        Load();
    }

    bool CommitNotes()
    {
        // Skipped while filling, with no layout, or when the normalised text matches the stored
        // notes.
        if (filling || layout == null || Lines(NotesBox.Text) == (layout.Notes ?? ""))
            return false;
        Apply(new JsonObject { ["op"] = "notes", ["text"] = Lines(NotesBox.Text) }, reload: false);
        return true;
    }

    void OnNotesDone(object sender, KeyboardFocusChangedEventArgs e) => CommitNotes();

    // 칸의 숫자가 바뀌었고 허용 폭 안이면 그 값을 돌려줍니다.
    static double? Typed(TextBox field, double value, double least, double most)
    {
        // The field text is compared with the value as Number prints it, rounded to one decimal
        // with a dot, so an untouched field returns null. With 72 stored, "72" gives null and "80"
        // gives 80, while "2000" for a size is out of range and gives null.
        var text = field.Text.Trim();
        return text != Number(value)
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var typed)
            && double.IsFinite(typed) && typed >= least && typed <= most
            ? typed : null;
    }

    /// <summary>
    /// CRLF is replaced first, then any lone CR, so "a\r\nb\rc" becomes "a\nb\nc".
    /// </summary>
    static string Lines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Picking from the list, or pressing Enter in the font box, sends the font at once without
    /// waiting for Commit.
    /// </summary>
    void OnFontPicked(object sender, EventArgs e) => OnFontTyped(sender, null);

    void OnFontKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        OnFontTyped(sender, null);
        e.Handled = true;
    }

    /// <summary>
    /// Only text elements take a font, and an empty or unchanged name is not sent.
    /// </summary>
    void OnFontTyped(object sender, KeyboardFocusChangedEventArgs? e)
    {
        if (filling || Chosen() is not { Kind: "text" } element)
            return;
        var font = FontChoice.Text.Trim();
        if (font.Length > 0 && font != element.FontName)
            Restyle("fontName", font);
    }

    void OnSizeKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        OnSizeDone(sender, null);
        e.Handled = true;
    }

    /// <summary>
    /// Enter or focus loss sends a changed size at once, within 4 to 1000.
    /// </summary>
    void OnSizeDone(object sender, KeyboardFocusChangedEventArgs? e)
    {
        if (filling || Chosen() is not { Kind: "text" } element)
            return;
        if (Typed(SizeField, element.PointSize ?? 0, 4, 1000) is { } size)
            Restyle("pointSize", size);
    }

    void OnSpacingKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        OnSpacingDone(sender, null);
        e.Handled = true;
    }

    /// <summary>
    /// Shared by the line spacing and tracking fields; the sender decides which value is read and
    /// sent.
    /// </summary>
    void OnSpacingDone(object sender, KeyboardFocusChangedEventArgs? e)
    {
        if (filling || Chosen() is not { Kind: "text" } element)
            return;
        if (sender == SpacingField && Typed(SpacingField, element.LineSpacing ?? 0, 0, 120) is { } spacing)
        {
            Restyle("lineSpacing", spacing);
            return;
        }
        if (sender == TrackingField && Typed(TrackingField, element.Tracking ?? 0, -50, 50) is { } tracking)
            Restyle("tracking", tracking);
    }

    // ─── 글·무늬·그림틀 바꾸기 ───

    void OnAllCaps(object sender, RoutedEventArgs e) => Look("allCaps", AllCaps.IsChecked == true);
    /// <summary>
    /// Checkbox toggles send a look op with the new boolean right away.
    /// </summary>
    void OnShrinks(object sender, RoutedEventArgs e) => Look("shrinks", Shrinks.IsChecked == true);

    /// <summary>
    /// Turning shadow or outline on or off is a single boolean; their details are sent separately
    /// by SaveShadow and SaveOutline.
    /// </summary>
    void OnShadowSwitched(object sender, RoutedEventArgs e) =>
        Look("shadow", ShadowOn.IsChecked == true);

    void OnShadowDone(object sender, MouseButtonEventArgs e) => SaveShadow();
    void OnShadowKey(object sender, KeyEventArgs e) => SaveShadow();

    // 흐림·세기 가운데 바뀐 것만 보냅니다.
    void SaveShadow()
    {
        // Only an element that already has a shadow is updated.
        if (filling || fieldsFor is not { } uuid || Chosen() is not { Kind: "text" } element
            || element.Shadow is not { } look)
            return;
        var edit = new JsonObject { ["op"] = "look", ["uuid"] = uuid };
        // Blur is sent in whole steps and strength as a fraction in hundredths. A key is added
        // only if its value moved by at least half a step, and the edit is sent only if it holds
        // more than op and uuid.
        double blur = Math.Round(ShadowBlur.Value), alpha = Math.Round(ShadowStrength.Value) / 100;
        if (Math.Abs(blur - look.Blur) >= 0.5) edit["shadowBlur"] = blur;
        if (Math.Abs(alpha - look.Alpha) >= 0.005) edit["shadowAlpha"] = alpha;
        if (edit.Count > 2) Apply(edit);
    }

    void OnOutlineSwitched(object sender, RoutedEventArgs e) =>
        Look("outline", OutlineOn.IsChecked == true);

    void OnOutlineDone(object sender, MouseButtonEventArgs e) => SaveOutline();
    void OnOutlineKey(object sender, KeyEventArgs e) => SaveOutline();

    // 테 굵기는 0.5 눈금으로 맞추고 바뀌었을 때만 보냅니다.
    void SaveOutline()
    {
        // Doubling, rounding and halving snaps to halves, so 3.3 becomes 3.5. The width is sent
        // only when it differs by at least 0.25 from the stored one.
        var width = Math.Round(OutlineWidth.Value * 2) / 2;
        if (!filling && Chosen() is { Kind: "text" } element
            && element.Outline is { } look && Math.Abs(width - look.Width) >= 0.25)
            Look("outlineWidth", width);
    }

    void OnOutlineSwatch(object sender, RoutedEventArgs e)
    {
        // Swatch buttons carry their colour as a hex string in Tag.
        if ((sender as Button)?.Tag is string text)
            if (Colour(text) is { } colour)
                Look("outlineColor", colour);
    }

    void OnOutlineColorKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        // Enter sends the typed colour, or shows the expected format if it does not parse.
        if (Colour(OutlineColorField.Text) is { } colour)
            Look("outlineColor", colour);
        else
            Status.Text = "색은 #RRGGBB로 적습니다 (예: #000000)";
    }

    // 손으로 옮긴 배치 글을 다시 템플릿 자리로 돌립니다.
    void OnTemplatePlace(object sender, RoutedEventArgs e) =>
        Look("placedByHand", false);

    void OnSwatch(object sender, RoutedEventArgs e)
    {
        // Swatches and the colour fields both go through Recolour.
        if ((sender as Button)?.Tag is string text && Colour(text) is { } colour)
            Recolour(colour);
    }

    void OnColorKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box)
            return;
        e.Handled = true;
        if (Colour(box.Text) is { } colour)
            Recolour(colour);
        else
            Status.Text = "색은 #RRGGBB로 적습니다 (예: #FFD60A)";
    }

    // 도형은 투명도를 지킨 채 색을 바꾸고, 글상자는 글자색을 바꿉니다.
    void Recolour(JsonObject colour)
    {
        // A shape keeps its current alpha, or 1 when it has no colour, in place of the 1.0 that
        // Colour sets. Any other element gets the colour as a text style.
        if (Chosen() is { Kind: "shape" } shape)
        {
            colour["alpha"] = shape.Color?.Alpha ?? 1;
            Apply(new JsonObject
            {
                ["op"] = "shape", ["uuid"] = shape.Uuid, ["color"] = colour
            });
            return;
        }
        Restyle("color", colour);
    }

    void OnFit(object sender, RoutedEventArgs e)
    {
        // Fit buttons carry the fit mode in Tag and apply only to pictures.
        if ((sender as Button)?.Tag is not string fit || Chosen() is not { Kind: "image" } picture)
            return;
        Apply(new JsonObject { ["op"] = "picture", ["uuid"] = picture.Uuid, ["fit"] = fit });
    }

    void OnOpacitySliding(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // While the slider moves, only the label follows; SaveOpacity sends the value on mouse-up
        // or key.
        OpacityText.Text = $"{OpacitySlider.Value:0}%";
    }

    void OnOpacityDone(object sender, MouseButtonEventArgs e) => SaveOpacity();
    void OnOpacityKey(object sender, KeyEventArgs e) => SaveOpacity();

    void SaveOpacity()
    {
        if (filling || Chosen() is not { Kind: "image" or "shape" } focused)
            return;
        // The slider holds a percentage, so 75 becomes 0.75, and a change under 0.001 is not sent.
        // Pictures and shapes use different ops.
        var value = Math.Round(OpacitySlider.Value) / 100;
        if (Math.Abs(value - (focused.Opacity ?? 1)) < 0.001)
            return;
        Apply(new JsonObject
        {
            ["op"] = focused.Kind == "image" ? "picture" : "shape",
            ["uuid"] = focused.Uuid,
            ["opacity"] = value
        });
    }

    // 고른 요소의 사본을 조금 비켜 놓습니다.
    void OnDuplicate(object sender, RoutedEventArgs e)
    {
        if (Chosen() is not { } original)
            return;
        Commit();
        // The copy gets a new uuid, the original's size and an offset of 40 units right and down,
        // and it is chosen after the reload.
        var copy = Guid.NewGuid().ToString().ToUpperInvariant();
        var click = original.Shown;
        double left = click.X + 40, top = click.Y + 40;
        Apply(new JsonObject
        {
            ["op"] = "duplicate",
            ["uuid"] = original.Uuid,
            ["copy"] = copy,
            ["frame"] = FrameNode(click with { X = left, Y = top })
        }, copy, reload: true);
    }

    void OnAlign(object sender, RoutedEventArgs e)
    {
        // Alignment buttons carry a number in Tag, and a Tag that does not parse sends nothing.
        if ((sender as Button)?.Tag is string tag && int.TryParse(tag, out var alignment))
            Restyle("alignment", alignment);
    }

    void OnVertical(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is string tag && int.TryParse(tag, out var vertical))
            Restyle("verticalAlignment", vertical);
    }

    void OnFrameKey(object sender, KeyEventArgs e)
    {
        // Pressing Enter in a frame field, or leaving it, commits and reloads, so the fields show
        // the stored, reformatted values.
        if (e.Key == Key.Enter) { Commit(); Load(); e.Handled = true; }
    }
    void OnFrameDone(object sender, KeyboardFocusChangedEventArgs e) { Commit(); Load(); }

    SlideFrame? ReadFrame()
    {
        // Unparsable text becomes NaN, which fails the finiteness check. A frame with any bad
        // field, or with a side below 1, is therefore null, and Commit sends no frame.
        double Read(TextBox field) =>
            double.TryParse(field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;
        var frame = new SlideFrame(Read(XField), Read(YField), Read(WidthField), Read(HeightField));
        return new[] { frame.X, frame.Y, frame.Width, frame.Height }.All(double.IsFinite)
            && frame.Width >= 1 && frame.Height >= 1 ? frame : null;
    }

    void Restyle(string field, JsonNode value)
    {
        // Style edits target fieldsFor, the element whose fields are open.
        if (fieldsFor is not { } uuid)
            return;
        Apply(new JsonObject { ["op"] = "style", ["uuid"] = uuid, [field] = value });
    }

    void Look(string field, JsonNode value)
    {
        // Look edits are dropped while fields are being filled.
        if (filling || fieldsFor is not { } uuid)
            return;
        Apply(new JsonObject { ["op"] = "look", ["uuid"] = uuid, [field] = value });
    }

    // 편집을 엔진에 보내고, 슬라이드가 바뀌었으면 되돌리기 기록을 쌓습니다.
    // reload가 false면 화면은 그대로 두고 요소 목록만 새로 읽습니다.
    void Apply(JsonObject edit, string? select = null, bool reload = true)
    {
        // Every edit is sent as a one-op array along with the current layout version.
        if (layout == null)
            return;
        try
        {
            var (version, revision) = library.EditSlide(path, index, layout.Version,
                new JsonArray { edit });
            // Only a changed revision records an undo step, clears redo, notifies the owner and
            // redraws that slide's thumbnail. An edit the library left unchanged leaves the
            // history alone.
            if (revision != layout.Version)
            {
                undo.Push((index, version, revision));
                redo.Clear();
                changed(index);
                if (index < strip.Count)
                    DrawStripSoon(strip[index]);
            }
            Status.Text = "";
            // Setting selected after success lets new or copied elements be chosen by the Load
            // that follows.
            if (select != null)
                selected = select;
        }
        catch (EngineException exception)
        {
            Status.Text = KoreanText.KeepAll(exception.Message);
            applyFailed = true;  // 실패를 닫기에 알림 — 적은 글이 소리 없이 사라지지 않게
        }
        // With reload, the whole view is refreshed. Without it, only layout is re-read, keeping
        // the old one if the read fails, so callers batching several edits send the newest version
        // each time.
        if (reload)
            Load();
        else if (layout != null)
        {
            try
            {
                layout = library.SlideElements(path, index);
            }
            catch (EngineException) { }
        }
    }

    /// <summary>
    /// Builds the frame op that moves or resizes one element.
    /// </summary>
    static JsonObject Frame(string uuid, SlideFrame frame) =>
        new() { ["op"] = "frame", ["uuid"] = uuid, ["frame"] = FrameNode(frame) };

    static JsonObject FrameNode(SlideFrame f) => new()
    {
        ["x"] = f.X, ["y"] = f.Y, ["width"] = f.Width, ["height"] = f.Height
    };

    /// <summary>
    /// Accepts six hex digits with an optional leading # and surrounding spaces trimmed. "#FF8000"
    /// gives red 1.0, green 128/255 ≈ 0.502, blue 0 and alpha 1; any other length or non-hex text
    /// gives null.
    /// </summary>
    static JsonObject? Colour(string text)
    {
        var hex = text.Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return null;
        int red = value >> 16 & 0xFF, green = value >> 8 & 0xFF, blue = value & 0xFF;
        return new JsonObject { ["red"] = red / 255.0, ["green"] = green / 255.0, ["blue"] = blue / 255.0, ["alpha"] = 1.0 };
    }

    /// <summary>
    /// Each channel is clamped to 0..1, scaled by 255, rounded and written as two uppercase hex
    /// digits. For example, 0.5 gives 127.5, which rounds to even as 128 and is written 80; alpha
    /// is not written.
    /// </summary>
    static string Hex(SlideColor c) =>
        $"#{(int)Math.Round(Math.Clamp(c.Red, 0, 1) * 255):X2}{(int)Math.Round(Math.Clamp(c.Green, 0, 1) * 255):X2}{(int)Math.Round(Math.Clamp(c.Blue, 0, 1) * 255):X2}";
}

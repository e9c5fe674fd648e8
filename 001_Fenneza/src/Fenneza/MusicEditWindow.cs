/*
 * Edits which part of one audio file gets played (start, end, fades, what happens at the end, a
 * loop range and named markers) and keeps it all in an immutable cue record, draft. Typed fields,
 * sliders and the combo box call Changed, which rebuilds draft through Built, writes the fitted
 * values back with Fill and repaints with DrawWave. Dragging an edge or marker bar on the waveform
 * edits draft directly, updates only the time boxes while moving, and refits on release. Peaks
 * load on a background task once the window is loaded. A 100 ms timer moves the playhead line from
 * the playhead callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Fenneza;

/// <summary>
/// 음악 카드에서 파일 하나의 듣는 구간 — 시작·끝·페이드·곡이 끝났을 때 할 일.
/// 파일은 자르지 않고, 틀어 주는 조각만 정해진다. 듣기는 파형에서 누른 자리부터,
/// 편집한 대로.
/// </summary>
public sealed class MusicEditWindow : Window
{
    /// <summary>
    /// Canvas height; bars are drawn around the middle (60) with peaks scaled by 56, so a peak of 1
    /// leaves 4 px free at top and bottom.
    /// </summary>
    private const double WaveHeight = 120;
    /// <summary>
    /// Clamped to at least 1 second so X, Seconds and Fitted always get a positive range, e.g. a
    /// 0.3 s length becomes 1.
    /// </summary>
    private readonly double duration;
    /// <summary>
    /// Receives the built cue on save and null when the edit is cleared.
    /// </summary>
    private readonly Action<Fenneza.Media.AudioCue?> save;
    /// <summary>
    /// Returns a message to show in the note when playing fails, or null.
    /// </summary>
    private readonly Func<Fenneza.Media.AudioCue, double, string?> listen;
    private readonly Action stopListening;
    /// <summary>
    /// Null when nothing is playing; both the playhead line and the marker button depend on that.
    /// </summary>
    private readonly Func<double?> playhead;
    private readonly Canvas wave = new()
    {
        Height = WaveHeight, Background = Brushes.Transparent, ClipToBounds = true, Cursor = Cursors.Hand,
    };
    private readonly TextBox startBox = Field();
    private readonly TextBox endBox = Field();
    private readonly TextBox loopStartBox = Field();
    private readonly TextBox loopEndBox = Field();
    private readonly Slider fadeIn = Fader(), fadeOut = Fader();
    private readonly TextBlock fadeInText = Small(), fadeOutText = Small(), note = Small();
    private readonly ComboBox endAction = new()
    {
        MinWidth = 130, ItemsSource = Fenneza.Media.AudioCue.EndActions.Select(a => a.Label).ToList(),
    };
    /// <summary>
    /// Marker rows bound to the list; typed names and times live here until Built reads them back
    /// into draft.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<MarkerRow> markers = [];
    private readonly DispatcherTimer ticker = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private IReadOnlyList<float> peaks = [];
    /// <summary>
    /// Normally the output of Fitted(duration); during a drag OnWaveMove stores unfitted values
    /// until OnWaveUp refits.
    /// </summary>
    private Fenneza.Media.AudioCue draft;
    /// <summary>
    /// Recreated on every DrawWave because clearing the canvas removes it; stays null while the
    /// canvas has no width.
    /// </summary>
    private Line? head;
    /// <summary>
    /// Tag of the bar being dragged: "start", "end" or a marker Id as text; null when no drag is
    /// active.
    /// </summary>
    private string? dragging;
    /// <summary>
    /// Set while code writes into controls, so the ValueChanged and SelectionChanged handlers that
    /// call Changed return early instead of rebuilding draft from half-written fields.
    /// </summary>
    private bool filling;

    public MusicEditWindow(string name, double length, Fenneza.Media.AudioCue? cue, Func<IReadOnlyList<float>> read,
        Action<Fenneza.Media.AudioCue?> save, Func<Fenneza.Media.AudioCue, double, string?> listen,
        Action stopListening, Func<double?> playhead)
    {
        duration = Math.Max(length, 1);
        // With no cue, editing starts from a default cue, fitted to the duration like every later
        // draft.
        draft = (cue ?? new Fenneza.Media.AudioCue()).Fitted(duration);
        this.save = save;
        this.listen = listen;
        this.stopListening = stopListening;
        this.playhead = playhead;
        Title = "음악 편집 — " + name;
        Width = 760;
        Height = 640;
        MinWidth = 600;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Resource("Surface");
        Foreground = Resource("Text");
        FontFamily = new FontFamily("Segoe UI, Malgun Gothic");
        FontSize = 13;

        var root = new DockPanel { Margin = new Thickness(18) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock
        {
            Text = name, FontSize = 15, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        header.Children.Add(new TextBlock
        {
            Text = $"길이 {Fenneza.Media.AudioCue.Clock(length)} · 파일은 자르지 않습니다 — 이 곡을 재생할 때만 적용",
            FontSize = 11, Foreground = Resource("SecondaryText"), Margin = new Thickness(0, 3, 0, 0),
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var waveBorder = new Border { Background = Resource("Panel"), CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Child = wave };
        var waveHint = Small();
        waveHint.Text = "파형을 누르면 그 자리부터 듣기 · 초록 선을 끌어 시작·끝 · 주황 마커도 끌어서 옮김";
        waveHint.Margin = new Thickness(2, 4, 0, 10);
        var waveBlock = new StackPanel();
        waveBlock.Children.Add(waveBorder);
        waveBlock.Children.Add(waveHint);
        DockPanel.SetDock(waveBlock, Dock.Top);
        root.Children.Add(waveBlock);

        var actions = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        var leftActions = new StackPanel { Orientation = Orientation.Horizontal };
        leftActions.Children.Add(Button("듣기", (_, _) => Listen(Built().Start), "시작 지점부터 편집한 대로 들어 봅니다"));
        leftActions.Children.Add(Button("멈춤", (_, _) => stopListening(), gap: 6));
        leftActions.Children.Add(Button("편집 지우기", (_, _) =>
        {
            if (MessageBox.Show(this, "이 곡의 시작·끝·페이드·마커를 모두 지우고 파일 그대로 재생합니다.", "편집 지우기",
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) == MessageBoxResult.OK)
            {
                save(null);
                Close();
            }
        }, gap: 6));
        var rightActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        rightActions.Children.Add(Button("취소", (_, _) => Close()));
        var saveButton = Button("저장", (_, _) => { save(Built()); Close(); }, gap: 8);
        saveButton.IsDefault = true;
        rightActions.Children.Add(saveButton);
        actions.Children.Add(leftActions);
        actions.Children.Add(rightActions);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        note.Foreground = Resource("Warning");
        DockPanel.SetDock(note, Dock.Bottom);
        root.Children.Add(note);

        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Fields() });
        Content = root;

        // Runs after Fields has hooked the change handlers; the filling flag stops them from
        // firing Changed during this first fill.
        Fill();
        wave.SizeChanged += (_, _) => DrawWave();
        wave.MouseLeftButtonDown += OnWaveDown;
        wave.MouseMove += OnWaveMove;
        wave.MouseLeftButtonUp += OnWaveUp;
        ticker.Tick += (_, _) => MoveHead();
        // The timer starts before reading so the playhead moves while peaks load; on failure the
        // error goes to the note and peaks stay empty.
        Loaded += async (_, _) =>
        {
            ticker.Start();
            try { peaks = await Task.Run(read); }
            catch (Exception e) { note.Text = "파형을 읽지 못했습니다: " + e.Message; }
            DrawWave();
        };
        // Stops the timer so the playhead callback is no longer polled after closing.
        Closed += (_, _) => ticker.Stop();
    }

    /// <summary>
    /// True only after real peaks were drawn, because Path children are added only when peaks is
    /// non-empty.
    /// </summary>
    internal bool WaveDrawn => wave.Children.OfType<System.Windows.Shapes.Path>().Any();

    /// <summary>
    /// A problem from listen replaces the note; otherwise the note keeps whatever parse problems
    /// Built just wrote.
    /// </summary>
    private void Listen(double at) { if (listen(Built(), at) is { } problem) note.Text = problem; }

    private static Brush Resource(string key) => (Brush)Application.Current.FindResource(key);

    private static TextBox Field() => new() { Width = 70, Padding = new Thickness(4, 2, 4, 2) };

    /// <summary>
    /// Fade length in seconds, 0 to 10, snapping to half seconds.
    /// </summary>
    private static Slider Fader() => new()
    {
        Minimum = 0, Maximum = 10, TickFrequency = 0.5, IsSnapToTickEnabled = true, Width = 160, VerticalAlignment = VerticalAlignment.Center,
    };

    private static TextBlock Small() => new()
    {
        FontSize = 11, Foreground = (Brush)Application.Current.FindResource("SecondaryText"),
        VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
    };

    private static Button Button(string text, RoutedEventHandler click, string? tip = null, double gap = 0)
    {
        var button = new Button
        {
            Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(gap, 0, 0, 0), ToolTip = tip,
        };
        button.Click += click;
        return button;
    }

    private UIElement Fields()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int row = 0;
        // Each call adds an auto-height row with the label in column 0 and the value in column 1;
        // the shared row counter advances after each.
        void Row(string label, UIElement value, string? tip = null)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 6), ToolTip = tip };
            Grid.SetRow(l, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(l);
            grid.Children.Add(value);
            row++;
        }
        TextBlock Hint(string text)
        {
            var hint = Small();
            hint.Text = text;
            return hint;
        }

        Row("시작 · 끝", Line(startBox, new TextBlock { Text = "~", VerticalAlignment = VerticalAlignment.Center }, endBox, Hint("예: 0:12 · 끝을 비우면 파일 끝까지")));
        Row("페이드", Line(Hint("들어올 때"), fadeIn, fadeInText, Hint("나갈 때"), fadeOut, fadeOutText));
        Row("끝나면", Line(endAction, Hint("예배 전 음악은 다음 곡, 헌금송은 정지")));
        Row("구간 반복", Line(loopStartBox, new TextBlock { Text = "~", VerticalAlignment = VerticalAlignment.Center }, loopEndBox,
            Hint("기도 반주처럼 '풀기'를 누를 때까지 그 구간을 돕니다 · 비우면 없음")), "음악 카드의 '풀기'를 누르면 그 바퀴 끝에서 이어서 재생");

        var markerList = new ItemsControl { ItemsSource = markers, ItemTemplate = MarkerTemplate() };
        var addMarker = Button("+ 마커", (_, _) =>
        {
            // Uses the playing position, or the built start when nothing plays; the name uses
            // Count + 1, so with two rows the new one gets number 3.
            double at = playhead() ?? Built().Start;
            markers.Add(new MarkerRow(new Fenneza.Media.AudioMarker(Guid.NewGuid(), $"마커 {markers.Count + 1}", at)));
            Changed();
        }, "지금 듣는 자리(듣고 있지 않으면 시작 지점)에 마커를 넣습니다");
        addMarker.HorizontalAlignment = HorizontalAlignment.Left;
        addMarker.Margin = new Thickness(0, 4, 0, 0);
        var markerBlock = new StackPanel();
        markerBlock.Children.Add(markerList);
        markerBlock.Children.Add(addMarker);
        markerBlock.Children.Add(Hint("마커는 음악 카드에 단추로 나옵니다 — 누르면 소리를 잠깐 줄였다가 그 자리로"));
        Row("", markerBlock);

        // Time boxes commit only on leaving the box or pressing Enter, not on each keystroke.
        foreach (var box in new[] { startBox, endBox, loopStartBox, loopEndBox })
        {
            box.LostFocus += (_, _) => Changed();
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Changed(); };
        }
        // These also fire when Fill sets values; Changed ignores them then through the filling
        // flag.
        fadeIn.ValueChanged += (_, _) => Changed();
        fadeOut.ValueChanged += (_, _) => Changed();
        endAction.SelectionChanged += (_, _) => Changed();
        return grid;
    }

    private DataTemplate MarkerTemplate()
    {
        var template = new DataTemplate(typeof(MarkerRow));
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(MarginProperty, new Thickness(0, 2, 0, 2));

        var name = new FrameworkElementFactory(typeof(TextBox));
        // PropertyChanged pushes each keystroke into the MarkerRow, so Built sees the text even
        // before focus leaves.
        name.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(MarkerRow.Name)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        name.SetValue(WidthProperty, 140.0);
        // BeginInvoke runs Changed after the focus event is done, since Changed's Fill clears and
        // rebuilds the rows, including the one this box belongs to.
        name.AddHandler(LostFocusEvent, new RoutedEventHandler((_, _) => Dispatcher.BeginInvoke(new Action(Changed))));

        var time = new FrameworkElementFactory(typeof(TextBox));
        time.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(MarkerRow.Time)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        time.SetValue(WidthProperty, 70.0);
        time.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
        time.AddHandler(LostFocusEvent, new RoutedEventHandler((_, _) => Dispatcher.BeginInvoke(new Action(Changed))));

        var remove = new FrameworkElementFactory(typeof(Button));
        remove.SetValue(ContentControl.ContentProperty, "빼기");
        remove.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
        remove.SetValue(PaddingProperty, new Thickness(8, 1, 8, 1));
        // Remove finds its row through the button's DataContext.
        remove.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(Remove));

        panel.AppendChild(name);
        panel.AppendChild(time);
        panel.AppendChild(remove);
        template.VisualTree = panel;
        return template;
    }

    /// <summary>
    /// Every part after the first gets a left margin of 8; its other margins are kept.
    /// </summary>
    internal static StackPanel Line(params UIElement[] parts)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var part in parts)
        {
            if (part is FrameworkElement element && panel.Children.Count > 0)
                element.Margin = new Thickness(8, element.Margin.Top, element.Margin.Right, element.Margin.Bottom);
            panel.Children.Add(part);
        }
        return panel;
    }

    /// <summary>
    /// Writes draft into every control; end and loop boxes stay empty when those values are null.
    /// The fade text uses 0.#, so 2.5 shows as 2.5 and 3 as 3.
    /// </summary>
    private void Fill()
    {
        filling = true;
        startBox.Text = Fenneza.Media.AudioCue.Clock(draft.Start) + Fraction(draft.Start);
        endBox.Text = draft.End is { } e ? Fenneza.Media.AudioCue.Clock(e) + Fraction(e) : "";
        loopStartBox.Text = draft.LoopStart is { } ls ? Fenneza.Media.AudioCue.Clock(ls) + Fraction(ls) : "";
        loopEndBox.Text = draft.LoopEnd is { } le ? Fenneza.Media.AudioCue.Clock(le) + Fraction(le) : "";
        fadeIn.Value = draft.FadeIn;
        fadeOut.Value = draft.FadeOut;
        fadeInText.Text = $"{draft.FadeIn:0.#}초";
        fadeOutText.Text = $"{draft.FadeOut:0.#}초";
        // FindIndex gives -1 for an end action not in the list, and Max then selects the first
        // entry.
        endAction.SelectedIndex = Math.Max(0, Fenneza.Media.AudioCue.EndActions.ToList().FindIndex(a => a.Value == draft.EndAction));
        markers.Clear();
        // Rows are rebuilt from SortedMarkers, so after each Fill the list follows that order
        // rather than the order of adding.
        foreach (var marker in draft.SortedMarkers) markers.Add(new MarkerRow(marker));
        filling = false;
    }

    /// <summary>
    /// Adds the tenths digit to the Clock text: 12.34 gives 3.4, rounded to 3, so ".3"; 12.96
    /// rounds to 10 and 12.0 to 0, and both add nothing.
    /// </summary>
    private static string Fraction(double seconds)
    {
        int tenths = (int)Math.Round((seconds - Math.Floor(seconds)) * 10);
        return 0 < tenths && tenths < 10 ? $".{tenths}" : "";
    }

    /// <summary>
    /// Reads all controls into a copy of draft, puts unreadable entries into the note (clearing it
    /// when there are none) and returns the cue fitted to the duration.
    /// </summary>
    private Fenneza.Media.AudioCue Built()
    {
        var problems = new List<string>();
        double? Parse(TextBox box, double? was, string what)
        {
            // An empty box means no value; for the start that becomes 0 below.
            if (box.Text.Trim().Length == 0) return null;
            if (Fenneza.Media.AudioCue.Seconds(box.Text) is { } at) return at;
            problems.Add($"{what}을(를) 읽지 못했습니다(예: 1:18)");
            // An unreadable box keeps its previous value, so a typo in the end box leaves the old
            // End in place.
            return was;
        }
        var cue = draft with
        {
            Start = Parse(startBox, draft.Start, "시작") ?? 0,
            End = Parse(endBox, draft.End, "끝"),
            FadeIn = fadeIn.Value,
            FadeOut = fadeOut.Value,
            EndAction = Fenneza.Media.AudioCue.EndActions[Math.Max(endAction.SelectedIndex, 0)].Value,
            LoopStart = Parse(loopStartBox, draft.LoopStart, "구간 반복 시작"),
            LoopEnd = Parse(loopEndBox, draft.LoopEnd, "구간 반복 끝"),
            Markers = [.. markers.Select(m =>
            {
                string name = m.Name.Trim().Length > 0 ? m.Name.Trim() : "마커";
                // A marker time that does not parse falls back to that marker's earlier time
                // (matched by Id), then to 0.
                double at = Fenneza.Media.AudioCue.Seconds(m.Time) ?? draft.Markers.FirstOrDefault(d => d.Id == m.Id)?.Time ?? 0;
                return new Fenneza.Media.AudioMarker(m.Id, name, at);
            })],
        };
        note.Text = string.Join(" · ", problems);
        return cue.Fitted(duration);
    }

    /// <summary>
    /// Rebuilds draft from the controls and writes the fitted result back, so the boxes show the
    /// values that will be used; the note is saved around Fill and put back afterwards.
    /// </summary>
    private void Changed()
    {
        if (filling) return;
        draft = Built();
        string noted = note.Text;
        Fill();
        note.Text = noted;
        DrawWave();
    }

    /// <summary>
    /// Seconds to pixels, clamped to the canvas: with duration 200 and width 600, 50 s lands at 150
    /// px.
    /// </summary>
    private double X(double seconds) => Math.Clamp(seconds / duration, 0, 1) * wave.ActualWidth;

    /// <summary>
    /// Pixels to seconds; Max(width, 1) avoids dividing by zero before layout.
    /// </summary>
    private double Seconds(double x) => Math.Clamp(x / Math.Max(wave.ActualWidth, 1), 0, 1) * duration;

    /// <summary>
    /// Redraws the whole canvas, bottom to top: loop range, waveform, start and end edges, markers,
    /// then the playhead line.
    /// </summary>
    private void DrawWave()
    {
        wave.Children.Clear();
        head = null;
        double width = wave.ActualWidth;
        // Before layout the width is 0 and nothing is drawn; the SizeChanged handler redraws once
        // a size is known.
        if (width <= 0) return;
        double start = X(draft.Start), end = X(draft.EndTime(duration));
        var accent = Resource("Accent");
        var muted = Resource("SecondaryText");
        if (draft.Loop is var (loopFrom, loopTo))
        {
            // Alpha 51 of 255 gives a fill of about 20% opacity; the width stays at least 1 px so
            // a very short loop is still visible.
            var loopRange = new Rectangle { Width = Math.Max(X(loopTo) - X(loopFrom), 1), Height = WaveHeight };
            loopRange.Fill = new SolidColorBrush(Color.FromArgb(51, 76, 154, 255));
            Canvas.SetLeft(loopRange, X(loopFrom));
            wave.Children.Add(loopRange);
        }

        if (peaks.Count > 0)
        {
            // At most one bar per 2 px and no more bars than peaks: width 700 with 10000 peaks
            // gives 350 bars, each taking the maximum of about 28 peaks.
            int bars = Math.Max(1, (int)Math.Min(width / 2, peaks.Count));
            var played = new StreamGeometry();
            var rest = new StreamGeometry();
            using (var into = played.Open())
            using (var outside = rest.Open())
            {
                for (int i = 0; i < bars; i++)
                {
                    // Integer division splits the peaks evenly; to is at least from + 1, so each
                    // bar covers at least one peak.
                    int from = i * peaks.Count / bars, to = Math.Max(from + 1, (i + 1) * peaks.Count / bars);
                    float peak = 0;
                    for (int j = from; j < to && j < peaks.Count; j++) peak = Math.Max(peak, peaks[j]);
                    double x = (i + 0.5) * width / bars, height = Math.Max(peak * 56, 0.5);
                    // Bars whose centre falls between the start and end edges go to the
                    // highlighted geometry, the others to the muted one.
                    var target = x >= start && x <= end ? into : outside;
                    target.BeginFigure(new Point(x, WaveHeight / 2 - height), false, false);
                    target.LineTo(new Point(x, WaveHeight / 2 + height), true, false);
                }
            }
            // Stroke is 60% of the bar spacing, at least 1: a 2 px spacing gives 1.2.
            double thickness = Math.Max(1, width / bars * 0.6);
            wave.Children.Add(new System.Windows.Shapes.Path
            {
                Data = played, Stroke = accent, StrokeThickness = thickness, Opacity = 0.85, IsHitTestVisible = false,
            });
            wave.Children.Add(new System.Windows.Shapes.Path
            {
                Data = rest, Stroke = muted, StrokeThickness = thickness, Opacity = 0.35, IsHitTestVisible = false,
            });
        }
        else
        {
            var waiting = Small();
            // Left blank when the note already holds a read error.
            waiting.Text = note.Text.Length > 0 ? "" : "파형 읽는 중…";
            Canvas.SetLeft(waiting, 8);
            Canvas.SetTop(waiting, WaveHeight / 2 - 8);
            wave.Children.Add(waiting);
        }

        void Edge(double x, Brush brush, string label, string tag)
        {
            // The Tag makes this bar draggable through OnWaveDown; the caption below is not
            // hit-testable, so clicks pass through it.
            var bar = new Rectangle { Width = 3, Height = WaveHeight, Fill = brush, Tag = tag, Cursor = Cursors.SizeWE };
            Canvas.SetLeft(bar, x - 1.5);
            wave.Children.Add(bar);
            var caption = new TextBlock { Text = label, FontSize = 10, Foreground = brush, IsHitTestVisible = false };
            // The caption sits 4 px right of the bar but no further than 70 px from the right
            // edge; end captions go to the bottom so they do not cover the start caption.
            Canvas.SetLeft(caption, Math.Min(x + 4, Math.Max(wave.ActualWidth - 70, 0)));
            Canvas.SetTop(caption, tag == "end" ? WaveHeight - 14 : 0);
            wave.Children.Add(caption);
        }
        Edge(start, accent, "시작 " + Fenneza.Media.AudioCue.Clock(draft.Start), "start");
        Edge(end, accent, "끝 " + Fenneza.Media.AudioCue.Clock(draft.EndTime(duration)), "end");
        // A marker bar's tag is its Id as text, which OnWaveMove matches against draft.Markers.
        foreach (var marker in draft.Markers) Edge(X(marker.Time), Resource("Warning"), marker.Name, marker.Id.ToString());
        head = new Line { Y1 = 0, Y2 = WaveHeight, Stroke = Brushes.White, StrokeThickness = 1.5, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        wave.Children.Add(head);
        // Places the new line at once instead of waiting for the next timer tick.
        MoveHead();
    }

    private void MoveHead()
    {
        if (head is null) return;
        if (playhead() is { } at) { head.X1 = head.X2 = X(at); head.Visibility = Visibility.Visible; }
        else head.Visibility = Visibility.Collapsed;
    }

    private void OnWaveDown(object sender, MouseButtonEventArgs e)
    {
        // Only tagged rectangles start a drag; the loop rectangle has no Tag, and the waveform
        // paths are not hit-testable, so clicks there fall through to listening.
        if (e.OriginalSource is Rectangle { Tag: string tag })
        {
            dragging = tag;
            // Capturing keeps move and up events coming while the pointer leaves the canvas.
            wave.CaptureMouse();
            e.Handled = true;
            return;
        }
        Listen(Seconds(e.GetPosition(wave).X));
    }

    private void OnWaveMove(object sender, MouseEventArgs e)
    {
        if (dragging is null || e.LeftButton != MouseButtonState.Pressed) return;
        // Rounded to tenths of a second: 37.46 becomes 37.5.
        var at = Math.Round(Seconds(e.GetPosition(wave).X) * 10) / 10;
        // Start stays at least 0.5 s before the end and the end at least 0.5 s after the start; a
        // marker moves by matching its Id.
        draft = dragging switch
        {
            "start" => draft with { Start = Math.Min(at, draft.EndTime(duration) - 0.5) },
            "end" => draft with { End = Math.Max(at, draft.Start + 0.5) },
            _ => draft with { Markers = [.. draft.Markers.Select(m => m.Id.ToString() == dragging ? m with { Time = at } : m)] },
        };
        // Existing rows are kept so names being typed survive; only their time text is updated.
        var rows = markers.ToList();           // 표시 중인 행(이름)은 건드리지 않고 자리만
        filling = true;
        startBox.Text = Fenneza.Media.AudioCue.Clock(draft.Start) + Fraction(draft.Start);
        endBox.Text = draft.End is { } end ? Fenneza.Media.AudioCue.Clock(end) + Fraction(end) : "";
        foreach (var row in rows)
            if (draft.Markers.FirstOrDefault(m => m.Id == row.Id) is { } marker) row.Time = Fenneza.Media.AudioCue.Clock(marker.Time) + Fraction(marker.Time);
        filling = false;
        DrawWave();
    }

    private void OnWaveUp(object sender, MouseButtonEventArgs e)
    {
        if (dragging is null) return;
        dragging = null;
        wave.ReleaseMouseCapture();
        // The drag's unfitted values are fitted now, and Fill rebuilds the rows, possibly in a new
        // order.
        draft = draft.Fitted(duration);
        Fill();
        DrawWave();
    }

    private void Remove(object sender, RoutedEventArgs _)
    {
        // Buttons made from the template carry their MarkerRow as DataContext; anything else is
        // ignored.
        if ((sender as FrameworkElement)?.DataContext is MarkerRow row)
        {
            markers.Remove(row);
            Changed();
        }
    }
}

using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Fenneza.Engine;

namespace Fenneza;

/// <summary>
/// 회중에 들리는 소리와, 송출 중이면 라이브 송출로 나가는 소리의 레벨 표시등.
/// 엔진의 잰 값(SoundMeters.Read)을 초당 30번 꺼내, 달라졌을 때만 다시 그린다.
/// 화면에 있는 동안만 타이머가 돈다.
/// </summary>
public sealed class SoundMeter : FrameworkElement
{
    // 한 벌(왼쪽·오른쪽 막대)의 폭과 벌 사이의 틈.
    private const double PairWidth = 22, PairGap = 6;
    private bool streaming;

    // 초당 30번, 그리기 우선순위로.
    private readonly DispatcherTimer timer = new(DispatcherPriority.Render)
    {
        Interval = TimeSpan.FromSeconds(1.0 / 30),
    };

    // 마지막으로 그린 잰 값.
    private SoundLevel room = SoundLevel.Silent;
    private SoundLevel stream = SoundLevel.Silent;

    public SoundMeter()
    {
        timer.Tick += (_, _) => Take(SoundMeters.Read());
        Loaded += (_, _) => timer.Start();      // 화면에 있는 동안만 잰다
        // Stopping on Unloaded also ends the timer's hold on the Tick handler, so a removed meter
        // stops reading levels.
        Unloaded += (_, _) => timer.Stop();

        Width = PairWidth;   // 한 벌의 폭
        ToolTip = TipFor(false);
        // 화면 읽기 프로그램에 “소리 레벨”이라는 이름으로 알린다.
        AutomationProperties.SetName(this, "소리 레벨");
    }

    /// <summary>
    /// 송출 중이면 라이브 송출로 나가는 소리의 한 벌을 곁에 붙인다(폭 50px).
    /// </summary>
    public bool Streaming
    {
        get => streaming;
        set
        {
            // A repeated set causes no width change, tooltip swap or redraw.
            if (streaming == value) return;
            streaming = value;
            // With a second pair the width is 22 + 6 + 22 = 50 px; without it, 22 px.
            Width = value ? PairWidth + PairGap + PairWidth : PairWidth;
            ToolTip = TipFor(value);
            InvalidateVisual();   // 폭이 바뀌면 다시 그린다
        }
    }

    private static string TipFor(bool streaming)
        => streaming
            ? "왼쪽: 회중에 들리는 소리 · 오른쪽: 라이브 송출로 나가는 소리"
            : "회중에 들리는 소리 — 음악과 영상 소리";

    // 잰 값을 받아, 달라진 것이 있을 때만 다시 그린다.
    private void Take(SoundReading? reading)
    {
        // Returns when the engine has no reading yet, or when both levels equal the last drawn
        // ones under ==. At 30 ticks a second, a quiet meter then costs no redraw.
        if (reading is not { } value || value.Room == room && value.Stream == stream) return;
        (room, stream) = (value.Room, value.Stream);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        var pairs = streaming
        ? new[] { (room, "회중"), (stream, "송출") }
        : new[] { (room, (string?)null) };   // 송출하지 않으면 이름표 없이 한 벌

        for (var i = 0; i < pairs.Length; i++)
            DrawPair(drawing, pairs[i].Item1, pairs[i].Item2, new Rect(i * (PairWidth + PairGap), 0, PairWidth, ActualHeight));
    }

    // 한 벌: 위의 점(LimitedDb가 0보다 낮으면 빨강), 왼쪽·오른쪽 막대, 이름표가 있으면 아래에.
    private void DrawPair(DrawingContext drawing, SoundLevel level, string? label, Rect frame)
    {
        drawing.DrawEllipse(level.LimitedDb < 0 ? Red : DotOff,
            null, new Point(frame.X + frame.Width / 2, frame.Y + 3), 3, 3);

        var labelHeight = label is null ? 0.0 : 14.0;
        // The bars start 9 px down, below the 6 px dot and a 3 px gap. A label takes 14 px more.
        // Max keeps the height at 0 instead of negative when the element is shorter than that.
        var area = new Rect(frame.X, frame.Y + 6 + 3, frame.Width, Math.Max(0, frame.Height - 6 - 3 - labelHeight));
        // Two columns with a 2 px gap between them: in a 22 px pair each bar is 10 px wide.
        var col = (area.Width - 2) / 2;
        DrawBar(drawing, new Rect(area.X, area.Y, col, area.Height), level.RmsLeft, level.PeakLeft);
        DrawBar(drawing, new Rect(area.X + col + 2, area.Y, col, area.Height), level.RmsRight, level.PeakRight);

        if (label is null) return;
        var formatted = new FormattedText(label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Malgun Gothic"), 9, Label, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawing.DrawText(formatted, new Point(frame.X + (frame.Width - formatted.Width) / 2, frame.Bottom - formatted.Height));
    }

    private static void DrawBar(DrawingContext drawing, Rect frame, float rms, float peak)
    {
        double Y(double fraction) => frame.Bottom - fraction * frame.Height;

        // The area is clamped to zero height on a short element; then nothing is drawn, not even
        // the track.
        if (frame.Height <= 0) return;

        drawing.DrawRoundedRectangle(Track, null, frame, 1.5, 1.5);  // 빈 칸

        // RMS 몸통: -18dB까지 초록, -6dB까지 노랑, 그 위는 빨강.
        var body = MeterScale.Fraction(rms);
        (double From, double To, Brush Color)[] bands =
        [
            (0, MeterScale.FractionOfDb(-18), Green),
            (MeterScale.FractionOfDb(-18), MeterScale.FractionOfDb(-6), Yellow),
            (MeterScale.FractionOfDb(-6), 1, Red),
        ];
        foreach (var (from, to, color) in bands)
            if (body > from)
                drawing.DrawRectangle(color, null, new Rect(frame.X, Y(Math.Min(body, to)), frame.Width, (Math.Min(body, to) - from) * frame.Height));

        foreach (var db in MeterScale.Marks)
            drawing.DrawRectangle(Mark, null, new Rect(frame.X, Y(MeterScale.FractionOfDb(db)), frame.Width, 0.5));

        // 최고치는 그 구간의 색으로 2px 선.
        var height = MeterScale.Fraction(peak);
        if (height <= 0) return;
        drawing.DrawRectangle(MeterScale.Zone(height) switch { 2 => Red, 1 => Yellow, _ => Green },
            null, new Rect(frame.X, Math.Min(Y(height), frame.Bottom - 2), frame.Width, 2));
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes are read-only, so every meter can share these static ones without change
        // tracking.
        brush.Freeze();
        return brush;
    }

    private static readonly Brush Green = Frozen(Color.FromRgb(0x52, 0xCC, 0x78));
    private static readonly Brush Yellow = Frozen(Color.FromRgb(0xF5, 0xC9, 0x47));
    private static readonly Brush Red = Frozen(Color.FromRgb(0xF0, 0x54, 0x4D));
    private static readonly Brush Track = Frozen(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF));
    private static readonly Brush Mark = Frozen(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF));
    private static readonly Brush DotOff = Frozen(Color.FromArgb(0x17, 0xFF, 0xFF, 0xFF));
    private static readonly Brush Label = Frozen(Color.FromArgb(0x61, 0xFF, 0xFF, 0xFF));
}

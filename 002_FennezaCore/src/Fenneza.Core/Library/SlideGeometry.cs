namespace Fenneza.Library;


/// <summary>One slide shape: text or image, at a frame — the exchange shape the Library's rules read.</summary>
/// <param name="Frame">Where the Library put it: the authored frame plus the per-role pull.</param>
/// <param name="Shown">Where the host has it on screen right now: presenter overflow counts.</param>
/// <param name="FontName">The face the host set; <see langword="null"/> where a decider leaves the face to the template.</param>
/// <param name="AllCaps">The Library's own caps cut: a `caps` Pāli header typed lower-case shows caps, the export stream keeps the lower case.</param>
/// <param name="Shrinks">Whether the engine may shrink this element to fit (not of the exchange envelope; the host fills it from the template cascade).</param>
/// <param name="Shadow">The author's per-element shadow; <see langword="null"/> leaves the slot's template shadow.</param>
/// <param name="Outline">The author's per-element outline/stroke; <see langword="null"/> leaves the slot's template outline.</param>
/// <param name="TemplatePlaced">Inert: the deck parts come from the template, so there is nothing to draw.</param>
public sealed record SlideElement(
    string? Uuid,
    string Kind,
    SlideFrame Frame,
    SlideFrame? Shown,
    string? Text,
    string? FontName,
    double? PointSize,
    SlideColor? Color,
    int? Alignment,
    int? VerticalAlignment,
    bool? ByHand,
    string? Path,
    string? Fit,
    double? Opacity,
    double? LineSpacing = null,
    double? Tracking = null,
    bool? AllCaps = null,
    bool? Shrinks = null,
    ShadowLook? Shadow = null,
    OutlineLook? Outline = null,
    bool? TemplatePlaced = null);


/// <summary>A rectangle on the slide canvas, in canvas points.</summary>
public sealed record SlideFrame(double X, double Y, double Width, double Height);


/// <summary>A color, straight 0-1 RGBA.</summary>
public sealed record SlideColor(double Red, double Green, double Blue, double Alpha);


/// <summary>A shadow, per element: the Blur width (points) and the Alpha (0-1, straight); the host lends the slot's template shadow hue.</summary>
public sealed record ShadowLook(double Blur, double Alpha);


/// <summary>An outline, per element: the Width (points) and the Color; drawn inside the element's frame (a shape's or a picture's stroke); a stroke on a flat text element reads as a painted box behind the glyphs, so the host skips it there.</summary>
public sealed record OutlineLook(double Width, SlideColor Color);


/// <summary>Frame arithmetic for dragging elements on the slide canvas.</summary>
public static class SlideGeometry
{
    /// <summary>
    /// The frame moved onto the canvas's edges or middle where its own edges or middle come within
    /// <paramref name="tolerance"/> of them, each axis on its nearest; and the guide lines that caught it.
    /// </summary>
    public static (SlideFrame Snapped, IEnumerable<(bool Vertical, double At)> Guides) Snap(
        SlideFrame f, double width, double height, double tolerance)
    {
        var guides = new List<(bool Vertical, double At)>();
        // Left, middle and right are tested against the canvas's 0, middle and far edge. Each axis
        // snaps on its own.
        var dx = Nearest([f.X, f.X + f.Width / 2, f.X + f.Width], [0, width / 2, width], tolerance);
        var dy = Nearest([f.Y, f.Y + f.Height / 2, f.Y + f.Height], [0, height / 2, height], tolerance);
        // At most one guide per axis, at the line that caught it.
        if (dx is { } x) guides.Add((true, x.At));
        if (dy is { } y) guides.Add((false, y.At));
        // For example, on a 1920 canvas with tolerance 8, X 905 with width 100 has its middle 5
        // short of 960 and moves to 910.
        return (f with { X = f.X + (dx?.By ?? 0), Y = f.Y + (dy?.By ?? 0) }, guides);
    }

    static (double By, double At)? Nearest(double[] edges, double[] lines, double tolerance)
    {
        (double By, double At)? best = null;
        // Strict "<" keeps the first found on ties, in order left, middle, right.
        foreach (var edge in edges)
            foreach (var line in lines)
                if (Math.Abs(line - edge) <= tolerance && (best is null || Math.Abs(line - edge) < Math.Abs(best.Value.By)))
                    best = (line - edge, line);
        return best;
    }

    /// <summary>
    /// The <paramref name="resized"/> frame brought back to <paramref name="frame"/>'s proportions, by the larger of its
    /// two stretches and no side under <paramref name="minimum"/>, the corner opposite the dragged one staying put.
    /// </summary>
    public static SlideFrame Proportional(SlideFrame frame, SlideFrame resized, bool fromLeft, bool fromTop, double minimum)
    {
        // A frame with no area has no proportion, so the resize passes through unchanged.
        if (frame.Width <= 0 || frame.Height <= 0) return resized;
        // For example, 200×100 resized to 300×120 stretches by max(1.5, 1.2) = 1.5, giving
        // 300×150. The minimum term stops either side going under "minimum".
        var stretch = Math.Max(Math.Max(resized.Width / frame.Width, resized.Height / frame.Height),
            Math.Max(minimum / frame.Width, minimum / frame.Height));
        double width = frame.Width * stretch, height = frame.Height * stretch;
        // Dragging from the left or top keeps the right or bottom edge fixed.
        return new SlideFrame(
            fromLeft ? frame.X + frame.Width - width : frame.X,
            fromTop ? frame.Y + frame.Height - height : frame.Y,
            width, height);
    }
}

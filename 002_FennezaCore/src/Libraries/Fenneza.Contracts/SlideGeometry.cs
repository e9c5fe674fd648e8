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

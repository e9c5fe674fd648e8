namespace Fenneza.Library;

/// <summary>
/// A slide layout: a fixed pair of dimensions and an arbitrary population of elements drawn
/// from a single authored palette. Renderings of the same layout at different sizes are
/// expected to be edited together as versions of one intended output.
///
/// <para>
/// The class carries no opinion about what an element <i>is</i>. Cards, media placeholders,
/// speaker regions, captions, footer credits — all of those are the caller's interpretation
/// of <see cref="SlideElement"/> records, not a closed type hierarchy compiled into the
/// library. This is a deliberate parsimony choice: the vocabulary grows as new layouts need
/// it, without ever needing to round-trip the library.
/// </para>
///
/// <para>
/// The version vocabulary is a closed string set:
/// </para>
/// <list type="bullet">
///   <item><description><c>half</c> — constrained double, where <c>page = 2 × half</c> for linear dimensions.</description></item>
///   <item><description><c>distinct</c> — independent page-units per axis (graph-paper, unit-cube).</description></item>
///   <item><description><c>iconic</c> — scale-invariant arrangement carried by a template overlay.</description></item>
///   <item><description><c>master</c> — an authored unit size; siblings are calibration exercises.</description></item>
/// </list>
/// <para>
/// The constraint relationship between sizes lives on the layout's owner (the
/// <c>FileLayouts</c> root element in <c>slides.xml</c>), not on per-layout entries — see
/// <see cref="SlidesLoader"/>.
/// </para>
/// </summary>
public sealed record SlideLayout(double[] Size, string Version, bool Templated, List<SlideElement> Elements, string? Notes = null);

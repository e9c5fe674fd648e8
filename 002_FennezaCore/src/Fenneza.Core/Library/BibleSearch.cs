/*
 * Search reply: the matching verses plus the engine's Total count.
 */
namespace Fenneza.Library;
public sealed record BibleSearch(IReadOnlyList<VerseInfo> Verses, int Total);

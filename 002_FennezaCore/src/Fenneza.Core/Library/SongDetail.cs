namespace Fenneza.Library;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>The rich, renderer-bound view of a song — what the slide renderer works from.</summary>
/// <param name="StoredTitle">The title exactly as it appears on disk, where <see cref="Title"/> may be cleaned up for display.</param>
/// <param name="Size">The slide size.</param>
/// <param name="Notes">The operator's note on the song.</param>
/// <param name="Ccli">The CCLI song number, when the import found one.</param>
/// <param name="Copyright">The writer/publisher credit line, independent of <paramref name="Ccli"/>.</param>
/// <param name="Timeline">Where in the audio each slide cue belongs, in seconds. Optional and independent of <paramref name="Arrangements"/>.</param>
/// <param name="Transition">The song-wide slide transition. Null = inherit the document-level transition.</param>
/// <param name="TemplateId">The template whose geometry each slide is rendered from (<c>templateID</c> in the JSON).</param>
public sealed record SongDetail(
    string Path,
    string Title,
    string StoredTitle,
    string Category,
    [property: JsonPropertyName("templateID")] string TemplateId,
    double[] Size,
    string Notes,
    IReadOnlyList<SongGroup> Groups,
    IReadOnlyList<SlideInfo> Slides,
    IReadOnlyList<Arrangement> Arrangements,
    string? Ccli = null,
    Copyright? Copyright = null,
    SongTimeline? Timeline = null,
    SongTransition? Transition = null)
{
    /// <summary>True when no slide carries text and at least one slide carries a picture.</summary>
    public bool IsImageDeck => Slides.All(slide => string.IsNullOrWhiteSpace(slide.Text)) &&
                               Slides.Any(slide => slide.Pictures > 0);
}

/// <summary>Where in which audio each slide cue belongs — see <see cref="SongDetail.Timeline"/>.</summary>
/// <param name="ArrangementId">The arrangement this timeline is for (<c>arrangementID</c> in the JSON).</param>
/// <param name="Cues">The cue moments.</param>
/// <param name="AudioPath">The audio the cues refer to, kept relative so the timeline stays relocatable.</param>
public sealed record SongTimeline(
    IReadOnlyList<TimelineCue> Cues,
    [property: JsonPropertyName("arrangementID")] string? ArrangementId = null,
    string? AudioPath = null);

/// <summary>A song's own transition — see <see cref="SongDetail.Transition"/> — optional on either field.</summary>
public sealed record SongTransition(string? Style = null, double? Seconds = null);

/// <summary>One slide's cue moment in seconds; <see cref="Index"/> is the slide's 0-based position.</summary>
public sealed record TimelineCue(double At, int Index);

/// <summary>A song's own copyright/credit grouping. Every field is optional — some songs have a writer but no
/// CCLI number. The <see cref="Line()"/> helper skips what's blank.</summary>
public sealed record Copyright(
    string? Author = null,
    string? CopyrightYear = null,
    string? Publisher = null,
    string? SongNumber = null)
{
    /// <summary>One display line for whichever fields are present. Null when every field's blank.</summary>
    public string? Line()
    {
        // Blank or whitespace-only fields count as absent. Present ones are trimmed so the
        // interpolated parts carry no stray spaces. The `!` is sound because a non-blank string is
        // never null.
        string? Filled(string? text) => string.IsNullOrWhiteSpace(text) ? null : text!.Trim();

        var author = Filled(Author);
        var year = Filled(CopyrightYear);
        var publisher = Filled(Publisher);
        var number = Filled(SongNumber);

        var parts = new[]
        {
            author is null ? null : $"작사·작곡 {author}",
            year is not null ? $"© {year} {publisher}".Trim() : publisher is not null ? $"© {publisher}" : null,
            number is null ? null : $"CCLI {number}",
        }.Where(part => !string.IsNullOrEmpty(part)).ToList();

        // Returns null rather than an empty string when nothing is filled in. With only SongNumber
        // "123", the result is "CCLI 123".
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }
}

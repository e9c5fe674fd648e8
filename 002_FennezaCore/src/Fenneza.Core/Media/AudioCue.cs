using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Fenneza.Media;

/// <summary>
/// A card’s play ‘cue’ — where in the recording the audible part sits: drop the dead space,
/// fade in and out, mark the spots worth jumping to while it plays, loop a passage, and say
/// what happens at the end. Times are seconds on the recording’s own clock.
/// Every field is optional.
/// </summary>
public sealed record AudioCue
{
    /// <summary>Where the audible part begins. 0 is “from the start”.</summary>
    public double Start { get; init; }

    /// <summary>Where the audible part ends. <c>null</c> is “to the end of the file”.</summary>
    public double? End { get; init; }

    /// <summary>Seconds faded in from silence when the card starts playing.</summary>
    public double FadeIn { get; init; }

    /// <summary>Seconds faded out before the end of the audible part.</summary>
    public double FadeOut { get; init; }

    /// <summary>
    /// Named jump-to spots.
    /// E.g.: “skip to the drop”, “verse 2”.
    /// </summary>
    public IReadOnlyList<AudioMarker> Markers { get; init; } = Array.Empty<AudioMarker>();

    /// <summary>
    /// The cards’ verb for when the audible part ends (see <see cref="EndActions"/>);
    /// <c>auto</c> leaves it to the card’s own play-mode, the way a card without a cue plays.
    /// </summary>
    public string EndAction { get; init; } = "auto";

    /// <summary>Where a looped passage begins. With <see cref="LoopEnd"/>; they must be at least a second apart to loop.</summary>
    public double? LoopStart { get; init; }

    /// <summary>Where a looped passage ends.</summary>
    public double? LoopEnd { get; init; }

    /// <summary>The loop as a whole from <see cref="LoopStart"/> &amp; <see cref="LoopEnd"/>; wholly present &amp; at least a second long, else null.</summary>
    [JsonIgnore] public (double Start, double End)? Loop
    {
        get
        {
            // A reversed pair gives a negative length and therefore no loop.
            if (LoopStart is not { } a || LoopEnd is not { } b || b - a < 1) return null;
            return (a, b);
        }
    }

    /// <summary>True when nothing is set — the cue writes nothing.</summary>
    [JsonIgnore] public bool IsEmpty =>
        Start <= 0 && End == null && FadeIn <= 0 && FadeOut <= 0
        && Markers.Count == 0 && EndAction == "auto" && Loop == null;

    /// <summary>The markers in play order.</summary>
    [JsonIgnore] public IReadOnlyList<AudioMarker> SortedMarkers => Markers.OrderBy(m => m.Time).ToList();

    /// <summary>How far playback runs: the end, but never past what the file holds.</summary>
    public double EndTime(double duration) => End is { } end && end > Start
        ? Math.Min(end, duration)
        : duration;

    /// <summary>
    /// This cue held to a file of <paramref name="duration"/> seconds — times kept in range, an
    /// end past the file dropped, markers clamped — so a hand edit of the JSON can’t strand
    /// playback. Returns this unchanged while <paramref name="duration"/> isn’t known yet.
    /// </summary>
    public AudioCue Fitted(double duration)
    {
        if (duration <= 0) return this;
        // A zero or negative duration means the length isn't known yet, so clamping against it
        // would pull every time to 0.
        var start = Math.Min(Math.Max(Start, 0), Math.Max(duration - 0.5, 0));
        double? end = null;
        if (End is { } rawEnd)
        {
            // End is kept at least half a second past Start. For example, End 3 after Start 9.5
            // becomes 10.0, and on a 10 s file the next line then turns it into null.
            var fitted = Math.Max(rawEnd, start + 0.5);
            end = fitted >= duration - 0.05 ? null : fitted;     // the whole file after all
        }
        double? loopStart = null, loopEnd = null;
        // A loop with only one end set is dropped.
        if (LoopStart is { } ls && LoopEnd is { } le)
        {
            // Each end is clamped to the file on its own, so a loop that overruns shrinks. For
            // example, 50..70 on a 60 s file becomes 50..60.
            var a = Math.Clamp(ls, 0, duration);
            var b = Math.Clamp(le, 0, duration);
            if (b - a >= 1) { loopStart = a; loopEnd = b; }      // a stale or too-short loop plays nothing
        }
        return this with
        {
            Start = start,
            End = end,
            FadeIn = Math.Clamp(FadeIn, 0, 30),
            FadeOut = Math.Clamp(FadeOut, 0, 30),
            Markers = Markers.Select(m => m with { Time = Math.Clamp(m.Time, 0, duration) }).ToList(),
            LoopStart = loopStart,
            LoopEnd = loopEnd,
        };
    }

    /// <summary><c>m:ss</c>, seconds kept.</summary>
    public static string Clock(double seconds)
    {
        // Fractions are floored and negatives count as 0, so 125.9 shows "2:05".
        var total = Math.Max((int)Math.Floor(seconds), 0);
        return $"{total / 60}:{total % 60:00}";
    }

    /// <summary>
    /// A time the user wrote, in seconds or min:sec. Culture-independent: the app’s
    /// language and the machine’s separator mustn’t change what a cue means.
    /// </summary>
    public static double? Seconds(string text)
    {
        // Three or more parts, such as "1:02:03", fall to the default arm and give null.
        var parts = text.Trim().Split(':');
        const NumberStyles style = NumberStyles.Float;
        // Minutes must be plain digits with no sign or point. Seconds in min:sec must stay under
        // 60, so "1:30.5" gives 90.5 but "1:75" fails.
        return parts.Length switch
        {
            1 => double.TryParse(parts[0], style, CultureInfo.InvariantCulture, out var s)
                 && s >= 0 ? s : null,
            2 => int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var m)
                 && double.TryParse(parts[1], style, CultureInfo.InvariantCulture, out var sec)
                 && sec >= 0 && sec < 60 ? m * 60 + sec : null,
            _ => null,
        };
    }

    /// <summary>The cue’s JSON shape.</summary>
    public System.Text.Json.Nodes.JsonNode ToJson() =>
        System.Text.Json.JsonSerializer.SerializeToNode(this, AudioDetails.Json)!;

    /// <summary>The verbs the cues say and their labels — one list, so the pickers
    /// can’t drift apart.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> EndActions =
    [
        ("auto", "카드 설정대로"),
        ("stop", "정지"),
        ("next", "다음 곡"),
        ("repeatTrack", "이 곡 반복"),
    ];
}

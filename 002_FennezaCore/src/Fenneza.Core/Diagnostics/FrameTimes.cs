namespace Fenneza.Diagnostics;

/// <summary>Frame times, summed up into one line at a time.</summary>
public sealed class FrameTimes
{
    /// <summary>The gap, in milliseconds, past which a frame is counted as a stall rather than merely variation.</summary>
    public const double Stall = 100;

    private readonly List<double> draws = [];
    private int frames;
    private int stalls;
    private double longestGap;

    /// <summary>One frame: the gap since the previous one, and — when a frame was actually drawn — how long it took.</summary>
    public void Add(double gapMilliseconds, double? drawMilliseconds)
    {
        frames++;
        if (gapMilliseconds > Stall) stalls++;
        longestGap = Math.Max(longestGap, gapMilliseconds);
        if (drawMilliseconds is { } drawn) draws.Add(drawn);
    }

    /// <summary>What happened since the last call, then starts over; none when nothing did.</summary>
    public string? Take()
    {
        if (frames == 0) return null;
        var sorted = draws.Order().ToList();
        string paint = sorted.Count == 0
            ? FormattableString.Invariant($"프레임 {frames} · 그림 0")
            : FormattableString.Invariant($"프레임 {frames} · 그림 {sorted.Count} · 평균 {sorted.Average():0.0}ms · 95% {sorted[Math.Min(sorted.Count - 1, sorted.Count * 95 / 100)]:0.0}ms · 최대 {sorted[^1]:0.0}ms");
        string line = paint + FormattableString.Invariant($" · 가장 긴 간격 {longestGap:0}ms · {Stall:0}ms 넘음 {stalls}번");
        draws.Clear();
        frames = 0;
        stalls = 0;
        longestGap = 0;
        return line;
    }
}

namespace Fenneza;

/// <summary>How long after it asked for a frame to appear the screen was actually showing it — a smoothed estimate the study clock leads by, so the sentence and the screen agree.</summary>
public sealed class PresentLag
{
    public const double MostSeconds = 0.25; // longer than this is not a measurement of how far behind we are, it is a glitch
    public const double Weight = 0.1; // a single odd frame doesn't move the clock; a run of slow ones does

    /// <summary>
    /// Whole microseconds in longs, so Interlocked can read and swap them atomically.
    /// </summary>
    long lagMicros, reported, skipped, displayMicros;

    public void Report(double drawn, double lit)
    {
        if (lit <= 0) { Interlocked.Increment(ref skipped); return; } // no presentation time for the frame — not zero lag, no measurement

        // A negative number here is not a fast display, it's a swapped pair of times, and waiting
        // on it would hold the study clock behind the screen forever.
        var lag = lit - drawn;
        // Rejected samples count neither as reported nor as skipped.
        if (lag < 0 || lag > MostSeconds) return;

        var old = Interlocked.Read(in lagMicros);
        // The first report, or a zero stored value, takes the sample as is. After that it is an
        // exponential average: 10000 µs old and a 20000 µs sample give 10000 + 10000 × 0.1 =
        // 11000.
        var smoothed = Interlocked.Increment(ref reported) == 1 || old == 0 ? lag * 1e6 : old + (lag * 1e6 - old) * Weight;
        // Floor of 1 µs keeps a measured lag from reading back as 0, which would make the next
        // report restart the average.
        Interlocked.Exchange(ref lagMicros, Math.Max(1, (long)Math.Round(smoothed)));
    }

    /// <summary>How long a frame rests on the screen after it's made — part of the same delay the flash has to be timed against, and a set value where <see cref="LagMilliseconds"/> is measured and smoothed.</summary>
    public double DisplayMilliseconds { get => Interlocked.Read(in displayMicros) / 1000.0; set => Interlocked.Exchange(ref displayMicros, double.IsFinite(value) ? (long)Math.Round(Math.Clamp(value, 0, 500) * 1000) : 0); }

    public double LagMilliseconds => Interlocked.Read(in lagMicros) / 1000.0;
    public long Skipped => Interlocked.Read(in skipped);

    /// <summary>The whole known delay — what the study clock leads the sentence by: the measured lag plus the set display delay.</summary>
    public TimeSpan Ahead => TimeSpan.FromTicks((Interlocked.Read(in lagMicros) + Interlocked.Read(in displayMicros)) * 10);
}

namespace Fenneza.Live;

/// <summary>
/// The recent upload pace taken from YouTube's RTMP <c>onStatus</c> counters (§16a.7). Pure
/// arithmetic — the Go client counts, the shell feeds deltas here and paints what comes back
/// (§12.2), so the threshold and its window are covered by the C# tests.
/// </summary>
public sealed class StreamPace
{
    readonly List<(DateTimeOffset At, long Sent, long Late)> readings = [];

    public void Add(DateTimeOffset at, long sent, long late)
    {
        // A new connection restarts YouTube's counters below the recorded high-water mark; the
        // old readings no longer belong to this series.
        if (readings.Count > 0 && (sent < readings[^1].Sent || late < readings[^1].Late)) readings.Clear();
        readings.Add((at, sent, late));
        readings.RemoveAll(r => at - r.At > TimeSpan.FromSeconds(10));
    }

    public void Clear() => readings.Clear();

    /// <summary>The late share over the readings in window's span (§12.6).</summary>
    public double LateShare
    {
        get
        {
            if (readings.Count < 2) return 0;

            var sent = readings[^1].Sent - readings[0].Sent;
            var late = readings[^1].Late - readings[0].Late;

            return sent + late <= 0 ? 0 : (double)late / (sent + late);
        }
    }

    /// <summary>Five seconds of readings with more than 5% of them late (§16a.7).</summary>
    public bool IsSlow => readings.Count >= 2
                          && readings[^1].At - readings[0].At >= TimeSpan.FromSeconds(5)
                          && LateShare > 0.05;
}

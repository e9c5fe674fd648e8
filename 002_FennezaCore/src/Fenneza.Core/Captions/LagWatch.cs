namespace Fenneza.Captions;

public sealed class LagWatch
{
    private readonly Queue<double> recent = new();
    private bool told;

    public const double SlowAfter = 3;

    public const int Enough = 8;

    /// Takes one listen's delay. Answers with the delay to tell the reader about the first
    /// time the median of the last few listens is too slow, and never again.
    public double? Add(double seconds)
    {
        recent.Enqueue(seconds);
        if (recent.Count > Enough) recent.Dequeue();
        if (told || recent.Count < Enough) return null;
        double median = recent.Order().ElementAt(recent.Count / 2);
        return median > SlowAfter ? Tell(median) : null;
    }

    /// A listen dropped before it could translate, which says the same as one too slow.
    /// Answers what to tell the reader the first time, since one is enough.
    public double? Dropped(double seconds) => told ? null : Tell(Math.Max(seconds, SlowAfter));

    private double Tell(double seconds)
    {
        told = true;
        return seconds;
    }
}

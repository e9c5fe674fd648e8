namespace Fenneza.Engine;

/// <summary>Where a level sits on the bar: a position between the silence it reads as and full scale.</summary>
public static class MeterScale
{
    /// <summary>The lowest level it shows, in dBFS: levels at or below this are silence.</summary>
    public const float FloorDb = -60;

    /// <summary>The dBFS levels its lines are drawn at, for anyone telling the three zones apart without their colour.</summary>
    public static readonly float[] Marks = [-40f, -18f, -6f];

    /// <summary>0 at the bottom — silence or a non-existent channel — and 1.0 at full scale (0 dBFS).</summary>
    public static double Fraction(float amplitude) =>
        float.IsFinite(amplitude) && amplitude > 0
            ? Math.Clamp((20 * Math.Log10(amplitude) - FloorDb) / -FloorDb, 0, 1)
            : 0;

    /// <summary>Where a dBFS level sits on the bar: 0 at the floor, 1.0 at 0 dBFS.</summary>
    public static double FractionOfDb(float db) => (db - FloorDb) / -FloorDb;

    /// <summary>Which colour band a fraction falls in: 0 quiet, 1 moving, 2 loud. The cut points are at -18 and -6 dBFS.</summary>
    public static int Zone(double fraction) =>
        fraction > FractionOfDb(-6) ? 2 : fraction > FractionOfDb(-18) ? 1 : 0;
}

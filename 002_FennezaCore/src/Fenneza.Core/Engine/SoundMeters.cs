namespace Fenneza.Engine;

/// <summary>The four sources' levels, read from the native engine.</summary>
public static class SoundMeters
{
    /// <summary>The four sources' levels, or none at all when the engine is not there or has nothing yet.</summary>
    public static unsafe SoundReading? Read()
    {
        float[] buffer = new float[5 * 4];
        try
        {
            fixed (float* at = buffer)
                if (Native.SoundMeters(at, (nuint)buffer.Length) < buffer.Length) return null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
        return Reading(buffer);
    }

    /// <summary>Twenty numbers — peak and RMS in each channel and the limiter's gain reduction, for each source — into its four levels; none at all when there are too few.</summary>
    public static SoundReading? Reading(IReadOnlyList<float> levels)
    {
        // NaN makes every comparison false, so a meter holding one would rest there
        // unread — a number that is not finite reads as 0: silence, or no gain reduction.
        float At(int i) => float.IsFinite(levels[i]) ? levels[i] : 0;

        SoundLevel Level(int way) => new(
            Math.Max(0, At(way * 5)), Math.Max(0, At(way * 5 + 1)),
            Math.Max(0, At(way * 5 + 2)), Math.Max(0, At(way * 5 + 3)), Math.Min(0, At(way * 5 + 4)));

        return levels.Count < 5 * 4 ? null : new SoundReading(Level(0), Level(1), Level(2), Level(3));
    }
}

namespace Fenneza.Engine;

/// <summary>What one source is leaving: its peak and RMS in each channel, and the limiter's gain reduction in dB.</summary>
public readonly record struct SoundLevel(float PeakLeft, float PeakRight, float RmsLeft, float RmsRight, float LimitedDb)
{
    /// <summary>Nothing yet, or out of reach.</summary>
    public static readonly SoundLevel Silent = new(0, 0, 0, 0, 0);

    /// <summary>Two sources on the one bar.</summary>
    public SoundLevel Together(SoundLevel other) => new(
        PeakLeft + other.PeakLeft,
        PeakRight + other.PeakRight,
        MathF.Sqrt(RmsLeft * RmsLeft + other.RmsLeft * other.RmsLeft),
        MathF.Sqrt(RmsRight * RmsRight + other.RmsRight * other.RmsRight),
        Math.Min(LimitedDb, other.LimitedDb));
}

/// <summary>Levels four ways — the music and the clips, each as heard in the room and as sent to the stream.</summary>
public readonly record struct SoundReading(SoundLevel MusicRoom, SoundLevel MusicStream, SoundLevel ClipRoom, SoundLevel ClipStream)
{
    /// <summary>Music and clips together in the room.</summary>
    public SoundLevel Room => MusicRoom.Together(ClipRoom);

    /// <summary>Music and clips together on the stream.</summary>
    public SoundLevel Stream => MusicStream.Together(ClipStream);
}

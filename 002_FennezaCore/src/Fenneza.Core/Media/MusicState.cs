namespace Fenneza.Media;

using System;
using System.Collections.Generic;

/// The songs player's state: where the player is, its queue, and how its audio input and
/// output are doing.
public sealed record MusicState(
    IReadOnlyList<string> Queue, int? Current, bool Playing,
    double Position, double Duration, double StartTime, double EndTime,
    bool Vamping, bool Ducked, double Volume, string Repeat, string? Failed,
    bool DeviceMissing, bool InputOn = false, string? InputProblem = null, long InputBlocks = 0,
    double InputPeak = 0, bool InputFailed = false, bool OutputLost = false, long OutputReopened = 0)
{
    /// What there was, before anyone has asked.
    public static readonly MusicState Empty = new([], null, false, 0, 0, 0, 0, false, false,
                                                        0.8, "off", null, false);

    /// Which file that is.
    public string? CurrentPath => Current is { } c && c < Queue.Count ? Queue[c] : null;

    /// How much of the song is left before its end time; never below 0.
    public double Remaining => Math.Max(EndTime - Position, 0);

    /// Playing, with no more than ten seconds of the song left.
    public bool Ending => Playing && Duration > 0 && Remaining is > 0 and <= 10;
}

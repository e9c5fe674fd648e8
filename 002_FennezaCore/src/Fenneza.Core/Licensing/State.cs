using System.Text.Json.Nodes;

namespace Fenneza.Licensing;

/// <summary>State is one of demo · trial · licensed · expired · updatesExpired · needsActivation · revoked</summary>
public sealed record LicenseState(string State, bool Watermark, long? TrialEnds, LicenseInfo? License, bool Activated, string? Problem, long? JudgedAt = null, bool SeenWasWrong = false, long? TrialStarted = null, bool ClockBeforeBuild = false);

/// <summary>Where the trial's start is kept outside license.txt.</summary>
public interface ITrialRecord
{
    /// <summary>The stored start, or, if there is none, the given time, which is then written as the start.</summary>
    DateTimeOffset Started(DateTimeOffset now);

    /// <summary>The latest time seen.</summary>
    DateTimeOffset? Seen() => null;

    /// <param name="time">latest time seen</param>
    void See(DateTimeOffset time) { }

    /// <summary>Sets the one time that is trusted, even when it is earlier than what was written.</summary>
    void Correct(DateTimeOffset time) { }

    /// <summary>Overwrites the start.</summary>
    void Restart(DateTimeOffset start);

    /// <summary>The stored start without writing.</summary>
    DateTimeOffset? Existing() => null;
}

/// <summary>
/// The start is kept at the given path, and the latest time seen is kept in trial-seen.txt in the
/// same folder.
/// </summary>
public sealed class TrialFile : ITrialRecord
{
    private string path;

    public TrialFile(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// For a path with no directory, trial-seen.txt is taken relative to the working folder.
    /// </summary>
    private string SeenPath => Path.Combine(Path.GetDirectoryName(this.path) ?? "", "trial-seen.txt");

    public DateTimeOffset? Seen()
    {
        long? seconds;
        try
        {
            seconds = File.Exists(this.SeenPath) ? TrialDays.Seconds(File.ReadAllText(this.SeenPath)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return seconds is null ? null : DateTimeOffset.FromUnixTimeSeconds((long)seconds);
    }

    public void See(DateTimeOffset time)
    {
        var latest = this.Seen();
        // Seen only ever moves forward here; Correct is what writes an earlier time.
        if (latest is not null && latest >= time)
        {
            return;
        }
        this.Correct(time);
    }

    public void Correct(DateTimeOffset time)
    {
        // Write failures are swallowed, so the trial goes on from whatever was stored before.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.SeenPath)!);
            File.WriteAllText(this.SeenPath, $"{time.ToUnixTimeSeconds()}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public DateTimeOffset? Existing()
    {
        long? seconds;
        try
        {
            seconds = File.Exists(this.path) ? TrialDays.Seconds(File.ReadAllText(this.path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return seconds is null ? null : DateTimeOffset.FromUnixTimeSeconds((long)seconds);
    }

    public DateTimeOffset Started(DateTimeOffset now)
    {
        var existing = this.Existing();
        if (existing is not null)
        {
            return existing.Value;
        }

        // With nothing stored, the given time becomes the start and is written at once.
        this.Restart(now);
        return now;
    }

    public void Restart(DateTimeOffset start)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
            // The ".0" suffix still reads back, because Seconds parses a floating number.
            File.WriteAllText(this.path, $"{start.ToUnixTimeSeconds()}.0");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>A trial start taken in a moment this build could not exist has to be a false one, so it is taken again.</summary>
public static class TrialDays
{
    /// <summary>No build of this confirms an earlier time.</summary>
    public static readonly DateTimeOffset Earliest = new DateTimeOffset(2026, 10, 1, 0, 0, 0, TimeSpan.FromHours(9));

    public static DateTimeOffset Sane(ITrialRecord record, DateTimeOffset now)
    {
        var started = record.Started(now);
        // A start is taken again only when the clock is past Earliest but the stored start is
        // before it; a clock before Earliest keeps any stored start.
        if (now < Earliest || started >= Earliest)
        {
            return started;
        }

        record.Restart(now);
        return now;
    }

    public static long? Seconds(string text)
        => double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds) && double.IsFinite(seconds) && seconds >= 0 && seconds < 2.53402300799e11 ? (long)seconds : null;
}

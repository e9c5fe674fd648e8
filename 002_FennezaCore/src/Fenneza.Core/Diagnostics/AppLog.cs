using System.Collections.Concurrent;

namespace Fenneza.Diagnostics;

/// <summary>The application's log: one file a day in its folder, so the moment something went wrong can be read back afterwards.</summary>
public static class AppLog
{
    /// <summary>The days kept back from today.</summary>
    public const int KeptDays = 7;

    private static readonly System.Threading.Channels.Channel<Line> Queue =
        System.Threading.Channels.Channel.CreateUnbounded<Line>();

    private static readonly Lazy<Task> Writer = new(() => Task.Run(WriteAll));

    /// <summary>The folder the log is written to. Set once, before the first line is noted.</summary>
    public static string? Folder { get; set; }

    /// <summary>Writes one line, off the calling thread — a line must never wait on the disk.</summary>
    public static void Note(string area, string message, DateTime? at = null)
    {
        DateTime moment = at ?? DateTime.Now;
        string line = $"{moment:HH:mm:ss.fff} [{area}] {message.Replace("\r\n", " ⏎ ").Replace('\n', ' ')}";
        Queue.Writer.TryWrite(new Line(
            Path.Combine(Folder!, $"fenneza-{moment:yyyy-MM-dd}.log"), line, null));
        _ = Writer.Value;
    }

    /// <summary>A failure, with its type and where it arose.</summary>
    public static void Error(string area, Exception error) =>
        Note(area, $"{error.GetType().Name}: {error.Message} · {error.StackTrace?.Trim().Replace(Environment.NewLine, " | ")}");

    /// <summary>Waits until every line noted so far is written — the shutdown path, so nothing noted before it is lost.</summary>
    public static void Flush(TimeSpan? within = null)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Queue.Writer.TryWrite(new Line("", "", done));
        _ = Writer.Value;
        done.Task.Wait(within ?? TimeSpan.FromSeconds(2));
    }

    /// <summary>Removes dated logs older than <see cref="KeptDays"/> days; files the name does not date, and the folder's other files, are never touched.</summary>
    public static void Prune(DateTime? now = null)
    {
        DateTime oldest = (now ?? DateTime.Now).Date.AddDays(-KeptDays);
        foreach (string file in Files())
        {
            if (!DateTime.TryParseExact(
                    Path.GetFileNameWithoutExtension(file)["fenneza-".Length..], "yyyy-MM-dd",
                    null, System.Globalization.DateTimeStyles.None, out DateTime day) ||
                day >= oldest) continue;
            try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* gone or in use — next time */ }
        }
    }

    /// <summary>Its dated logs, oldest first.</summary>
    public static IReadOnlyList<string> Files()
    {
        try
        {
            return Directory.Exists(Folder)
                ? Directory.GetFiles(Folder, "fenneza-*.log").Order(StringComparer.Ordinal).ToList()
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private sealed record Line(string File, string Text, TaskCompletionSource? Written);

    private static async Task WriteAll()
    {
        await foreach (Line at in Queue.Reader.ReadAllAsync())
        {
            if (at.Written is { } done) { done.TrySetResult(); continue; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(at.File)!);
                File.AppendAllText(at.File, at.Text + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* the line is lost, the app goes on */ }
        }
    }
}

using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Playlists;

namespace Fenneza.Library;

/// <summary>One performance, as it happened.</summary>
/// <param name="At">Seconds since <see cref="SongUsage.Reference"/> (2001-01-01).</param>
/// <param name="Ccli">Null when the song has not been matched yet.</param>
/// <param name="Playlist">Null for a song played outside any set — live presentation.</param>
public sealed class SongUse
{
    /// <summary>
    /// New rows get an upper-case GUID. For loaded rows the stored Id replaces this default.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public double At { get; set; }
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Left out of the file when null, so an unmatched song or an unplanned performance writes no
    /// key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Ccli { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Playlist { get; set; }

    /// <summary>
    /// Derived, not stored. At = 86400 gives 2001-01-02 00:00 UTC.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset When => SongUsage.Reference.AddSeconds(At);
}

/// <summary>How often one song has been used.</summary>
public sealed record UseCount(string Path, string Title, string? Ccli, int Times, DateTimeOffset Last);

/// <summary>
/// How often each song is used — one row per performance, kept in a list
/// file of its own.
/// </summary>
public sealed class SongUsage : IDisposable
{
    /// <summary>Monday, 1 January 2001 at midnight (UTC) — the origin every
    /// timestamp is measured from.</summary>
    public static readonly DateTimeOffset Reference = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private readonly SafeList<SongUse> store;
    private readonly List<SongUse> uses;

    public SongUsage(string path)
    {
        store = new SafeList<SongUse>(path, "list");
        uses = store.Load();
    }

    /// <summary>
    /// While the file could not be read, is unavailable or is marked Newer, Save writes nothing, so
    /// that file is not overwritten with this list.
    /// </summary>
    public bool ReadOnly => store.State is Stored.Unreadable or Stored.Unavailable or Stored.Newer;

    public string Health => ReadOnly
        ? store.Health("곡 사용 기록") + " · 지금 부르는 곡은 기록하지 않음"
        : store.Health("곡 사용 기록");

    public IReadOnlyList<SongUse> Uses => uses;

    /// <summary>First use of a song on the day, not the first use in a set.
    /// A song sung twice on one day is recorded once.</summary>
    public bool Record(string path, string title, string? ccli, string? playlist, DateTimeOffset now)
    {
        // The day is the local calendar day. 23:30 and 00:10 local time are two days even when
        // they share a UTC date.
        var day = now.ToLocalTime().Date;
        if (uses.Any(u => u.Path == path && u.When.ToLocalTime().Date == day)) return false;
        // The row is added in memory even when ReadOnly, so counts include it this session
        // although Save writes nothing.
        uses.Add(new SongUse
        {
            At = (now - Reference).TotalSeconds,
            Path = path,
            Title = title,
            Ccli = string.IsNullOrWhiteSpace(ccli) ? null : ccli,
            Playlist = playlist,
        });
        Save();
        return true;
    }

    /// <summary>A row whose file is gone — an import that put a song in the list
    /// and then did not make it, or one whose file no longer exists.</summary>
    public void Remove(SongUse use)
    {
        // Removal is by reference, and the file is saved only when the row was in the list.
        if (uses.Remove(use)) Save();
    }

    /// <summary>Moves the rows of a song whose file was moved or renamed.</summary>
    public void Repoint(string oldPath, string newPath, string title)
    {
        var changed = false;
        // Only properties change, not the list, so changing items during this enumeration is
        // allowed. The file is saved once at the end.
        foreach (var u in uses.Where(u => u.Path == oldPath))
        {
            u.Path = newPath;
            u.Title = title;
            changed = true;
        }
        if (changed) Save();
    }

    /// <summary>
    /// The counts. Most used first, then most recent — what the panel opens with.
    /// <c>since</c> keeps only the rows from that time on; the file is not touched.
    /// </summary>
    public IReadOnlyList<UseCount> Counts(DateTimeOffset? since) => uses
        .Where(u => !since.HasValue || u.When >= since.Value)
        .GroupBy(u => u.Path)
        .Select(g =>
        {
            // The latest row supplies the title and date, so a song retitled later shows its
            // newest title.
            var last = g.MaxBy(u => u.At)!;
            // The CCLI number of the latest row that has one. Later rows may
            // not: a performance whose song was not in the library yet.
            var ccli = g.Select(u => u.Ccli).LastOrDefault(c => c is not null);
            return new UseCount(g.Key, last.Title, ccli, g.Count(), last.When);
        })
        .OrderByDescending(c => c.Times)
        .ThenByDescending(c => c.Last)
        .ToList();

    /// <summary>
    /// Null when the song has never been used, since Max over no values gives null.
    /// </summary>
    public DateTimeOffset? LastUsed(string path) =>
        uses.Where(u => u.Path == path).Select(u => (DateTimeOffset?)u.When).Max();

    /// <summary>
    /// The rows from <c>since</c> on, grouped by the local day the song was played on,
    /// the most recent day first and, within a day, in the order the songs came
    /// up. For a report of a service: what was sung, and when.
    /// </summary>
    public IReadOnlyList<(DateTime Day, IReadOnlyList<SongUse> Uses)> Days(DateTimeOffset? since) => uses
        .Where(u => !since.HasValue || u.When >= since.Value)
        .GroupBy(u => u.When.ToLocalTime().Date)
        .OrderByDescending(g => g.Key)
        .Select(g => (g.Key, (IReadOnlyList<SongUse>)g.OrderBy(u => u.At).ToList()))
        .ToList();

    /// <summary>The same table as the panel, for a spreadsheet.</summary>
    public string Csv(DateTimeOffset? since)
    {
        // Text with a comma or quote is quoted, with quotes doubled: He said "hi" becomes "He said
        // ""hi""".
        static string Field(string text) =>
            text.Contains(',') || text.Contains('"') ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;

        var sb = new StringBuilder("제목,CCLI 번호,횟수,마지막으로 부른 날\n");
        foreach (var c in Counts(since))
            sb.Append($"{Field(c.Title)},{c.Ccli ?? ""},{c.Times},{c.Last.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}\n");
        return sb.ToString();
    }

    private void Save()
    {
        if (ReadOnly) return;
        // A copy, so the background write sees the list as it is now, not as later Record or
        // Remove calls change it.
        var snapshot = uses.ToList();
        // Each write is chained after the previous one, so saves land in call order. The lock
        // keeps two callers from chaining onto the same task.
        lock (writing) pending = pending.ContinueWith(_ =>
        {
            try { store.Save(snapshot); }
            catch (Exception ex) when (ex is EngineException or ObjectDisposedException)
            { AppLog.Note("usage", "저장하지 못함 · " + ex.Message); }
        }, TaskScheduler.Default);
    }

    private readonly object writing = new();
    private Task pending = Task.CompletedTask;
    public void Dispose()
    {
        Task last;
        lock (writing) last = pending;
        // Waits at most five seconds for the queued writes. A write still running may then meet a
        // disposed store, which the ObjectDisposedException catch in Save absorbs.
        last.Wait(TimeSpan.FromSeconds(5));
        store.Dispose();
    }
}

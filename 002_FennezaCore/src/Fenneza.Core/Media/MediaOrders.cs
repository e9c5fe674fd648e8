using System.Text.Json;
using Fenneza.Storage;

namespace Fenneza.Media;

/// <summary>
/// Whether — and how — a folder's media is ordered. Every folder starts on the deterministic
/// <b>default order</b>: the order the caller hands in.
///
/// Where a folder took a manual order it lives in the <b>app-data manifest</b>
/// (<c>media-orders.json</c>), keyed by folder, and keeps it off the media. It stores
/// <b>file paths, never item IDs</b> — there are none yet — so once ID infrastructure arrives
/// the re-bind those keys will need can start from this same list of paths.
/// Paths the order doesn't list yet (files added since) keep the default order, after the listed
/// ones, so appending an export to an ordered folder lets it find its place.
/// </summary>
public sealed class MediaOrders
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly SafeJsonFile file;
    private readonly Dictionary<string, List<string>> orders = new();

    public MediaOrders(string path)
    {
        file = new SafeJsonFile(path);
        // An unreadable manifest starts empty — losing a custom order is sorting, never user work.
        var stored = file.Load<Stored>(Json, "미디어 순서");
        if (stored is null)
        {
            return;
        }

        foreach (var (folder, paths) in stored.Items)
        {
            orders[folder] = paths;
        }
    }

    /// <summary>Null when healthy, else why the manifest couldn't be read.</summary>
    public string? Problem => file.Problem;

    /// <summary>
    /// The folder's media in its effective order: the custom one for the paths it lists, then the
    /// rest in the order given. Listed-but-missing entries are simply skipped.
    /// </summary>
    public List<string> Ordered(IEnumerable<string> files, string key)
    {
        var inFolder = files.ToList();
        if (!orders.TryGetValue(key, out var custom) || custom.Count == 0)
        {
            return inFolder;
        }

        var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < custom.Count; i++)
        {
            rank.TryAdd(custom[i], i);
        }

        // The remainder keeps the caller's order — the default chain — and stable sorting puts
        // the ranked paths first in their stored order.
        return inFolder
            .Select((path, index) => (path, index, rank: rank.TryGetValue(path, out var r) ? r : int.MaxValue))
            .OrderBy(placed => placed.rank)
            .ThenBy(placed => placed.index)
            .Select(placed => placed.path)
            .ToList();
    }

    /// <summary>
    /// Store a manual order — the paths in the user's order — and write the manifest only when it
    /// changed. Returns whether it was written.
    /// </summary>
    public bool Set(string key, IReadOnlyList<string> paths)
    {
        if (orders.TryGetValue(key, out var existing)
            && existing.SequenceEqual(paths, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        orders[key] = paths.ToList();
        return !file.ReadOnly && file.Save(new Stored { Items = orders }, Json);
    }

    /// <summary>
    /// A rename/move/purge repoints every stored path listed in <paramref name="moves"/> to its new
    /// one — so the user's arrangement follows the content rather than being dropped.
    /// </summary>
    public void Repoint(IReadOnlyList<(string From, string To)> moves)
    {
        var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (from, to) in moves)
        {
            table[from] = to;
        }

        var changed = false;
        foreach (var key in orders.Keys.ToList())
        {
            var list = orders[key];
            for (var i = 0; i < list.Count; i++)
            {
                if (table.TryGetValue(list[i], out var to))
                {
                    list[i] = to;
                    changed = true;
                }
            }
        }

        if (changed && !file.ReadOnly)
        {
            file.Save(new Stored { Items = orders }, Json);
        }
    }

    /// <summary>
    /// The paths reordered by dragging <paramref name="moving"/> onto <paramref name="target"/>
    /// (after it when <paramref name="after"/> — bottom-edge drops).
    /// </summary>
    public static List<string> Moving(IReadOnlyList<string> order, string moving, string target, bool after)
    {
        var result = order.ToList();
        var from = result.FindIndex(p => string.Equals(p, moving, StringComparison.OrdinalIgnoreCase));
        if (from < 0 || string.Equals(moving, target, StringComparison.OrdinalIgnoreCase)
            || !result.Any(p => string.Equals(p, target, StringComparison.OrdinalIgnoreCase)))
        {
            return result;
        }

        result.RemoveAt(from);
        var to = result.FindIndex(p => string.Equals(p, target, StringComparison.OrdinalIgnoreCase)) + (after ? 1 : 0);
        result.Insert(to, order[from]);
        return result;
    }

    /// <summary>
    /// The stored order with the visible entries reordered: <paramref name="visibleNew"/> is the
    /// same <i>set</i> as <paramref name="full"/>'s filtered entries — the search field only
    /// narrowed what's shown — so it drops back into their positions and nothing hidden changes
    /// places. When the counts differ (something else changed meanwhile) the stored order is
    /// returned unchanged.
    /// </summary>
    public static List<string> Merge(IReadOnlyList<string> full, IReadOnlyList<string> visibleNew)
    {
        var shown = new HashSet<string>(visibleNew, StringComparer.OrdinalIgnoreCase);
        var slots = Enumerable.Range(0, full.Count).Where(i => shown.Contains(full[i])).ToList();
        if (slots.Count != visibleNew.Count)
        {
            return full.ToList();
        }

        var merged = full.ToList();
        for (var i = 0; i < slots.Count; i++)
        {
            merged[slots[i]] = visibleNew[i];
        }

        return merged;
    }

    /// <summary>The on-disk shape — named records under an explicit schema version.</summary>
    private sealed class Stored
    {
        public int SchemaVersion { get; set; } = 1;
        public Dictionary<string, List<string>> Items { get; set; } = new();
    }
}

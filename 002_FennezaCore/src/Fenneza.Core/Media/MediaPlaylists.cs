/*
 * Keeps the user's playlists in memory in Lists and mirrors each change to a JSON manifest through
 * SafeJsonFile. The constructor loads the stored lists once. After that, every mutator edits Lists
 * in place and calls Save only when something actually changed. While the file is read-only,
 * saving is skipped, so edits then live only in memory. Paths are compared case-insensitively
 * throughout.
 */
using System.Text.Json;
using Fenneza.Storage;

namespace Fenneza.Media;

/// <summary>
/// A user-built, ordered media list. File <b>paths</b> are the serialised identity; renames
/// reach it through <see cref="MediaPlaylists.Repoint"/>.
/// </summary>
public sealed class MediaPlaylist
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<string> Paths { get; set; } = new();
}

/// <summary>
/// The playlists manifest — <c>media-playlists.json</c>. Same degrade-never-brick protection as
/// <see cref="MediaOrders"/>'s.
/// </summary>
public sealed class MediaPlaylists
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private readonly SafeJsonFile file;

    public MediaPlaylists(string path)
    {
        file = new SafeJsonFile(path);
        // When Load gives null, or the manifest holds no items, the playlists start empty, so
        // Lists is never null after construction.
        Lists = file.Load<Stored>(Json, "미디어 재생목록")?.Items ?? new List<MediaPlaylist>();
    }

    public List<MediaPlaylist> Lists { get; }

    /// <summary>Null when healthy, else why the manifest couldn't be read.</summary>
    public string? Problem => file.Problem;

    /// <summary>
    /// Every matching entry in every playlist is rewritten, and the manifest is written once at the
    /// end, only if anything matched.
    /// </summary>
    public bool Repoint(string from, string to)
    {
        var changed = false;
        foreach (var list in Lists)
        {
            for (var i = 0; i < list.Paths.Count; i++)
            {
                if (string.Equals(list.Paths[i], from, StringComparison.OrdinalIgnoreCase))
                {
                    list.Paths[i] = to;
                    changed = true;
                }
            }
        }

        if (changed) Save();
        return changed;
    }

    public MediaPlaylist? Find(Guid? id)
    {
        // A null id returns null without searching, so callers can pass an optional selection
        // straight through.
        if (id is not { } wanted) return null;
        return Lists.FirstOrDefault(l => l.Id == wanted);
    }

    public MediaPlaylist Create(string name)
    {
        var list = new MediaPlaylist { Name = name.Trim() };
        Lists.Add(list);
        Save();
        return list;
    }

    public void Rename(Guid id, string name)
    {
        var list = Find(id);
        // Blank names and names equal to the current one after trimming return without saving;
        // renaming "Trip" to "  Trip " is a no-op.
        if (list is null || name.Trim().Length == 0 || list.Name == name.Trim()) return;
        list.Name = name.Trim();
        Save();
    }

    public void Delete(Guid id)
    {
        // Save runs only when at least one list had this id.
        if (Lists.RemoveAll(l => l.Id == id) > 0) Save();
    }

    /// <summary>Append paths the list doesn't have yet (case-insensitive). Returns the count added.</summary>
    public int Add(Guid id, IEnumerable<string> paths)
    {
        var list = Find(id);
        if (list is null) return 0;
        var added = 0;
        foreach (var p in paths)
        {
            // The check runs against the growing list, so ["a", "A"] in one call adds one path and
            // returns 1.
            if (list.Paths.Contains(p, StringComparer.OrdinalIgnoreCase)) continue;
            list.Paths.Add(p);
            added++;
        }

        if (added > 0) Save();
        return added;
    }

    public bool Remove(Guid id, string path)
    {
        var list = Find(id);
        // Every case-insensitive match is removed; false means the list is unknown or the path was
        // absent, and nothing is saved.
        if (list is null || list.Paths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) == 0)
            return false;
        Save();
        return true;
    }

    public bool Reorder(Guid id, IReadOnlyList<string> paths)
    {
        var list = Find(id);
        // Only a true permutation is accepted: same count and same case-insensitively sorted
        // contents. For example, [a, b] to [B, a] passes, while [a, b] to [a, c] or an unchanged
        // order returns false without saving.
        if (list is null || list.Paths.Count != paths.Count
            || !list.Paths.Order(StringComparer.OrdinalIgnoreCase).SequenceEqual(
                paths.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase)
            || list.Paths.SequenceEqual(paths, StringComparer.OrdinalIgnoreCase))
            return false;
        // The caller's strings replace the old ones, so their casing is what gets stored.
        list.Paths = paths.ToList();
        Save();
        return true;
    }

    /// <summary>
    /// Returns false when read-only or the write fails; the in-memory change stays either way.
    /// </summary>
    private bool Save() => !file.ReadOnly && file.Save(new Stored { Items = Lists }, Json);

    private sealed class Stored
    {
        public int SchemaVersion { get; set; } = 1;
        public List<MediaPlaylist> Items { get; set; } = new();
    }
}

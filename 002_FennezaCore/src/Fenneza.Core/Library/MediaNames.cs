/*
 * Keeps display names for media paths in a JSON file apart from the files themselves, loading them
 * once in the constructor and saving the whole map after each change. Lookups ignore case, and
 * Problem passes on any issue the file reported.
 */
using System.Text.Json;
using Fenneza.Storage;


namespace Fenneza.Media;

/// <summary>
/// 파일 하나하나에 이름을 붙인다. 파일 이름은 그대로 두고, 보일 이름만 따로 적는다.
/// </summary>
public sealed class MediaNames
{
    private readonly SafeJsonFile file;
    private readonly Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);

    public MediaNames(string path)
    {
        file = new SafeJsonFile(path);
        Stored? loaded = file.Load<Stored>(Json, "미디어 이름");
        if (loaded != null)
        {
            foreach (var (key, value) in loaded.Items) names[key] = value;
        }
    }

    public string? Problem => file.Problem;

    /// <summary>적어 둔 이름이 없으면 파일 이름에서 확장자만 뗀 것을 쓴다.</summary>
    public string NameOf(string path) => names.TryGetValue(path, out var name)
        ? name
        : Path.GetFileNameWithoutExtension(path);

    public bool HasName(string path) => names.ContainsKey(path);

    public bool Move(string from, string to)
    {
        // Only a custom name moves, so a path showing its default name returns false, as does a
        // read-only file.
        if (!names.TryGetValue(from, out var name) || file.ReadOnly) return false;
        names.Remove(from);
        names[to] = name;
        return file.Save(new Stored { Items = new(names) }, Json);
    }

    public bool Set(string path, string name)
    {
        var text = (name ?? "").Trim();
        // A blank name or one equal to the default clears the entry; for clip.mp4, the name " clip
        // " trims to clip and is removed.
        var stored = text.Length == 0 || text == Path.GetFileNameWithoutExtension(path)
            ? null : text;
        if (names.TryGetValue(path, out var before) ? before == stored : stored == null)
            return false;
        if (stored == null) names.Remove(path);
        else names[path] = stored;
        // The map in memory changes even when the file is read-only, but the method then returns
        // false.
        return !file.ReadOnly && file.Save(new Stored { Items = new(names) }, Json);
    }

    /// <summary>
    /// Web defaults write camelCase keys such as items and schemaVersion and match them without
    /// regard to case on load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private sealed class Stored
    {
        public int SchemaVersion { get; set; } = 1;
        public Dictionary<string, string> Items { get; set; } = new();
    }
}

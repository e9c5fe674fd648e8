/*
 * Unpacks a .fenneza song whose JSON carries an embeddedMedia array of base64 payloads. Each
 * payload goes into a fresh folder under images, and the folder is marked with a file holding the
 * song's uuid. Every "embedded:<id>" string is then rewritten to that file's URI, and the song is
 * saved into the library. If the library already has a same-named file with the same uuid, it is
 * overwritten, and the old folders it referenced that carry a matching mark are trashed or deleted
 * unless keepOld says to keep them.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenneza.Library;

public static class EmbeddedSongMedia
{
    /// <summary>얻은 폴더마다 두는 표 — 새 사본이 지우는 것은 제 표가 붙은 폴더뿐.</summary>
    public const string Mark = ".fenneza-embedded";

    public static string TakeIn(string source, string library, string images,
        Func<string, bool>? trash = null, Func<string, bool>? keepOld = null)
    {
        // Null means nothing was written, as with files lacking embedded media or holding invalid
        // JSON.
        if (!source.EndsWith(".fenneza", StringComparison.OrdinalIgnoreCase)) return null;
        JsonObject document;
        try
        {
            var bytes = File.ReadAllBytes(source);
            // A cheap byte search for the key skips the full parse for files that cannot contain
            // it.
            if (bytes.AsSpan().IndexOf("\"embeddedMedia\""u8) < 0 ||
                JsonNode.Parse(bytes) is not JsonObject parsed ||
                parsed["embeddedMedia"] is not JsonArray) return null;
            document = parsed;
        }
        catch (JsonException) { return null; }

        var media = (JsonArray)document["embeddedMedia"]!;
        // A numeric uuid is kept as its JSON text, and a missing one gets a new GUID. The value is
        // later written both into the mark and back into the song, so a re-import of the output
        // matches.
        var uuid = Text(document["uuid"]) ?? Guid.NewGuid().ToString().ToUpperInvariant();
        var stem = Path.GetFileNameWithoutExtension(source);
        // The six hex characters keep repeated imports of the same song in separate folders.
        var folder = Path.Combine(images, $"{Clean(stem)} {Guid.NewGuid().ToString("N")[..6]}");

        var local = new Dictionary<string, string>();
        try
        {
            Directory.CreateDirectory(folder);
            // The mark is written before any media, and on failure the whole folder is removed.
            File.WriteAllText(Path.Combine(folder, Mark), uuid);
            // Non-object items, missing ids, non-string data and bad base64 are skipped. Their
            // embedded references then stay as they are, because local lacks the id.
            foreach (var item in media.OfType<JsonObject>())
            {
                var id = Text(item["id"]);
                if (id == null) continue;
                if (item["data"] is not JsonValue text || !text.TryGetValue<string>(out var encoded)) continue;
                byte[] payload;
                try { payload = Convert.FromBase64String(encoded); }
                catch (FormatException) { continue; }
                var fileName = Clean(Text(item["fileName"]) ?? id);
                var destination = Path.Combine(folder, fileName);
                // Name clashes get numbered: clip.mp4, then "clip 2.mp4", then "clip 3.mp4".
                for (var n = 2; File.Exists(destination); n++)
                    destination = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(fileName)} {n}{Path.GetExtension(fileName)}");
                File.WriteAllBytes(destination, payload);
                // With duplicate ids, both files are written but the later one wins the mapping.
                local[id] = destination;
            }
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            TryDelete(folder);
            throw new IOException($"{Path.GetFileName(source)}: 곡에 든 영상을 풀지 못했습니다 · {cause.Message}", cause);
        }

        document.Remove("embeddedMedia");
        document["uuid"] = uuid;
        Repoint(document, local);
        // Indented output with relaxed escaping keeps non-ASCII text literal.
        var writing = System.Text.Encoding.UTF8.GetBytes(document.ToJsonString(Written));
        var name = Path.GetFileName(source);
        var same = SameSong(name, uuid, library);
        if (same != null)
        {
            // The old folders are read before the overwrite, because only the old file still
            // references them.
            var owned = OwnFolders(same, images);
            WriteWhole(same, writing);
            // Deletion goes ahead when keepOld is null or returns false. The new folder is
            // excluded by a case-insensitive full-path comparison.
            if (keepOld?.Invoke(same) != true)
                foreach (var stale in owned.Where(f => !string.Equals(
                    Path.GetFullPath(f), Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase)))
                {
                    // A given trash callback takes over removal, and its result is ignored.
                    if (trash != null) trash(stale);
                    else TryDelete(stale);
                }
            return same;
        }
        var target = Path.Combine(library, name);
        // A clash with a different song gets a numbered name: "Song 2.fenneza", then "Song
        // 3.fenneza".
        for (var n = 2; File.Exists(target); n++) target = Path.Combine(library, $"{stem} {n}.fenneza");
        WriteWhole(target, writing);
        return target;
    }

    /// <summary>제 곡이면 그 위치, 아니면 null.</summary>
    public static string SameSong(string name, string uuid, string library)
    {
        var at = Path.Combine(library, name);
        try
        {
            // An unreadable or unparsable same-named file counts as a different song, so the
            // import gets a numbered name instead.
            return File.Exists(at) && Text(JsonNode.Parse(File.ReadAllBytes(at))?["uuid"]) == uuid ? at : null;
        }
        catch (Exception cause) when (cause is JsonException or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    public static HashSet<string> OwnFolders(string song, string images)
    {
        // The trailing separator stops a sibling such as "images2" from matching the prefix
        // "images".
        var root = Path.GetFullPath(images).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var document = JsonNode.Parse(File.ReadAllBytes(song));
            var uuid = Text(document?["uuid"]);
            Collect(document);
            // Only folders whose mark holds this song's uuid are kept, which limits deletion to
            // the song's own folders.
            folders.RemoveWhere(f => !Owns(f, uuid));
        }
        catch (Exception cause) when (cause is JsonException or IOException) { return []; }
        return folders;

        void Collect(JsonNode? node)
        {
            switch (node)
            {
                // Only absolute file URIs count; relative paths and other schemes are ignored.
                case JsonValue text when text.TryGetValue<string>(out var reference) &&
                    Uri.TryCreate(reference, UriKind.Absolute, out var uri) && uri.IsFile:
                    var local = Path.GetFullPath(uri.LocalPath);
                    if (!local.StartsWith(root, StringComparison.OrdinalIgnoreCase)) break;
                    // The first segment under root names the folder: images/Song ab12cd/clip.mp4
                    // gives "Song ab12cd".
                    var top = local[root.Length..].Split(Path.DirectorySeparatorChar)[0];
                    if (top is { Length: > 0 }) folders.Add(Path.Combine(images, top));
                    break;
                case JsonObject obj:
                    foreach (var (_, child) in obj) Collect(child);
                    break;
                case JsonArray arr:
                    foreach (var child in arr) Collect(child);
                    break;
            }
        }
    }

    private static bool Owns(string folder, string? uuid)
    {
        try
        {
            var mark = Path.Combine(folder, Mark);
            // A null uuid never owns a folder, and the mark text is trimmed before comparing.
            return uuid != null && File.Exists(mark) && File.ReadAllText(mark).Trim() == uuid;
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException) { return false; }
    }

    public static void Repoint(JsonNode? node, IReadOnlyDictionary<string, string> files)
    {
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied first because assigning obj[key] during enumeration would
                // change the object being walked.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    if (obj[key] is JsonValue text && text.TryGetValue<string>(out var reference) &&
                        Pointed(reference, files) is { } address) { obj[key] = address; continue; }
                    Repoint(obj[key], files);
                }
                break;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    if (arr[i] is JsonValue text && text.TryGetValue<string>(out var reference) &&
                        Pointed(reference, files) is { } address) { arr[i] = address; continue; }
                    Repoint(arr[i], files);
                }
                break;
        }
    }

    private static string Pointed(string text, IReadOnlyDictionary<string, string> files) =>
        text.StartsWith("embedded:", StringComparison.Ordinal) &&
        files.TryGetValue(text["embedded:".Length..], out var path)
            ? new Uri(path).AbsoluteUri
            : null;

    private static string Clean(string name)
    {
        // Only the platform's invalid file name characters become '-'. Trailing dots are trimmed,
        // and an empty result falls back to a fixed name.
        var cleaned = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim().TrimEnd('.');
        return cleaned.Length > 0 ? cleaned : "영상";
    }

    private static void WriteWhole(string path, byte[] bytes)
    {
        // The full content goes to a side file first and is then moved over the target, so a
        // failed write leaves the existing target untouched.
        var work = path + ".받는중";
        File.WriteAllBytes(work, bytes);
        File.Move(work, path, overwrite: true);
    }

    /// <summary>
    /// IO and access errors are swallowed, so cleanup never hides the original failure.
    /// </summary>
    private static void TryDelete(string folder) { try { Directory.Delete(folder, recursive: true); } catch (Exception cause) when (cause is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// Non-empty strings pass through, and numbers become their JSON text, e.g. 42 gives "42".
    /// Empty strings and other kinds give null.
    /// </summary>
    private static string Text(JsonNode? node) => node is not JsonValue value ? null :
        value.TryGetValue<string>(out var text) ? text is { Length: > 0 } ? text : null : value.GetValueKind() == JsonValueKind.Number ? value.ToJsonString() : null;

    private static readonly JsonSerializerOptions Written = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

using System.Text.Json.Nodes;

namespace Fenneza;

/// OneDrive's online-only files: a file whose bytes are still in the cloud is fetched before it is drawn.
internal static class CloudFiles
{
    /// FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: reading the file brings it down from the cloud.
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    /// True when the file is on this PC only as a placeholder.
    public static bool IsOnlineOnly(string path)
    {
        try { return (File.GetAttributes(path) & (RecallOnDataAccess | FileAttributes.Offline)) != 0; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    /// Reads the file through once, which makes OneDrive bring it down; true when it is then on this PC.
    public static Task<bool> Fetch(string path) => Task.Run(() =>
    {
        try
        {
            using (var stream = File.OpenRead(path)) stream.CopyTo(Stream.Null);
            return !IsOnlineOnly(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    });

    /// Takes out of a scene every file that `fetching` says is still on its way, so the picture goes out without it.
    public static void LeaveOut(JsonNode? node, Func<string, bool> fetching)
    {
        if (node is JsonObject parts)
        {
            foreach (var (name, value) in parts.ToList())
            {
                if (IsWaiting(value, fetching)) parts.Remove(name);
                else LeaveOut(value, fetching);
            }
        }
        else if (node is JsonArray items)
        {
            for (var at = items.Count - 1; at >= 0; at--)
            {
                if (IsWaiting(items[at], fetching)) items.RemoveAt(at);
                else LeaveOut(items[at], fetching);
            }
        }
    }

    private static bool IsWaiting(JsonNode? value, Func<string, bool> fetching) =>
        value is JsonValue text && text.TryGetValue<string>(out var path)
        && Path.IsPathFullyQualified(path) && fetching(path);
}

using System.Collections.Concurrent;

namespace Fenneza;

/// <summary>Files Fenneza itself just wrote, as they stood then, so a later look can tell them from edits made elsewhere.</summary>
static class AsWritten
{
    static readonly ConcurrentDictionary<string, DateTime> Written = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Notes the file as it stands now as Fenneza's own writing.</summary>
    public static void Stamp(string path)
    {
        try { Written[Path.GetFullPath(path)] = File.GetLastWriteTimeUtc(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
    }
}

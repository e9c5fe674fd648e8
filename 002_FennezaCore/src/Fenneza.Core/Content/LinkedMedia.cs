/*
 * Keeps a list of linked media files outside the store and a list of hidden paths, editing the two
 * lists given to the constructor in place so the caller sees every change. Paths are compared
 * without regard to case.
 */
using System.IO;


namespace Fenneza.Media;

/// <summary>
/// 차곡 말고 사용자의 폴더에 든 공연 — 뺀 것은 디스크에서 뺀 것이 아니다.
/// </summary>
public sealed class LinkedMedia(string root, List<string> files, List<string> setAside)
{
    public IReadOnlyList<string> Files => files;

    public bool IsInStore(string path)
    {
        var full = Path.GetFullPath(path);
        // The added separator keeps a sibling folder whose name starts with the root's name from
        // counting as inside it.
        var dir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsLinked(string path) => !IsInStore(path);

    /// <summary>
    /// Returns how many paths were newly added, and linking a path also lifts any earlier hiding of
    /// it.
    /// </summary>
    public int Link(IEnumerable<string> paths)
    {
        int n = 0;
        foreach (var path in paths.Select(Path.GetFullPath))
        {
            if (MediaStore.KindOf(path) == MediaStore.Kind.Other) continue;
            if (IsInStore(path)) continue;
            if (files.Contains(path, Paths)) continue;
            files.Add(path);
            setAside.RemoveAll(p => Paths.Equals(p, path));
            n++;
        }
        return n;
    }

    public bool Unlink(string path) => files.RemoveAll(p => Paths.Equals(p, path)) > 0;

    /// <summary>
    /// Store files are never hidden here. A linked file is only unlinked, any other path is hidden,
    /// and true means something changed.
    /// </summary>
    public bool RemoveFromBin(string path)
    {
        if (IsInStore(path)) return false;
        if (Unlink(path)) return true;
        if (setAside.Contains(path, Paths)) return false;
        setAside.Add(Path.GetFullPath(path));
        return true;
    }

    public IEnumerable<string> Shown(IEnumerable<string> read) =>
        read.Where(p => !setAside.Contains(p, Paths));

    private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;
}

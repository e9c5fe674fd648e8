namespace Fenneza.Media;

/// <summary>Moving the media folder — the shelves and whatever else is kept there — to another place.</summary>
public static class MediaRoot
{
    /// <summary>What a move did: whether it ran (and if not, why), each file moved, and the files left behind.</summary>
    public sealed record Result(bool DidRun, IReadOnlyList<(string From, string To)> Moved, IReadOnlyList<string> Left, string? Refused = null)
    {
        public string Summary() => Refused
            ?? (Left.Count == 0 ? $"{Moved.Count}개를 옮겼습니다" : $"{Moved.Count}개를 옮김 · {Left.Count}개는 옮기지 못해 그 자리에 둠");
    }

    /// <summary>
    /// Moves every file under <paramref name="from"/> to the same place under <paramref name="to"/>, never over
    /// a file already there. The songs folder (<c>곡</c>) stays: the library keeps it in the app's own store.
    /// </summary>
    public static Result Move(string from, string to)
    {
        char separator = Path.DirectorySeparatorChar;
        string source = Path.GetFullPath(from).TrimEnd(separator), target = Path.GetFullPath(to).TrimEnd(separator);
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return new(false, [], [], "이미 그 위치입니다");
        if (target.StartsWith(source + separator, StringComparison.OrdinalIgnoreCase)
            || source.StartsWith(target + separator, StringComparison.OrdinalIgnoreCase))
            return new(false, [], [], "지금 위치의 안이나 바깥 폴더로는 옮길 수 없습니다");
        try { Directory.CreateDirectory(target); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new(false, [], [], "새 위치를 만들 수 없습니다: " + ex.Message); }

        List<(string From, string To)> moved = [];
        List<string> left = [];
        var files = Directory.Exists(source) ? Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToList() : [];
        foreach (var file in files)
        {
            var inside = Path.GetRelativePath(source, file);
            if (inside.Split(separator)[0] == "곡") continue;
            try
            {
                var folder = Path.GetDirectoryName(Path.Combine(target, inside))!;
                Directory.CreateDirectory(folder);
                var place = MediaStore.FreeName(file, folder);
                File.Move(file, place);
                moved.Add((file, place));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { left.Add(file); }
        }
        return new(true, moved, left);
    }
}

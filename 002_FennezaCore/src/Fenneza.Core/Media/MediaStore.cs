namespace Fenneza.Media;

/// <summary>
/// The media folders under the library root: which files count as media, of what kind,
/// and copying files in from outside without overwriting any.
/// </summary>
public static class MediaStore
{
    public enum Kind { Other, Picture, Clip, Sound }

    public static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".heic", ".tif", ".tiff"];
    public static readonly string[] Clips = [".mp4", ".mov", ".m4v", ".avi", ".wmv", ".mkv", ".webm", ".mpg", ".mpeg"];
    public static readonly string[] Sounds = [".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".wma"];

    public static Kind KindOf(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return Pictures.Contains(extension) ? Kind.Picture
            : Clips.Contains(extension) ? Kind.Clip
            : Sounds.Contains(extension) ? Kind.Sound
            : Kind.Other;
    }

    /// <summary>What an import copied, and what it left because it is not media or could not be copied.</summary>
    public sealed record Imported(IReadOnlyList<string> Copied, IReadOnlyList<string> Skipped, IReadOnlyList<string> Failed)
    {
        public string Summary()
        {
            var said = new List<string> { $"{Copied.Count}개 가져옴" };
            if (Skipped.Count > 0) said.Add($"미디어가 아닌 파일 {Skipped.Count}개 뺌");
            if (Failed.Count > 0) said.Add($"{Failed.Count}개 복사하지 못함");
            return string.Join(" · ", said);
        }
    }

    /// <summary>
    /// Copies the files into the shelf folder under <paramref name="root"/> that fits each one's kind:
    /// <paramref name="shelf"/> when it takes that kind, else the kind's first shelf.
    /// </summary>
    public static Imported Import(IEnumerable<string> files, string root, string? shelf)
    {
        List<string> copied = [], skipped = [], failed = [];
        foreach (var file in files)
        {
            string[] shelves = KindOf(file) switch
            {
                Kind.Picture => ["배경", "이미지"],
                Kind.Clip => ["배경", "영상"],
                Kind.Sound => ["음악"],
                _ => [],
            };
            if (shelves.Length == 0) { skipped.Add(file); continue; }
            try
            {
                var folder = Path.Combine(root, shelf is not null && shelves.Contains(shelf) ? shelf : shelves[0]);
                Directory.CreateDirectory(folder);
                var to = FreeName(file, folder);
                File.Copy(file, to);
                copied.Add(to);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed.Add(file); }
        }
        return new Imported(copied, skipped, failed);
    }

    /// <summary>A path in <paramref name="folder"/> with the file's name, numbered when that name is taken.</summary>
    public static string FreeName(string path, string folder)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var to = Path.Combine(folder, stem + extension);
        for (var n = 2; File.Exists(to) || Directory.Exists(to); n++)
            to = Path.Combine(folder, $"{stem} ({n}){extension}");
        return to;
    }
}

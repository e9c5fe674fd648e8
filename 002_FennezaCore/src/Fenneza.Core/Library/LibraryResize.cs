using Fenneza.Engine;

namespace Fenneza.Library;

/// <summary>How a library's resize went. -- 곡·가사를 한 크기로 맞춘 결과.</summary>
public sealed record LibraryResizeResult(int Changed, int Skipped, IReadOnlyList<string> Failed);

/// <remarks>Only the slide size changes. -- 슬라이드 크기만 바꾼다.</remarks>
public static class LibraryResize
{
    /// <summary>Each file is backed up once, before its first change. -- 파일마다 처음 바꾸기 전에 한 번 백업한다.</summary>
    /// <param name="onAir">송출되고 있는 파일은 건너뛴다.</param>
    public static LibraryResizeResult All(SongLibrary library, string songsFolder, double width, double height, string backup,
                                          Action<int>? progress = null, Func<string, bool>? onAir = null)
    {
        int changed = 0, skipped = 0;
        var failed = new List<string>();
        var songs = library.Songs().Songs;
        for (int i = 0; i < songs.Count; i++)
        {
            string path = songs[i].Path;
            // A file on air goes into Failed with a note rather than into Skipped, and it is
            // neither backed up nor resized.
            if (onAir?.Invoke(path) == true) { failed.Add($"{Path.GetFileNameWithoutExtension(path)}(송출 중이라 건너뜀)"); continue; }
            try
            {
                var size = library.Song(path).Size;
                // A size that isn't exactly two numbers counts as skipped. Being within half a
                // unit on both sides counts as already at the target, so 1919.6×1080 against
                // 1920×1080 is left alone.
                if (size is not [var w, var h] || (Math.Abs(w - width) < 0.5 && Math.Abs(h - height) < 0.5))
                { skipped++; continue; }

                string backedUp = Path.Combine(backup, Path.GetRelativePath(songsFolder, path));
                // File.Copy doesn't create folders, so the mirrored subfolder under backup has to
                // exist before the copy.
                Directory.CreateDirectory(Path.GetDirectoryName(backedUp)!);
                if (!File.Exists(backedUp)) File.Copy(path, backedUp); // The first original only -- 처음 원본만 남긴다.

                if (library.Resize(path, width, height)) changed++;
                else skipped++;
            }
            catch (Exception x) when (x is EngineException or IOException or UnauthorizedAccessException)
            {
                // Only engine and file errors are collected here; any other exception ends the
                // whole run.
                failed.Add(Path.GetFileNameWithoutExtension(path));
            }
            // Progress fires at 0, 25, 50…, so the last index is reported only when it falls on a
            // multiple of 25.
            if (i % 25 == 0) progress?.Invoke(i);
        }
        return new(changed, skipped, failed);
    }
}

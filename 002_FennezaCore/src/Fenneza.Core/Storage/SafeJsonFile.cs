/*
 * Loads and saves one JSON file without losing what is already on disk. Load reads with retries.
 * When the bytes do not parse, it copies them to a timestamped file beside the original, tries the
 * .bak copy, and records the outcome in ReadOnly, Problem and FromBackup. Save acts on those
 * flags: it writes nothing while ReadOnly is set. Otherwise it writes a flushed .saving file,
 * copies the current file to .bak and moves the new file over the old one.
 */
using System.Globalization;

namespace Fenneza.Storage;

/// JSON 파일을 읽고 저장한다. 저장은 임시 파일에 쓴 뒤 바꿔 놓고, 바꾸기 전 파일은 사본(.bak)으로 둔다.
/// 읽기에 실패하면 원래 파일을 옆에 사본으로 두고 사본(.bak)이나 기본값으로 시작한다.
public sealed class SafeJsonFile
{
    const string BackupSuffix = ".bak";

    public SafeJsonFile(string path)
    {
        Path = path;
    }

    public string Path { get; }
    public string BackupPath => Path + BackupSuffix;

    /// 참이면 저장하지 않는다 — 읽지 못한 파일을 덮어쓰지 않기 위해서.
    public bool ReadOnly { get; private set; }
    public string? Problem { get; private set; }
    /// <summary>
    /// True only between a Load that fell back to .bak and the next successful Save.
    /// </summary>
    public bool FromBackup { get; private set; }

    /// 파일이 없으면 null. 읽기에 실패하면 Problem에 까닭을 남긴다.
    public T? Load<T>(System.Text.Json.JsonSerializerOptions options, string what) where T : class
    {
        ReadOnly = false;
        Problem = null;
        FromBackup = false;
        // A missing file is not a problem: returning null with Problem left null lets the caller
        // start from defaults, and Save will create the file.
        if (!File.Exists(Path)) return null;

        byte[] bytes;
        try
        {
            bytes = Retrying(() => File.ReadAllBytes(Path));
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            // The file exists but could not be read even after retries, so saving is blocked to
            // avoid overwriting contents that were never seen.
            ReadOnly = true;
            Problem = what + " 파일을 지금 열 수 없어 기본값으로 시작 · 바꾼 " + what + "은 저장하지 않음 — 앱을 다시 켜 봅니다";
            Diagnostics.AppLog.Note("storage", System.IO.Path.GetFileName(Path) + " 열지 못함 · " + problem.Message);
            return null;
        }

        T? loaded = Parsed<T>(bytes, options);
        if (loaded is not null) return loaded;

        // 망가진 파일은 옆에 사본으로 두고 .bak을 읽어 본다
        bool keptAside = Aside(bytes);
        try
        {
            if (File.Exists(BackupPath))
            {
                T? backup = Parsed<T>(File.ReadAllBytes(BackupPath), options);
                if (backup is not null)
                {
                    FromBackup = true;
                    Problem = what + " 파일이 망가져 바로 전에 저장한 것으로 시작 · 망가진 파일은 옆에 사본";
                    return backup;
                }
            }
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { }

        // 사본을 만들지 못했으면 원래 파일을 덮어쓰지 않도록 저장을 막는다
        ReadOnly = !keptAside;
        Problem = keptAside
            ? what + " 파일을 읽지 못해 기본값으로 시작 · 원래 파일은 옆에 사본"
            : what + " 파일을 읽지 못해 기본값으로 시작 · 사본을 만들 수 없어 그 파일은 그대로 둠";
        return null;
    }

    /// 저장했으면 참. ReadOnly이면 저장하지 않는다.
    public bool Save<T>(T value, System.Text.Json.JsonSerializerOptions options)
    {
        if (ReadOnly) return false;

        byte[] bytes;
        try
        {
            bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, options);
        }
        catch (Exception problem) when (problem is System.Text.Json.JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            Diagnostics.AppLog.Note("storage", System.IO.Path.GetFileName(Path) + " 저장 못 함(값을 JSON으로 못 씀) · " + problem.Message);
            return false;
        }

        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            string writing = Path + ".saving";
            // FileShare.None and the flush to disk put the complete new contents on disk before
            // the live file is touched.
            using (FileStream stream = new(writing, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // 사본에서 읽어 시작했으면 사본을 지금 파일로 덮지 않는다
            if (!FromBackup && File.Exists(Path))
            {
                // Failing to refresh .bak does not stop the save; the previous .bak simply stays.
                try { File.Copy(Path, BackupPath, overwrite: true); }
                catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { }
            }
            // The move with overwrite replaces the live file and is retried if the file is briefly
            // locked.
            Retrying(() => { File.Move(writing, Path, overwrite: true); return true; });
            // After a real save the live file is good again, so the next Save may back it up into
            // .bak.
            FromBackup = false;
            return true;
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
            Diagnostics.AppLog.Note("storage", System.IO.Path.GetFileName(Path) + " 저장 못 함 · " + problem.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns null when the bytes are not valid JSON for T. A file holding only the JSON literal
    /// null also yields null, so it is treated as unreadable.
    /// </summary>
    static T? Parsed<T>(byte[] bytes, System.Text.Json.JsonSerializerOptions options) where T : class
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(bytes, options);
        }
        catch (Exception problem) when (problem is System.Text.Json.JsonException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the unreadable bytes next to the file as the file name plus .읽기실패-&lt;UTC
    /// yyyyMMdd-HHmmss&gt;.json and reports whether that worked; Load blocks saving when it did
    /// not.
    /// </summary>
    bool Aside(byte[] bytes)
    {
        try
        {
            string folder = System.IO.Path.GetDirectoryName(Path)!;
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            File.WriteAllBytes(System.IO.Path.Combine(folder,
                System.IO.Path.GetFileNameWithoutExtension(Path) + ".읽기실패-" + stamp + ".json"), bytes);
            return true;
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Tries up to four times, sleeping 60, 120 and then 180 ms after I/O or access errors. The
    /// fourth failure, a FileNotFoundException or any other exception escapes to the caller.
    /// </summary>
    static TResult Retrying<TResult>(Func<TResult> attempt)
    {
        const int attempts = 4;
        for (int number = 1; ; number++)
        {
            try { return attempt(); }
            // 파일이 잠깐 잠겨 있으면 조금씩 더 기다리며 다시 해 본다; 없는 파일은 다시 하지 않는다
            catch (Exception problem) when ((problem is IOException or UnauthorizedAccessException) && problem is not FileNotFoundException && number < attempts)
            {
                Thread.Sleep(60 * number);
            }
        }
    }
}

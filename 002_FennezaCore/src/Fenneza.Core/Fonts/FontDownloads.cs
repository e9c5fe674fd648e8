namespace Fenneza.Fonts;

/// <summary>
/// Downloads each catalogued face into its own folder under <see cref="Folder"/>, once.  The files
/// are gathered in a staging folder first, which is then moved into place.  A '<c>.complete</c>'
/// marker is laid down last.  A folder without that marker is treated as not installed, and
/// <see cref="SweepUnfinished"/> clears it away.
/// </summary>
public sealed class FontDownloads
{
    /// <summary>Fetches the bytes behind a URL.</summary>
    private readonly Func<Uri, CancellationToken, Task<byte[]>> fetch;

    public FontDownloads(string folder, Func<Uri, CancellationToken, Task<byte[]>> fetch)
    {
        this.fetch = fetch;
        Folder = folder;
        states = new Dictionary<string, (State state, string message)>();
    }

    /// <summary>Marks a face's folder as whole.</summary>
    private const string Marker = ".complete";
    private const string StagingPrefix = ".받는 중-";

    private readonly Dictionary<string, (State, string)> states;

    public enum State { NotInstalled, Downloading, Installed, Failed }

    /// <summary>Where the faces' folders stand.</summary>
    public string Folder { get; }

    /// <summary>Raised after an install attempt ends or a face's folder is removed.</summary>
    public event Action<FontCatalogEntry> Changed;

    /// <summary>Where a face stands. A folder the downloader took no hand in still reads as it is.</summary>
    public (State State, string Message) StateOf(FontCatalogEntry entry)
    {
        return states.TryGetValue(entry.Id, out var s) && s.Item1 != State.Installed
                   ? s
                   : IsInstalled(entry) ? (State.Installed, null) : (State.NotInstalled, null);
    }

    /// <summary>Whether a face's folder is finished.</summary>
    public bool IsInstalled(FontCatalogEntry entry)
    {
        return File.Exists(Path.Combine(DirectoryOf(entry), Marker));
    }

    /// <summary>Where a face is kept.</summary>
    public string DirectoryOf(FontCatalogEntry entry) => Path.Combine(Folder, entry.Id);

    /// <summary>
    /// Fetches one face's folder and keeps it, or says why not.  Nothing is fetched while
    /// <paramref name="live"/> says the program is on air, and nothing is put in place if going
    /// on air started during the download.  A second press while the face is still downloading
    /// only gets a message; <see cref="Changed"/> is raised once the attempt ends.
    /// Returns null on success, otherwise the reason.
    /// </summary>
    public async Task<string> Install(FontCatalogEntry entry, Func<bool> live, CancellationToken cancel = default)
    {
        if (states.TryGetValue(entry.Id, out var s) && s.Item1 == State.Downloading)
        {
            return "받는 중입니다";
        }

        try
        {
            return await Download(entry, live, cancel);
        }
        finally
        {
            Changed?.Invoke(entry);
        }
    }

    /// <summary>Downloads one face's folder once. <see cref="Install"/> is this, and runs <see cref="Changed"/> after it.</summary>
    private async Task<string> Download(FontCatalogEntry entry, Func<bool> live, CancellationToken cancel)
    {
        if (live())
        {
            return Fail(entry, "송출 중에는 받지 않음 — 예배 뒤 받기");
        }

        states[entry.Id] = (State.Downloading, null);
        var staging = Path.Combine(Folder, StagingPrefix + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            foreach (var file in entry.Files)
            {
                var data = await fetch(FontCatalog.UrlOf(file, entry), cancel);
                if (!IsFont(data))
                {
                    return Fail(entry, file + "은(는) 글꼴 파일이 아님 — 나중에 다시 시도");
                }

                await File.WriteAllBytesAsync(Path.Combine(staging, file), data, cancel);
            }

            await File.WriteAllBytesAsync(Path.Combine(staging, "OFL.txt"), await fetch(FontCatalog.LicenseUrlOf(entry), cancel), cancel);

            if (live())
            {
                return Fail(entry, "받는 사이 송출이 시작되어 넣지 않음 — 예배 뒤 다시 받기");
            }

            var target = DirectoryOf(entry);
            try
            {
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, true);
                }

                Directory.Move(staging, target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Fail(entry, "전에 받은 파일이 아직 쓰이는 중 — 앱을 다시 켠 뒤 받기");
            }

            await File.WriteAllBytesAsync(Path.Combine(target, Marker), [], cancel);
            states[entry.Id] = (State.Installed, null);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException or OperationCanceledException)
        {
            return Fail(entry, "받지 못함 — 인터넷 연결 확인 뒤 다시 시도");
        }
        finally
        {
            try
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // a staging folder has no marker, so SweepUnfinished clears it later
            }
        }
    }

    /// <summary>
    /// Takes a face's folder away.  If a file in it is still open, only its marker is erased, so the
    /// folder reads as not installed and <see cref="SweepUnfinished"/> clears it later.
    /// Returns the folder's path when something was removed; null while <paramref name="live"/>,
    /// when the folder is already gone, or when nothing could be removed.
    /// </summary>
    public string Remove(FontCatalogEntry entry, bool live)
    {
        var path = DirectoryOf(entry);
        if (live || !Directory.Exists(path))
        {
            return null;
        }

        try
        {
            Directory.Delete(path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                File.Delete(Path.Combine(path, Marker));
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        states.Remove(entry.Id);
        Changed?.Invoke(entry);
        return path;
    }

    /// <summary>Deletes every folder under <see cref="Folder"/> that lacks its marker.</summary>
    public void SweepUnfinished()
    {
        if (!Directory.Exists(Folder))
        {
            return;
        }

        try
        {
            foreach (var dir in Directory.EnumerateDirectories(Folder)
                                          .Where(d => !File.Exists(Path.Combine(d, Marker)))
                                          .ToList())
            {
                try { Directory.Delete(dir, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The .ttf and .otf files of an installed face, in ordinal order; empty if it is not installed.</summary>
    public IReadOnlyList<string> FilesOf(FontCatalogEntry entry)
    {
        if (!IsInstalled(entry))
        {
            return [];
        }

        return Directory.EnumerateFiles(DirectoryOf(entry))
                         .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".ttf" or ".otf")
                         .Order(StringComparer.Ordinal)
                         .ToList();
    }

    /// <summary>
    /// Whether the data starts like a font file: a TrueType outline, OpenType CFF ('OTTO'),
    /// an Apple 'true' font or a collection ('ttcf').
    /// </summary>
    public static bool IsFont(byte[] data)
    {
        return data.Length > 12
               && (data.AsSpan(0, 4).SequenceEqual(new byte[] { 0, 1, 0, 0 })
                   || data.AsSpan(0, 4).SequenceEqual("OTTO"u8)
                   || data.AsSpan(0, 4).SequenceEqual("true"u8)
                   || data.AsSpan(0, 4).SequenceEqual("ttcf"u8));
    }

    private string Fail(FontCatalogEntry entry, string message)
    {
        states[entry.Id] = (State.Failed, message);
        return message;
    }
}

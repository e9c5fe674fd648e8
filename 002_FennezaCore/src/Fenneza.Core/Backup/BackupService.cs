using System.Collections;
using System.Globalization;
using System.IO.Compression;
using Fenneza.Diagnostics;

namespace Fenneza.Backup;

/// <summary>백업을 돌리는 두뇌. 계획, 진행 상태, 이어받기 저장(로컬 매니페스트)을 들고 있습니다. 창은 이 결과를 그대로 씁니다.</summary>
public sealed partial class BackupService
{
    /// <summary>로컬에 두는 폴더별 원장 — 어떤 파일을 어디에 올렸는지(드라이브 ID와 올린 시각).</summary>
    public const string ManifestName = "backup-manifest.json";

    /// <summary>구글 드라이브에 남기는 설정의 지난 판(설정을 바꿀 때마다 한 판씩).</summary>
    public const string VersionsFolder = "설정-판";

    /// <summary>다시 불러올 수 있게 남겨 두는 설정의 지난 판 수.</summary>
    public const int VersionsKept = 10;

    /// <summary>올리기에 동시에 돌릴 수 — 너무 넓으면 구글이 제한을 겁니다.</summary>
    public const int UploadWidth = 4;

    public BackupService(BackupRoots roots, Func<DriveClient?> drive)
    {
        Roots = roots;
        this.drive = drive;
        // The load runs in the background only to fill LastCompleted and RootFolderId, which every
        // manifest read or save refreshes as a side effect.
        _ = Task.Run(() => LoadManifest());   // 마지막 백업 상태를 미리 읽어 둡니다.
    }

    private readonly Func<DriveClient?> drive;
    private readonly object gate = new();
    private CancellationTokenSource? stop, songSave, periodic;
    private DateTimeOffset? stopAt;
    private bool restoring, autoRunHasMedia;
    private Task current = Task.CompletedTask;

    public BackupRoots Roots { get; set; }   // 미디어 저장 위치를 옮기면 새 자리로
    public BackupPlan Plan { get; set; } = new();
    public string ManifestPath => Path.Combine(Roots.Settings, ManifestName);

    public event Action? Changed;

    private void Tell() => Changed?.Invoke();

    /// <summary>매니페스트(없으면 null)에서 마지막 백업 시각과 루트 폴더 ID를 다시 잡습니다.</summary>
    private void Remember(string? manifest)
    {
        LastCompleted = EngineBackup.LastCompleted(manifest);
        RootFolderId = EngineBackup.RootFolderId(manifest);
    }

    /// <summary>로컬 매니페스트를 읽습니다. 잠겨 있으면 몇 번 다시 시도합니다.</summary>
    public string? ReadManifest() => LoadManifest().Text;

    private (string? Text, bool Unreadable) LoadManifest()
    {
        for (var tries = 0; ; tries++)
        {
            try
            {
                if (!File.Exists(ManifestPath))
                {
                    Remember(null);
                    return (null, false);
                }
                var text = File.ReadAllText(ManifestPath);
                Remember(text);
                return (text, false);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                Remember(null);
                return (null, false);
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && tries < 5)
            {
                Thread.Sleep(200);   // 동기화가 쓰는 중일 수 있습니다
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Note("backup", $"매니페스트를 읽지 못함 · {ex.Message}");
                // Unreadable is true only here, so callers can tell a locked manifest apart from a
                // missing one, which returns false.
                return (null, true);
            }
        }
    }

    /// <summary>매니페스트를 임시 파일에 쓴 뒤 제자리로 바꿔 넣습니다. 끝내 못 쓰면 false.</summary>
    private bool SaveManifest(string manifest)
    {
        var pending = Path.Combine(Roots.Settings, ".backup-manifest.json.saving");
        for (var tries = 0; ; tries++)
        {
            try
            {
                Directory.CreateDirectory(Roots.Settings);
                File.WriteAllText(pending, manifest);
                // The full text is written to a temporary file in the same folder and then renamed
                // over the manifest. Readers see either the whole old file or the whole new one,
                // never a half-written file.
                File.Move(pending, ManifestPath, overwrite: true);
                Remember(manifest);
                return true;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && tries < 10)
            {
                Thread.Sleep(100);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Note("backup", $"매니페스트 저장 못함 · {ex.Message}");
                return false;
            }
        }
    }

    // ── 진행 상태(창이 읽습니다) ──

    public bool IsRunning { get; private set; }
    /// <summary>복원이 진행 중인지 — 이때는 백업을 시작하지 않습니다.</summary>
    public bool IsRestoring => restoring;
    /// <summary>지금 돌고 있는(또는 마지막으로 돈) 백업 작업.</summary>
    public Task Current => current;
    public (string File, int Done, int Total) Progress { get; private set; }
    /// <summary>올리기 진행(보낸 바이트, 전체, 속도, 남은 시간). 올리는 중이 아니면 null.</summary>
    public BackupTransfer? Transfer { get; private set; }
    public string? Failure { get; private set; }
    public string? Summary { get; private set; }
    public DateTimeOffset? LastCompleted { get; private set; }
    /// <summary>매니페스트에 적힌 드라이브의 백업 루트 폴더 ID.</summary>
    public string? RootFolderId { get; private set; }
    public void Finish(TimeSpan within)
    {
        lock (gate)
        {
            // A zero or negative span sets the deadline to now, which cancels at once.
            var limit = DateTimeOffset.Now + (within > TimeSpan.Zero ? within : TimeSpan.Zero);
            // A null stop means no backup is running. A later call can only bring the deadline
            // earlier, never push it back.
            if (stop == null || (stopAt is { } already && already <= limit)) return;   // 먼저 걸린 마감이 더 이르면 그대로 둡니다.
            stopAt = limit;
            var left = limit - DateTimeOffset.Now;
            // The time left is worked out again after taking the lock. CancelAfter(0) cancels
            // immediately.
            stop.CancelAfter(left > TimeSpan.Zero ? left : TimeSpan.Zero);
        }
    }
    public void StopNow() { lock (gate) stop?.Cancel(); }

    /// <summary>구글이 "잠시 쉬어 가세요"나 "잠시 장애"로 답하는 때는 잠깐 뒤에 되풀이 — 한 번의 깜박임이 백업 전체를 멈추게 두지 않습니다.</summary>
    public static IReadOnlyList<TimeSpan> RetryDelays { get; set; } = [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(8)];
    /// <summary>송출 중인지 다시 보는 간격.</summary>
    public static TimeSpan OnAirLook { get; set; } = TimeSpan.FromSeconds(2);
    public static async Task<T> Retrying<T>(Func<Task<T>> work, CancellationToken cancel)
    {
        for (var attempt = 0; ; attempt++)
        {
            // Only a DriveException with Passing is retried, and only while a delay is left. With
            // the default 2s and 8s delays, that is at most 3 attempts and about 10s of waiting.
            // Anything else is thrown straight away.
            try { return await work().ConfigureAwait(false); }
            catch (DriveException ex) when (ex.Passing && attempt < RetryDelays.Count)
            {
                // Cancelling during the wait throws OperationCanceledException instead of trying
                // again.
                await Task.Delay(RetryDelays[attempt], cancel).ConfigureAwait(false);
            }
        }
    }

    public Task BackUpNow(DateTimeOffset? deadline = null) => BackUpNow(deadline, null, false);

    private Task BackUpNow(DateTimeOffset? deadline, IReadOnlyCollection<string>? parts, bool quiet)
    {
        CancellationTokenSource limit;
        Task running;
        lock (gate)
        {
            if (restoring) return Task.CompletedTask;   // 복원 중에는 백업하지 않습니다.
            if (IsRunning) running = current;           // 이미 돌고 있는 백업 — 다시 만들지 않고 그 일을 돌려줍니다.
            else
            {
                IsRunning = true;
                Failure = null; stopAt = null;
                limit = stop = new CancellationTokenSource();
                running = current = Task.Run(() => Guarded(limit, parts, quiet));
            }
        }
        // This also applies to a backup that was already running, but only when it makes the
        // deadline earlier.
        if (deadline is { } d) Finish(d - DateTimeOffset.Now);
        return running;
    }

    private async Task Guarded(CancellationTokenSource limit, IReadOnlyCollection<string>? parts = null, bool quiet = false)
    {
        try
        {
            if (!quiet) Tell();
            await Run(limit.Token, parts, quiet).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AppLog.Error("backup", ex);
            Failure = $"백업 멈춤: {ex.Message} · 지금 백업을 누르면 이어서 올림";
        }
        finally
        {
            // Clearing stop under the lock makes Finish and StopNow do nothing once the run has
            // ended.
            lock (gate) { IsRunning = false; stop = null; }
            limit.Dispose();
            Transfer = null;
            Tell();
        }
    }

    /// <summary>이름 경로("가/나/다")를 드라이브 폴더 ID로 풉니다. 한 단계씩 만들거나 찾고, 찾은 것은 장부에 적어 둡니다. 장부의 빈 키는 루트 폴더입니다.</summary>
    private static async Task<string> Resolve(DriveClient client, string path, Dictionary<string, string> cache, CancellationToken limit)
    {
        if (cache.TryGetValue(path, out var known)) return known;
        // The cache must already hold the root under the empty key, or this throws
        // KeyNotFoundException.
        var id = cache[""];
        var walked = "";
        // For "가/나", the walk looks up or creates "가" under the root, then "나" under "가". Every
        // level it learns is cached by its joined path.
        foreach (var part in path.Split('/'))
        {
            walked = walked.Length == 0 ? part : walked + "/" + part;
            if (cache.TryGetValue(walked, out var found)) id = found;
            else
            {
                // The lambda captures a copy of the parent ID, so every retry asks under the same
                // parent.
                var under = id;
                id = await Retrying(() => client.Folder(part, under, limit), limit).ConfigureAwait(false);
                cache[walked] = id;
            }
        }
        return id;
    }

    /// <summary>설정을 바꾼 것을 지난 판 폴더에 한 판 남기고, 보관된 것에서 넘치는 한 판은 치웁니다.</summary>
    private async Task KeepSettingsVersion(DriveClient client, string rootId, CancellationToken limit)
    {
        // 설정 부분만 골라 지금 상태를 셉니다(글꼴은 뺌).
        var inSettings = EngineBackup.Diff(new BackupPlan { Parts = ["settings"], Triggers = [], FolderName = Plan.FolderName }, Roots, null).Upload.Where(f => f.RelativePath.StartsWith("설정/", StringComparison.Ordinal) && !f.RelativePath.StartsWith("설정/글꼴/", StringComparison.Ordinal)).ToList();
        if (inSettings.Count == 0) return;
        var work = Path.Combine(Path.GetTempPath(), $"fenneza-settings-{Guid.NewGuid():N}");   // 실행마다 따로 쓰는 임시 폴더
        Directory.CreateDirectory(work);
        try
        {
            var name = "설정-" + DateTimeOffset.Now.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip";
            var zip = Path.Combine(work, name);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create, System.Text.Encoding.UTF8))   // 항목 이름은 UTF-8로
            {
                foreach (var f in inSettings)
                    try { archive.CreateEntryFromFile(f.Path, f.RelativePath["설정/".Length..], CompressionLevel.Optimal); }
                    catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { } // 간 사이 지워진 것은 건너뜀
            }
            var folder = await Retrying(() => client.Folder(VersionsFolder, rootId, limit), limit).ConfigureAwait(false);
            await Retrying(() => client.Upload(zip, name, folder, null, null, limit), limit).ConfigureAwait(false);
            // The names use the yyyyMMdd-HHmmss format, so a descending ordinal sort is newest
            // first. Skip(VersionsKept) leaves the newest 10 and deletes the rest.
            var versions = (await Retrying(() => client.Children(folder, limit), limit).ConfigureAwait(false)).OrderByDescending(v => v.Name, StringComparer.Ordinal).ToList();  // 이름이 곧 시각
            foreach (var old in versions.Skip(VersionsKept))
                try { await client.Delete(old.Id, limit).ConfigureAwait(false); }
                catch (DriveException) { }   // 못 지운 지난 판 하나가 이번 백업 전체를 실패로 남기게 하지 않습니다
        }
        finally { try { Directory.Delete(work, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    /// <summary>정해진 간격의 백업 돌림. 송출 중에는 노래와 설정만 올리고, 그 밖의 것을 올리던 자동 백업은 멈춥니다.</summary>
    public void StartPeriodic(Func<bool> isLive, TimeSpan? every = null, TimeSpan? tick = null)
    {
        periodic?.Cancel();
        // The loop keeps its own source in mine, so a newer StartPeriodic stops this loop without
        // touching the new one.
        var mine = periodic = new CancellationTokenSource();   // 새로 걸 때마다 앞의 돌림은 멈춥니다.
        var interval = every ?? TimeSpan.FromMinutes(5);
        var step = tick ?? TimeSpan.FromSeconds(2);
        _ = Task.Run(async () =>
        {
            var waited = TimeSpan.Zero;
            try
            {
                while (!mine.IsCancellationRequested)
                {
                    // 짧게 깨어 송출 여부를 봅니다 — 송출이 시작된 것을 늦게 알아채지 않게.
                    await Task.Delay(step, mine.Token).ConfigureAwait(false);
                    // This counts nominal ticks, not wall time. The default 5 minutes is 150 ticks
                    // of 2s.
                    waited += step;
                    var live = isLive();
                    if (live && autoRunHasMedia && IsRunning) StopNow();   // 송출이 시작되면 미디어까지 올리던 자동 백업은 멈춥니다.
                    // waited is not reset while a run is skipped, so the first tick after the
                    // blocking condition clears starts a run.
                    if (waited < interval || !Plan.Periodic || drive() == null || IsRunning || restoring) continue;
                    waited = TimeSpan.Zero;
                    // 송출 중이면 노래와 설정만 올립니다.
                    IReadOnlyCollection<string>? onlyParts = live ? new[] { "songs", "settings" } : null;
                    // True only when the chosen parts include something other than songs or
                    // settings. It is always false while live, because onlyParts then holds just
                    // those two.
                    autoRunHasMedia = (onlyParts ?? BackupPlan.AllParts).Intersect(Plan.Parts).Any(p => p is not ("songs" or "settings"));
                    // The flag clears when the returned task ends, even if BackUpNow handed back a
                    // run that was already going.
                    _ = BackUpNow(null, onlyParts, quiet: true).ContinueWith(_ => autoRunHasMedia = false, TaskScheduler.Default);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    public void StopPeriodic() => periodic?.Cancel();

    /// <summary>노래를 저장한 뒤 잠시 기다렸다가 백업합니다. 송출 중이면 끝날 때까지 미루고, 백업 중에 송출이 시작되면 멈춥니다.</summary>
    public void SongSaved(Func<bool> isLive, TimeSpan? settle = null, TimeSpan? recheck = null)
    {
        if (!Plan.OnSongSave || drive() == null) return;
        CancellationTokenSource mine;
        lock (gate)
        {
            // This runs under the lock so two quick saves cannot both leave a live wait behind.
            songSave?.Cancel();   // 잇따른 저장은 마지막 하나만 기다립니다
            mine = songSave = new CancellationTokenSource();
        }
        _ = Task.Run(async () => { try
        {
            await Task.Delay(settle ?? TimeSpan.FromSeconds(30), mine.Token).ConfigureAwait(false);
            while (isLive()) await Task.Delay(recheck ?? TimeSpan.FromSeconds(60), mine.Token).ConfigureAwait(false);
            // This may return a backup that was already running, and the on-air check below can
            // stop that run too.
            var running = BackUpNow();
            while (!running.IsCompleted)
            {
                // This checks every OnAirLook, 2s by default, without waiting for the whole backup
                // to finish.
                await Task.WhenAny(running, Task.Delay(OnAirLook)).ConfigureAwait(false);
                if (!running.IsCompleted && isLive()) { StopNow(); return; }   // 송출이 시작되면 멈춤
            }
        }
        catch (OperationCanceledException) { } });                 // 기다리는 중 새 저장이 오면 이 기다림은 취소됩니다
    }

    /// <summary>복원 패널이 보는 내용 — 이 컴퓨터의 백업 항목과 설정의 지난 판들.</summary>
    public async Task<(List<DriveEntry> Roots, List<DriveEntry> Versions)> LoadAvailable(CancellationToken cancel = default)
    {
        var client = drive() ?? throw new DriveException("구글 계정이 연결되지 않았습니다.");
        var root = await Retrying(() => client.Folder(Plan.FolderName, null, cancel), cancel).ConfigureAwait(false);
        return await Versions(client, root, cancel).ConfigureAwait(false);
    }

    /// <summary>버전 이름(설정-yyyyMMdd-HHmmss.zip) → 날짜(이 컴퓨터의 시간). 다른 모양의 것은 null.</summary>
    public static DateTime? VersionDate(DriveEntry version)
        => DateTime.TryParseExact(version.Name.Replace("설정-", "").Replace(".zip", ""), "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at) ? at : null;

    public long? FreeSpace()
    {
        // This is the free space on the volume that holds the video root. It is null when that
        // cannot be determined.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Roots.Video))!).AvailableFreeSpace; } catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    public RestorePreview Preview(IReadOnlyList<DriveEntry> entries, IEnumerable<string> parts, bool overwrite)
        => EngineBackup.RestorePlan(entries, parts, overwrite, Roots, FreeSpace());

    public async Task<RestoreResult> Restore(IReadOnlyList<DriveEntry> entries, bool overwrite, DriveEntry? settingsVersion, IReadOnlyCollection<string> parts, Action<string, int, int>? progress = null, CancellationToken cancel = default, Func<bool>? onAir = null)
    {
        lock (gate)
        {
            // The restoring flag is set under the same lock that BackUpNow checks, so a backup and
            // a restore never start together. A second request is refused rather than queued.
            if (IsRunning || restoring) return new RestoreResult { Failed = { ("복원", IsRunning ? "백업하는 중에는 복원하지 않습니다. 끝난 뒤 다시 누릅니다." : "다른 복원이 아직 받는 중입니다.") } };
            restoring = true;
        }
        Tell();
        try { return await Task.Run(() => Restoring(entries, overwrite, settingsVersion, parts, progress, cancel, onAir)).ConfigureAwait(false); }
        finally { lock (gate) restoring = false; Tell(); }
    }

    private async Task<RestoreResult> Restoring(IReadOnlyList<DriveEntry> entries, bool overwrite, DriveEntry? settingsVersion, IReadOnlyCollection<string> parts, Action<string, int, int>? progress, CancellationToken cancel, Func<bool>? onAir)
    {
        var result = new RestoreResult();
        var version = parts.Contains("settings") ? settingsVersion : null;   // 고른 것에 설정이 있는 때만 — 설정을 고르지 않았다면 설정 판을 되돌리지 않음
        var pending = Preview(entries, parts, overwrite);
        result.Unchanged = pending.Unchanged;
        result.Skipped.AddRange(pending.Kept);   // 그대로 둔 것
        var client = drive();
        // Unchanged and Skipped are filled in even when nothing is downloaded.
        if (client == null || (pending.Download.Count == 0 && version == null)) return result;

        // The free-space check happens before any download, so a restore that does not fit leaves
        // the disk untouched.
        if (!pending.Fits) { result.NotEnoughSpace = true; return result; }
        var wanted = pending.Download.Where(d => version == null || !d.Entry.Path.StartsWith("설정/", StringComparison.Ordinal)).ToList();  // 설정 판을 되돌릴 때는 판 안의 설정을 쓰므로 낱개 설정 파일은 받지 않음
        var staging = PendingRestore.Folder(Roots.Settings);
        var stages = version is not null || wanted.Any(d => PendingRestore.IsStaged(d.Entry.Path));   // 보관실을 쓸 때만 지난 보관실을 비웁니다.
        if (stages) TryDeleteFolder(staging);
        var keptMedia = PendingRestore.KeptFolder(Path.GetDirectoryName(Path.GetFullPath(Roots.Video))!, DateTimeOffset.Now);
        var staged = new List<string>();   // 보관실에 받아 둔 것 — 다 끝난 뒤에 티켓에 적음
        var landed = new List<BackupRecorded>();   // 제자리에 받은 미디어
        try
        {
        for (var i = 0; i < wanted.Count; i++)
        {
            if (cancel.IsCancellationRequested) { result.Cancelled = true; break; }
            var (entry, destination) = wanted[i];
            progress?.Invoke(entry.Path, i, wanted.Count);
            // Destinations of 260 characters or more are refused before downloading.
            if (destination.Length >= 260) { result.Failed.Add((entry.Path, "경로가 너무 깁니다")); continue; }
            try
            {
                if (PendingRestore.IsStaged(entry.Path))
                {
                    // 앱이 쓰는 파일 — 제자리의 것을 건드릴 수 없으니 보관실에 받아 두고, 앱을 다시 켤 때 바꿔 넣음.
                    var target = PendingRestore.Contained(entry.Path, staging);
                    if (target == null) { result.Failed.Add((entry.Path, "복원할 위치를 알 수 없음")); continue; }
                    // Downloads get CancellationToken.None, so a file that has started always
                    // finishes. Cancelling only takes effect between files, at the top of the
                    // loop.
                    await Retrying(async () => { await client.Download(entry.Id, target, null, default, entry.Md5, entry.Size).ConfigureAwait(false); return true; }, CancellationToken.None).ConfigureAwait(false);
                    staged.Add(entry.Path);
                }
                else
                {
                    // 미디어는 제자리에 받습니다. 있던 파일은 옆 폴더로 비켜 두고, 받기가 실패하면 되돌립니다. 송출 중에는 받지 않습니다.
                    if (onAir?.Invoke() == true) { result.Failed.Add((entry.Path, "송출 중이라 받지 않음 — 송출을 끝낸 뒤 다시 복원")); continue; }
                    string? movedAside = null;
                    try
                    {
                    // If the destination already has a file, the callback passed to Download moves
                    // it into the kept-media folder and records where it went. A retry after that
                    // move finds no file at the destination, so nothing is moved twice.
                    await Retrying(async () => { await client.Download(entry.Id, destination, () => { if (File.Exists(destination)) { var away = PendingRestore.Contained(entry.Path, keptMedia); Directory.CreateDirectory(Path.GetDirectoryName(away)!); File.Move(destination, away); movedAside = away; } }, default, entry.Md5, entry.Size).ConfigureAwait(false); return true; }, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                        // The set-aside file goes back only when the destination has no file and
                        // the set-aside copy still exists, so whatever now sits at the destination
                        // is never overwritten.
                        if (movedAside is { } away && !File.Exists(destination) && File.Exists(away)) try { File.Move(away, destination); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AppLog.Note("backup", $"복원 실패 뒤 원래 파일을 되돌리지 못함 · {entry.Path} · {ex.Message}"); }
                        throw;
                    }
                    landed.Add(new BackupRecorded(entry.Path, destination, entry.Id));
                }
                result.Restored.Add(entry.Path);
            }
            catch (Exception ex) when (ex is DriveException or GoogleAuthException or IOException or UnauthorizedAccessException)
            {
                result.Failed.Add((entry.Path, ex.Message));
            }
        }
        }
        finally
        {
            // The manifest is written only when the existing one could be read. A locked or
            // unreadable manifest is not replaced with a record built without its contents.
            if (landed.Count > 0 && LoadManifest() is var (text, blocked) && !blocked)   // 받은 미디어를 매니페스트에 적어 둡니다
                SaveManifest(EngineBackup.Record(text, EngineBackup.RootFolderId(text), landed));
            else if (landed.Count > 0)
                AppLog.Note("backup", $"받은 미디어 {landed.Count}개를 기록하지 못함(매니페스트를 읽을 수 없음)");
        }
        // On cancel, the staging folder is cleared and no ticket is written. This keeps a partial
        // set of staged files from being applied at the next launch, and the settings version is
        // not unpacked.
        if (result.Cancelled) { if (stages) TryDeleteFolder(staging); Summary = $"취소함 · {result.Restored.Count}개 받음"; return result; }
        if (version != null)
        {
            try
            {
                foreach (var p in await UnpackVersion(client, version, staging).ConfigureAwait(false))
                {
                    staged.Add(p);
                    result.Restored.Add(p);
                }
            }
            catch (Exception ex) when (ex is DriveException or GoogleAuthException or IOException or UnauthorizedAccessException or InvalidDataException)
            { result.Failed.Add((version.Name, ex.Message)); }
        }
        if (staged.Count > 0)
        {
            try
            {
                // Restoring a settings version always stages with overwrite on.
                PendingRestore.WriteTicket(staging, overwrite || version is not null, staged, DateTimeOffset.Now);
                result.WaitsForRelaunch = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { result.Failed.Add(("복원 준비", ex.Message)); }
        }

        Summary = $"{result.Restored.Count}개 복원 · {result.Skipped.Count}개 건너뜀" + (result.WaitsForRelaunch ? " · 앱을 다시 켜면 적용" : "");
        return result;
    }

    private static async Task<List<string>> UnpackVersion(DriveClient client, DriveEntry version, string staging)
    {
        var zip = Path.Combine(Path.GetTempPath(), $"fenneza-{Guid.NewGuid():N}.zip");
        try
        {
            await Retrying(async () => { await client.Download(version.Id, zip, null, default, version.Md5, version.Size).ConfigureAwait(false); return true; }, CancellationToken.None).ConfigureAwait(false);
            var staged = new List<string>();
            using (var archive = ZipFile.OpenRead(zip))
                foreach (var entry in archive.Entries)
                {
                    // Backslashes are turned into forward slashes so entries from archives with
                    // backslash separators still match.
                    var name = entry.FullName.Replace('\\', '/');
                    // Directory entries and "__MACOSX/" and "._" metadata entries are skipped.
                    if (name.EndsWith('/') || name.StartsWith("__MACOSX/", StringComparison.Ordinal)) continue;
                    if (name.Split('/').Any(p => p.StartsWith("._", StringComparison.Ordinal))) continue;
                    var rel = BackupNames.Path(name);
                    if (rel == null) continue;
                    var destination = PendingRestore.Contained("설정/" + rel, staging);
                    // An entry with no location under staging is skipped rather than extracted.
                    if (destination == null) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    entry.ExtractToFile(destination, overwrite: true);
                    staged.Add("설정/" + rel);
                }
            return staged;
        }
        finally { try { File.Delete(zip); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    private static void TryDeleteFolder(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

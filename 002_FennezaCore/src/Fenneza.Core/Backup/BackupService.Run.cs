/*
 * Runs one backup pass: it reads the manifest, has the engine diff the chosen parts against it,
 * resolves a drive folder for each changed file, uploads up to UploadWidth files at a time while
 * updating Progress, and writes what was uploaded back to the manifest. Folder ids must exist
 * before uploads start, and the manifest is saved even when uploading stops.
 */
namespace Fenneza.Backup;

public sealed partial class BackupService
{
    /// <summary>백업 한 번 —— 바뀐 파일을 찾아 폴더를 풀고, 같은 이름은 바꿔 올리며, 네 개씩 올린 뒤 매니페스트에 적습니다. 설정이 바뀌었으면 지난 판을 하나 남깁니다.</summary>
    private async Task Run(CancellationToken limit, IReadOnlyCollection<string>? parts, bool quiet)
    {
        var client = drive();
        if (client == null) return;
        var (manifest, unreadable) = LoadManifest();
        // An unreadable manifest stops the pass before any upload and leaves a message in Failure.
        if (unreadable) { Failure = "백업 멈춤: 매니페스트를 읽을 수 없습니다 · 잠시 뒤 다시 올림"; return; }
        var plan = Plan;
        // Null parts means every planned part; otherwise only the plan's parts that were asked
        // for, in plan order.
        var chosen = parts == null ? plan.Parts : plan.Parts.Where(parts.Contains).ToList();
        if (chosen.Count == 0) return;

        var diff = EngineBackup.Diff(plan with { Parts = chosen }, Roots, manifest);
        // A known root id is used as is; only when it is null is the drive asked, with retries.
        var rootId = RootFolderId ?? await Retrying(() => client.Folder(plan.FolderName, null, limit), limit).ConfigureAwait(false);
        var cache = new Dictionary<string, string> { [""] = rootId };
        var parents = new string[diff.Upload.Count];
        for (var i = 0; i < parents.Length; i++)
        {
            var relative = diff.Upload[i].RelativePath;
            var slash = relative.LastIndexOf('/');
            // parents[i] pairs with diff.Upload[i]: "곡/a/b" resolves "곡/a" through the shared
            // cache, and a path with no slash goes to the root.
            parents[i] = slash < 0 ? rootId : await Resolve(client, relative[..slash], cache, limit).ConfigureAwait(false);
        }
        var (files, folders, newerThere) = await Adopt(client, diff.Upload, parents, limit).ConfigureAwait(false);

        var recorded = new List<BackupRecorded>();
        StartTransfer(files.Sum(f => f.Size));
        Progress = ("", 0, files.Count);
        var complete = false;
        try
        {
            await Parallel.ForEachAsync(Enumerable.Range(0, files.Count), new ParallelOptions { MaxDegreeOfParallelism = UploadWidth, CancellationToken = limit }, async (i, token) =>
            {
                var file = files[i];
                // With no slash, LastIndexOf gives -1, so the whole path is the name.
                var name = file.RelativePath[(file.RelativePath.LastIndexOf('/') + 1)..];
                Progress = (file.RelativePath, Progress.Done, files.Count);
                string id;
                try { id = await Retrying(() => client.Upload(file.Path, name, folders[i], file.Replaces, bytes => Sending(i, bytes), token), token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { Finished(i, 0); return; }   // 간 사이 지워진 것은 건너뜀
                Finished(i, file.Size);
                // Uploads run concurrently, so the list and the done count change under one lock.
                lock (recorded)
                {
                    recorded.Add(new BackupRecorded(file.RelativePath, file.Path, id, file.Size, file.Modified));
                    Progress = (file.RelativePath, recorded.Count, files.Count);
                }
                if (!quiet) Tell();
            }).ConfigureAwait(false);
            // Reached only when every upload finished; a cancelled or failed pass records its
            // uploads with no completion time.
            complete = true;
        }
        finally
        {
            // 멈췄더라도 올린 것은 적어 둡니다 — 다음 백업이 거기서 잇습니다.
            SaveManifest(EngineBackup.Record(manifest, rootId, recorded, complete ? DateTimeOffset.Now : null));
        }

        // Uploading any settings file outside the font folder keeps a settings version.
        if (recorded.Any(r => r.RelativePath.StartsWith("설정/", StringComparison.Ordinal) && !r.RelativePath.StartsWith("설정/글꼴/", StringComparison.Ordinal)))
            await KeepSettingsVersion(client, rootId, limit).ConfigureAwait(false);
        Summary = $"{recorded.Count}개 올림 · {diff.Unchanged}개 그대로" + (newerThere > 0 ? $" · 드라이브 쪽이 더 새로운 {newerThere}개는 두었음" : "");
    }
}

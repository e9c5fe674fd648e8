namespace Fenneza.Backup;

public sealed partial class BackupService
{
    private long sentBytes;
    private DateTimeOffset transferStarted;
    private readonly Dictionary<int, long> inFlight = new();

    /// <summary>새로 올릴 파일의 부모 폴더에 같은 이름의 파일이 이미 있으면 그 파일을 바꿔 올리도록 잇습니다. 드라이브 쪽이 더 새로우면 이번에는 올리지 않고 그 수를 돌려줍니다.</summary>
    private static async Task<(List<BackupUpload>, List<string>, int)> Adopt(DriveClient client, IReadOnlyList<BackupUpload> files, string[] parents, CancellationToken limit)
    {
        var fresh = Enumerable.Range(0, files.Count).Where(i => files[i].Replaces == null).ToHashSet();   // 아직 드라이브 ID가 없는 것만 봅니다
        if (fresh.Count == 0) return (files.ToList(), parents.ToList(), 0);
        var adopted = files.ToArray();
        var newerThere = new HashSet<int>();   // 드라이브 쪽이 더 새로운 것
        foreach (var folder in fresh.Select(i => parents[i]).Distinct())   // 폴더마다 한 번만 목록을 읽습니다
        {
            var byName = (await Retrying(() => client.Children(folder, limit), limit).ConfigureAwait(false))
                .GroupBy(e => e.Name.Normalize(System.Text.NormalizationForm.FormC))
                .ToDictionary(g => g.Key, g => g.OrderByDescending(e => e.Modified ?? DateTimeOffset.MinValue).First());
            foreach (var i in fresh.Where(i => parents[i] == folder))
            {
                var name = files[i].RelativePath[(files[i].RelativePath.LastIndexOf('/') + 1)..].Normalize(System.Text.NormalizationForm.FormC);
                if (byName.TryGetValue(name, out var there))
                {
                    if (there.Modified is { } remote && remote > EngineBackup.FromReference(files[i].Modified).AddSeconds(2)) { newerThere.Add(i); continue; }
                    adopted[i] = files[i] with { Replaces = there.Id };   // 같은 이름의 파일을 새로 만들지 않고 바꿔 올림
                }
            }
        }
        var upload = Enumerable.Range(0, files.Count).Where(i => !newerThere.Contains(i)).ToList();
        return (upload.Select(i => adopted[i]).ToList(), upload.Select(i => parents[i]).ToList(), newerThere.Count);
    }

    /// <summary>올리기 진행을 새로 셉니다.</summary>
    private void StartTransfer(long total)
    {
        lock (inFlight)
        {
            sentBytes = 0;
            inFlight.Clear();
            transferStarted = DateTimeOffset.Now;
            Transfer = new BackupTransfer(0, total, 0, null);
        }
    }

    private void Sending(int index, long bytes) { lock (inFlight) { inFlight[index] = bytes; Publish(); } }
    private void Finished(int index, long bytes) { lock (inFlight) { inFlight.Remove(index); sentBytes += bytes; Publish(); } }

    private void Publish()
    {
        var was = Transfer;
        if (was == null) return;
        var now = sentBytes + inFlight.Values.Sum();
        var seconds = (DateTimeOffset.Now - transferStarted).TotalSeconds;
        var per = seconds >= 3 && now > 0 ? now / seconds : 0;   // 처음 3초 동안은 속도를 셈하지 않습니다.
        Transfer = was with { BytesDone = now, PerSecond = per, SecondsLeft = per > 0 ? Math.Max(0, was.BytesTotal - now) / per : null };
    }
}

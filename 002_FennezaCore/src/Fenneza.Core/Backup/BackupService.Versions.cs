namespace Fenneza.Backup;

public sealed partial class BackupService
{
    /// <summary>백업 폴더의 항목을 이 컴퓨터의 백업 항목과 설정의 지난 판으로 나눕니다.</summary>
    private async Task<(List<DriveEntry> Roots, List<DriveEntry> Versions)> Versions(DriveClient client, string root, CancellationToken limit)
    {
        var entries = await Retrying(() => client.List(root, "", limit), limit).ConfigureAwait(false);
        var versions = entries
            .Where(e => e.Path.StartsWith(VersionsFolder + "/", StringComparison.Ordinal))   // 지난 판 폴더 안의 것만
            .OrderByDescending(e => e.Name, StringComparer.Ordinal).ToList();  // 이름이 곧 시각
        return (BackupNames.ForThisComputer(entries.Where(e => !e.Path.StartsWith(VersionsFolder + "/", StringComparison.Ordinal))), versions);
    }
}

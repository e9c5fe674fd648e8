namespace Fenneza.Backup;

/// <summary>백업 경로의 이름 —— 드라이브나 압축 파일에서 온 이름을 이 컴퓨터에 쓸 수 있는 것만 받는다.</summary>
public static class BackupNames
{
    private static readonly char[] Invalid = [.. System.IO.Path.GetInvalidFileNameChars(), '<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>경로 한 조각을 윈도우가 받는 이름으로 고친 것(못 쓰는 글자는 <c>_</c>, 끝의 점·빈칸은 뺌).</summary>
    public static string Part(string segment)
    {
        var clean = string.Concat(segment.Select(c => c < ' ' || Invalid.Contains(c) ? '_' : c)).TrimEnd(' ', '.');
        return clean.Length == 0 ? "_" : clean;
    }

    /// <summary>압축 항목 이름(<c>가/나/다</c>)을 확인한 상대 경로로. 고쳐야 쓸 수 있는 조각이 있으면 null.</summary>
    public static string? Path(string zipEntryName)
    {
        var parts = zipEntryName.Replace('\\', '/').Split('/');
        return parts.Any(p => p.Length == 0 || p is "." or ".." || Part(p) != p) ? null : string.Join('/', parts);
    }

    /// <summary>이 컴퓨터의 백업 항목 —— 부분 폴더(곡/, 배경/ …) 안의 것만, 같은 경로가 여럿이면 가장 새것.</summary>
    public static List<DriveEntry> ForThisComputer(IEnumerable<DriveEntry> entries)
        => entries.Where(e => BackupPlan.PartOf(e.Path) != null && e.Path.Contains('/') && Path(e.Path) != null)
            .GroupBy(e => e.Path, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(e => e.Modified ?? DateTimeOffset.MinValue).First())
            .ToList();
}

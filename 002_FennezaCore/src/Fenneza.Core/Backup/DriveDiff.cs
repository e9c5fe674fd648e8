namespace Fenneza.Backup;

/// <summary>HTTP 호출 없이 계산한 차이 — 올릴 것, 이미 올라간 것, 없어진 것</summary>
public sealed record BackupUpload(
    string Path,
    string RelativePath,
    long Size,
    double Modified,
    string? Replaces
);


/// <summary>
/// Unchanged is only a count, while Upload and Removed list the actual entries.
/// </summary>
public sealed record BackupDiff(
    int Files,
    IReadOnlyList<BackupUpload> Upload,
    int Unchanged,
    IReadOnlyList<string> Removed,
    long Bytes
);

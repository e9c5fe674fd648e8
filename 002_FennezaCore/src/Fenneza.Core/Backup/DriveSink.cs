namespace Fenneza.Backup;

/// <summary>
/// 기록된 것 — 무엇을 보냈는가를 아는 주체의 입장에서의 기계 상태.
/// </summary>
public sealed record BackupRecorded(
    string RelativePath,
    string Path,
    string DriveFileId,
    long? Size = null,
    double? Modified = null
);

namespace Fenneza.Live;

/// <summary>자체 점검에서 발견한 문제 하나.</summary>
public sealed record CheckFinding(CheckSeverity Severity, string Title, string Detail);

namespace Fenneza.Media;

/// <summary>
/// 트랙 안의 이름 붙은 지점. Time은 트랙 첫머리부터의 초.
/// </summary>
public sealed record AudioMarker(Guid Id, string Name, double Time);

namespace Fenneza.Media;

/// <summary>What the share can cover — a program window or a capture camera.</summary>
public sealed record ShareWindow(string Title, string Program, long Handle);
public sealed record ShareCamera(string Name);

namespace Fenneza;

/// <summary>The heading between two songs where the grid browses a whole playlist; clicking it opens that song.</summary>
public sealed class SongDivider(string title, string path)
{
    public string Title { get; } = title;
    public string Path { get; } = path;
    /// <summary>The song now open, whose own slides follow.</summary>
    public bool IsOpen { get; init; }
}

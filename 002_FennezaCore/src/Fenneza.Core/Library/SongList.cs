namespace Fenneza.Library;

/// <summary>One song in the list.</summary>
public sealed record SongEntry(string Path, string Title, string? DocumentTitle,
    string Category, int Slides, int Pictures, double? Modified, bool ImageDeck = false);

/// <summary>One group of a song: its name, colour, first slide and number of slides.</summary>
public sealed record SongGroup(string Name, double[] Color, int First, int Count);

/// <summary>The song list bundle: every song with the fields the browser shows, plus the
/// categories seen.</summary>
public sealed record SongList(IReadOnlyList<SongEntry> Songs, IReadOnlyList<string> Categories);

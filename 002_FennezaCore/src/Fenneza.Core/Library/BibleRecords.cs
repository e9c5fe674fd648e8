namespace Fenneza.Library;

/// <summary>One book of the Bible, as the engine lists it.</summary>
public sealed record BookInfo(string Name, string Abbreviation, int Chapters);

/// <summary>One verse, or a run of verses printed as one (<see cref="LastNumber"/>).</summary>
public sealed record VerseInfo(int Book, int Chapter, int Number, int LastNumber, string Short, string Label, string Text);

/// <summary>
/// A looked-up reference: the verses it names, the chapter around them, and how
/// many slides a song of it would take.
/// </summary>
public sealed record Passage(
    int Book,
    int Chapter,
    int? Verse,
    int EndChapter,
    int? EndVerse,
    string Label,
    IReadOnlyList<VerseInfo> Verses,
    IReadOnlyList<VerseInfo> Context,
    string? Attribution,
    int Slides);

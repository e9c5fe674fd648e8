/*
 * Song-part kinds as value-equal structs: verses carry their number, and the fixed kinds below
 * keep Verse at zero.
 */
namespace Fenneza.Live;

/// <summary>곡 부분의 종류. 절은 몇 번째인지(<see cref="Verse"/>)를 가진다.</summary>
public readonly record struct PartKind(string Kind, int Verse = 0)
{
    public static readonly PartKind Chorus = new("chorus");
    public static readonly PartKind PreChorus = new("preChorus");
    public static readonly PartKind Bridge = new("bridge");
    public static readonly PartKind Tag = new("tag");
    public static readonly PartKind Ending = new("ending");
    public static readonly PartKind Intro = new("intro");
    /// <summary>
    /// VerseOf(2) equals another VerseOf(2) but not VerseOf(1), since record structs compare both
    /// fields.
    /// </summary>
    public static PartKind VerseOf(int number) => new("verse", number);
}

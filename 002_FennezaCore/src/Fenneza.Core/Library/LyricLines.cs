using System.Linq;

namespace Fenneza.Library;

/// <summary>Kinds of line in a slide's text.</summary>
public static class LyricLines
{
    // The whitespace a slide's blank lines can be made of, the zero-width space included; a line of
    // only these counts as empty.
    private static readonly char[] Spaces = [.. new List<char>
    {
        '\t', ' ', '\u00a0', '\u2000', '\u2001', '\u2002', '\u2003', '\u2004', '\u2005', '\u2006',
        '\u2007', '\u2008', '\u2009', '\u200a', '\u200b', '\u202f', '\u205f', '\u1680', '\u3000',
    }];

    /// <summary>The line with its spaces taken off from both ends — which is all that can call a
    /// whitespace line empty.</summary>
    public static string Trimmed(string line) => line.Trim(Spaces);

    // Words that stand on their own as a section's name — bare, or followed by a number. A line
    // that is only one of these is a marker, never the words a slide is sung to.
    private static readonly string[] Bare =
    [
        "후렴", "간주", "브릿지", "브리지", "전주", "후주", "엔딩", "마침",
        "chorus", "verse", "bridge", "pre-chorus", "prechorus", "tag", "intro", "outro",
        "ending", "refrain",
    ];

    /// <summary>Whether a line is a section's name — [Verse 1], 3절, 후렴, Chorus — rather than
    /// its words. Line-based, so it can't catch (Break).</summary>
    public static bool IsPartName(string line)
    {
        var t = Trimmed(line);
        if (t.Length == 0) return false;
        // [Bracketed] — but an empty [] isn't the name of anything.
        if (t.Length >= 2 && t[0] == '[' && t[^1] == ']') return t[1..^1].Trim(Spaces).Length > 0;
        // Counted in runes, so a character outside the BMP counts once. Longer lines, or ones
        // ending in a full stop, are taken as words: "pre-chorus 12" is 13 runes and fails here.
        if (t.EnumerateRunes().Count() > 12 || t.EndsWith('.')) return false;
        // Only the ends are stripped, so "(Chorus)" and "Verse 2:" reach the checks below as
        // "Chorus" and "Verse 2".
        var core = t.Trim('(', ')', '[', ']', '{', '}', '<', '>', '.', ':');
        // "1절", "2절" — a verse by its number.
        if (core.EndsWith('절') && core.EnumerateRunes().Count() <= 4 && core[..^1] is { Length: > 0 } n
            && n.All(char.IsNumber)) return true;
        // Bare holds lowercase words. Hangul has no case and passes through unchanged.
        var low = core.ToLowerInvariant();
        if (Bare.Contains(low)) return true;
        var words = low.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A name must be exactly one word and a number. "chorus 2" passes, but "chorus 2a" and
        // "pre chorus 2" don't. Only the plain space separates them.
        return words.Length == 2 && Bare.Contains(words[0]) && words[1].All(char.IsNumber);
    }

    /// <summary>The slide's first real sung line — it may sit past a name.</summary>
    public static string? FirstSung(string lyrics) =>
        lyrics.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(Trimmed)
              .FirstOrDefault(line => line.Length > 0 && !IsPartName(line));
}

namespace Fenneza.Licensing;

/// <summary>
/// The short licence number from the purchase mail: 20 letters and digits, written in four
/// groups of five (<c>ABCDE-FGHIJ-KLMNO-PQRST</c>). The server trades it for the full licence.
/// </summary>
public static class ShortKey
{
    const int Length = 20;
    const int Group = 5;

    /// <summary>The number in its written form, or null when the text is not one.</summary>
    public static string? Normalized(string text)
    {
        var bare = Bare(text);
        if (bare is null || bare.Length != Length) return null;
        return Grouped(bare);
    }

    /// <summary>Whether the text is a short number being typed, not a pasted licence.</summary>
    public static bool LooksTyped(string text)
    {
        var bare = Bare(text);
        return bare is { Length: > 0 and <= Length };
    }

    /// <summary>The typed text grouped with dashes, with the caret kept after the same character.</summary>
    public static (string Text, int Caret) FormatTyping(string text, int caret)
    {
        var before = Bare(text[..Math.Clamp(caret, 0, text.Length)])?.Length ?? 0;
        var bare = Bare(text) ?? "";
        var grouped = Grouped(bare);
        var at = before + (before > 0 ? (before - 1) / Group : 0);
        return (grouped, Math.Min(at, grouped.Length));
    }

    /// <summary>Letters and digits in upper case, dashes and spaces dropped; null when anything else is in it.</summary>
    static string? Bare(string text)
    {
        var kept = new System.Text.StringBuilder();
        foreach (var c in text.Trim())
        {
            if (c is '-' or ' ') continue;
            if (!char.IsAsciiLetterOrDigit(c)) return null;
            kept.Append(char.ToUpperInvariant(c));
        }
        return kept.ToString();
    }

    static string Grouped(string bare) =>
        string.Join('-', Enumerable.Range(0, (bare.Length + Group - 1) / Group)
            .Select(i => bare.Substring(i * Group, Math.Min(Group, bare.Length - i * Group))));
}

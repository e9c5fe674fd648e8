using System.Text.RegularExpressions;

namespace Fenneza.Captions;

/// <summary>The words speech recognition hands back, made fit to show.</summary>
public static partial class SermonWords
{
    /// <summary>Without what is not speech (<c>[음악]</c>, <c>(웃음)</c>, <c>♪</c>) and with single spaces.</summary>
    public static string Clean(string text) =>
        Spaces().Replace(NotSpeech().Replace(text, " "), " ").Trim();

    /// <summary>
    /// The part of <paramref name="text"/> not already shown: a sentence that begins by repeating
    /// the end of <paramref name="shownBefore"/> loses those words, and one that only repeats it is empty.
    /// </summary>
    public static string WithoutRepeatOf(string shownBefore, string text)
    {
        string[] before = shownBefore.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || string.Join(" ", before).Contains(string.Join(" ", words), StringComparison.Ordinal)) return "";
        for (int overlap = Math.Min(before.Length, words.Length); overlap > 0; overlap--)
            if (before.AsSpan(before.Length - overlap).SequenceEqual(words.AsSpan(0, overlap)))
                return string.Join(" ", words.Skip(overlap));
        return text;
    }

    [GeneratedRegex(@"\[[^\]]*\]|\([^)]*\)|♪")]
    private static partial Regex NotSpeech();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}

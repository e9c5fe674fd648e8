/*
 * Guesses whether text is lyrics rather than code or markup, from code markers, line length and
 * the share of letters.
 */
namespace Fenneza.Text;

public static class LyricsGuess
{
    /// 코드나 마크업에 흔한 표식. 소문자로 바꾼 글에서 찾는다.
    static readonly string[] CodeMarks =
    {
        "<?xml", "<svg", "<html", "<!doctype", "</", "/>",
        "{\n", "};", "=>", "function ", "import ", "#include",
    };

    public static bool LooksLikeLyrics(string text)
    {
        // Unifying line endings lets the "{\n" marker also catch CRLF text.
        string normal = text.Replace("\r\n", "\n");
        string lowered = normal.ToLowerInvariant();
        if (CodeMarks.Any(lowered.Contains)) return false;

        if (normal.Split('\n').Any(line => line.Length > 160)) return false;

        // 공백이 아닌 글자 가운데 70% 이상이 글자여야 한다
        List<char> takeable = normal.Where(c => !char.IsWhiteSpace(c)).ToList();
        if (takeable.Count > 0)
        {
            // For "안녕 123", five non-whitespace characters hold two letters, which gives 0.4 and
            // so false; blank text also returns false.
            double letters = (double)takeable.Count(char.IsLetter) / takeable.Count;
            return letters >= 0.7;
        }
        return false;
    }
}

/*
 * Joins every pair of neighbouring characters with U+2060 WORD JOINER, so a line can break only at
 * whitespace.
 */
namespace Fenneza.Text;

public static class KoreanText
{
    public const char Joiner = '\u2060';

    /// 글자 사이마다 묶개를 넣는다 — 공백 곁과 상위 대리 글자 뒤에는 넣지 않는다.
    public static string KeepAll(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        System.Text.StringBuilder output = new(text.Length * 2);
        for (int at = 0; at < text.Length; at++)
        {
            output.Append(text[at]);
            // For "가나 다" a joiner goes only between 가 and 나; skipping high surrogates keeps
            // surrogate pairs together.
            if (at + 1 < text.Length
                && !char.IsWhiteSpace(text[at])
                && !char.IsWhiteSpace(text[at + 1])
                && !char.IsHighSurrogate(text[at]))
            {
                output.Append(Joiner);
            }
        }
        return output.ToString();
    }
}

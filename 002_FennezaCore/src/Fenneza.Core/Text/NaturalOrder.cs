/*
 * Orders strings by walking both in matching runs of ASCII digits and non-digits. Digit runs are
 * compared by numeric value, and text runs by the current culture, ignoring case.
 */
namespace Fenneza.Text;

/// 숫자를 값으로 보며 비교한다 — `Liebe2`가 `Liebe10`보다 앞에 온다. 앞의 0은 보지 않으므로 0001과 1은 같다.
/// 숫자가 아닌 부분은 현재 문화권에서 대소문자를 가리지 않고 견준다.
public sealed class NaturalOrder : IComparer<string>
{
    public static readonly NaturalOrder Instance = new();

    public int Compare(string? x, string? y)
    {
        // Null sorts before any string, and two nulls are equal.
        if (x is null || y is null) return x is null ? (y is null ? 0 : -1) : 1;
        int left = 0, right = 0;
        while (left < x.Length && right < y.Length)
        {
            if (char.IsAsciiDigit(x[left]) && char.IsAsciiDigit(y[right]))
            {
                string first = Run(x, ref left), second = Run(y, ref right);
                // Once leading zeros are trimmed, length tracks magnitude. "2" against "10" gives
                // lengths 1 and 2, so 2 comes first; "007" and "7" tie and the walk goes on.
                string firstDigits = first.TrimStart('0'), secondDigits = second.TrimStart('0');
                // 자릿수가 같으면 글자대로, 다르면 자릿수가 긴 쪽이 크다
                int value = firstDigits.Length == secondDigits.Length
                    ? string.CompareOrdinal(firstDigits, secondDigits)
                    : firstDigits.Length.CompareTo(secondDigits.Length);
                if (value != 0) return value;
            }
            else
            {
                // Reached when only one side is at a digit; that side yields an empty run, which
                // puts digits before text at the same position.
                string first = Text(x, ref left), second = Text(y, ref right);
                int value = string.Compare(first, second,
                    System.Globalization.CultureInfo.CurrentCulture, System.Globalization.CompareOptions.IgnoreCase);
                if (value != 0) return value;
            }
        }
        // When one string runs out first, the one with characters left is larger, so "a" precedes
        // "a1".
        return (x.Length - left).CompareTo(y.Length - right);
    }

    static string Run(string text, ref int at)
    {
        int start = at;
        while (at < text.Length && char.IsAsciiDigit(text[at])) at++;
        return text[start..at];
    }

    static string Text(string text, ref int at)
    {
        int start = at;
        while (at < text.Length && !char.IsAsciiDigit(text[at])) at++;
        return text[start..at];
    }
}

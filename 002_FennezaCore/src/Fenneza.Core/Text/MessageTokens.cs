using System.Text.RegularExpressions;

namespace Fenneza.Text;

/// 글 속 `{이름}` 자리를 찾고 채운다. `{`·`}` 밖의 글은 건드리지 않는다.
public static partial class MessageTokens
{
    /// <summary>
    /// Braces cannot nest and a field cannot span lines, so "{a\nb}" stays untouched; names are
    /// trimmed before lookup.
    /// </summary>
    [GeneratedRegex(@"\{([^{}\n]+)\}")]
    private static partial Regex Field();

    /// 이름을 나온 순서대로, 되풀이 없이.
    public static IReadOnlyList<string> In(string text) =>
        Field().Matches(text).Select(m => m.Groups[1].Value.Trim()).Where(n => n.Length > 0).Distinct().ToList();

    /// 값이 없는 이름은 그 자리를 비운다.
    public static string Fill(string text, IReadOnlyDictionary<string, string> values) =>
        Field().Replace(text, m => values.TryGetValue(m.Groups[1].Value.Trim(), out string? v) ? v : "");
}

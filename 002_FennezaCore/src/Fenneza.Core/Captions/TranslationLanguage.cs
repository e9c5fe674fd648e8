/*
 * Lists the languages the caption window can show, each with its DeepL code and a line width in
 * characters, and maps a stored code back to one of them.
 */
namespace Fenneza.Captions;

/// <summary>
/// A language the caption window can show.
/// </summary>
/// <remarks>
/// <paramref name="DeepLCode"/> is how DeepL names it.
/// </remarks>
public sealed record TranslationLanguage(
    string Code, string Label, string EnglishName, string DeepLCode, int CharactersPerLine)
{
    public static readonly TranslationLanguage English =
        new("en", "영어", "English", "EN-US", 45);

    public static readonly IReadOnlyList<TranslationLanguage> All =
    [
        English,
        new TranslationLanguage("ja", "일본어", "Japanese", "JA", 22),
        new TranslationLanguage("zh-Hans", "중국어(간체)", "Simplified Chinese", "ZH", 22),
        new TranslationLanguage("vi", "베트남어", "Vietnamese", "VI", 42),
        new TranslationLanguage("ru", "러시아어", "Russian", "RU", 38),
        new TranslationLanguage("es", "스페인어", "Spanish", "ES", 45),
    ];

    /// <summary>
    /// Matching is exact and case-sensitive, so "EN", null or an unknown code all give English,
    /// never null.
    /// </summary>
    public static TranslationLanguage Named(string code) =>
        All.FirstOrDefault(l => l.Code == code) ?? English;
}

/*
 * Helpers for importing slide decks and PDFs as images: they recognise deck files by extension,
 * make a uniquely suffixed output folder, and pick the fill mode and page size from the source
 * aspect ratio.
 */
using System.IO;
namespace Fenneza.Library;
public static class DeckImport
{
    /// <summary>
    /// The set compares case-sensitively, which is why IsDeck lowercases the extension first.
    /// </summary>
    public static readonly HashSet<string> Extensions =
        [".pptx", ".ppt", ".ppsx", ".pps", ".pptm", ".potx", ".odp", ".pdf"];
    public static bool IsDeck(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());
    public static string Folder(string mediaRoot, string title) => Path.Combine(
        mediaRoot, "슬라이드 이미지", $"{Stem(title)} {Guid.NewGuid().ToString("N")[..6]}");
    public static string Fit(double width, double height) =>
        width > 0 && height > 0 && Math.Abs(width / height - 16d / 9d) < 0.02 ? "fill" : "fit";
    public static (int Width, int Height) PageSize(double width, double height) => width <= 0 || height <= 0
        ? (1920, 1080)
        : (1920, (int)Math.Round(1920d * height / width));
    private static string Stem(string title)
    {
        var bad = Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|".ToCharArray()).ToHashSet();
        var cleaned = new string(title.Select(c => bad.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim().TrimEnd('.');
        return cleaned.Length > 0 ? cleaned : "슬라이드";
    }
}

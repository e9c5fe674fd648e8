using Fenneza.Diagnostics;
using Fenneza.Engine;

namespace Fenneza.Library;

/// <summary>곡·가사로 옮겨올 수 있는 문서 — 글로 뽑히는 것만. -- Documents lyrics can come from — only the ones with a text.</summary>
public static class LyricDocuments
{
    /// <summary>Big enough for a song's lyrics. -- 가사에는 넉넉한 상한.</summary>
    public const long Largest = 5L << 20;

    /// <summary>The engine reads all of these; <see cref="Explained"/> are turned away with something to do next. -- 엔진에 맡기는 서식; 나머지는 엔진이 처리할 수 없는 형식.</summary>
    public static readonly HashSet<string> Extensions = new()
    {
        ".txt", ".text", ".md", ".rtf", ".docx",
        ".odt", ".html", ".htm"
    };

    /// <summary>
    /// These are known but unreadable. CanRead is false for them, and WhyNot has a specific message
    /// for each.
    /// </summary>
    public static readonly HashSet<string> Explained = new() { ".hwp", ".hwpx", ".doc", ".pages", ".pdf" };

    /// <summary>
    /// Matching ignores case. A path with no extension gives an empty string and is never readable.
    /// </summary>
    public static bool CanRead(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>Why it can't, in a phrase worth showing someone. -- 읽지 못하는 까닭, 화면에 그대로 보일 말.</summary>
    public static string WhyNot(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".hwp" or ".hwpx" => "한글 문서 — 한글에서 docx나 txt로 저장",
        ".doc" => "옛 워드 문서 — 워드가 없어 못 읽음, docx로 저장",
        ".pages" => "Pages 문서 — docx나 txt로 내보내기",
        ".pdf" => "PDF — 가사는 txt나 docx로",
        _ => "읽을 수 없는 형식"
    };

    /// <summary>Word's paragraph, line and page breaks become line breaks; other control characters go. -- 워드의 단락·줄·쪽 나눔은 줄바꿈으로, 나머지 제어 문자는 버린다.</summary>
    public static string FromWord(string text) => new(
        text.Replace("\r\u0007", "\n").Replace('\r', '\n').Replace('\u000B', '\n').Replace('\u000C', '\n')
            .Where(c => c == '\n' || c == '\t' || !char.IsControl(c)).ToArray());

    /// <summary>See <see cref="Read"/>. -- 사용법은 <see cref="Read"/>. </summary>
    public static string? Text(string path) => Read(path).Text;

    /// <summary>The text, or why there isn't one — <c>Error</c> is for telling someone, never parsed. -- 본문, 또는 못 읽은 까닭 — <c>Error</c>는 알리기만, 해석하지 않는다.</summary>
    public static (string? Text, string? Error) Read(string path)
    {
        // Any exception becomes the generic "열 수 없음", not only engine ones. The file name, type
        // and message go only to the log.
        try
        {
            // A null text means the engine failed. Its last error is passed on as given, with "열 수
            // 없음" used when it reports none.
            return Native.Take(Native.LyricText(path)) is string text ? (text, null) : (null, Native.LastError() ?? "열 수 없음");
        }
        catch (Exception e) { AppLog.Note("import", $"{Path.GetFileName(path)} · {e.GetType().Name} · {e.Message}"); return (null, "열 수 없음"); }
    }
}

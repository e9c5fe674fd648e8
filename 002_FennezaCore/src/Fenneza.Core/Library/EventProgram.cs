using Fenneza.Media;
using Fenneza.Text;

namespace Fenneza.Library;

/// <summary>What kinds of event there are for a 식순, and what they're made of. -- 식순할 행사 종류들과, 그 순서.</summary>
public static class EventProgram
{
    /// <summary>식순 종류와, 식순 순서칸을 채우는 항목들.</summary>
    public static readonly IReadOnlyList<Kind> Kinds =
    [
        new("결혼식", ["개식 선언", "화촉 점화", "신랑 입장", "신부 입장", "맞절", "혼인 서약", "성혼 선언",
            "주례사", "축가", "양가 부모님께 인사", "하객께 인사", "신랑 신부 행진", "기념 촬영"]),
        new("돌잔치", ["개회", "주인공 입장", "성장 영상", "돌잡이", "감사 인사", "식사 및 교제", "기념 촬영"]),
        new("컨퍼런스", ["등록 및 입장", "개회", "환영사", "기조 강연", "휴식", "세션 1", "점심",
            "세션 2", "패널 토의", "폐회"]),
        new("공연", ["입장 안내", "1부", "인터미션", "2부", "앙코르", "퇴장 안내"]),
        new("빈 식순", [])
    ];

    /// <summary>
    /// Items may be empty, as it is for 빈 식순.
    /// </summary>
    public sealed record Kind(string Label, IReadOnlyList<string> Items);

    /// <summary>
    /// Trim also strips the '\r' of Windows line ends, and blank lines are dropped. So "a\r\n\r\n b
    /// " gives ["a", "b"], and empty text gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Items(string lines) =>
        lines.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();

    /// <summary>
    /// The 행사 chart written back to 곡·가사, tagged so it's found again. -- 행사 식순을 곡·가사에 찾을 수 있게 남긴다.
    /// 첫 단락은 식순 이름, 그 뒤로 항목마다 단락 하나.
    /// </summary>
    public static NewSongRequest Song(string title, IReadOnlyList<string> items) =>
        new($"식순 — {title}", "[식순]\n" + string.Join("\n\n", items.Prepend(title)), "행사", 4,
            true, "Pretendard-Bold", null, true, false);

    /// <summary>A folder's pictures, in natural file-name order. -- 폴더의 사진, 파일 이름의 자연 순서.</summary>
    public static IReadOnlyList<string> Photos(string folder) =>
        [.. Directory.EnumerateFiles(folder)
            .Where(path => MediaStore.KindOf(path) == MediaStore.Kind.Picture)
            .Order(Comparer<string>.Create((a, b) => NaturalOrder.Instance.Compare(Path.GetFileName(a), Path.GetFileName(b))))];

    /// <summary>
    /// The trailing separator is trimmed first so that a folder given as "사진\" still yields "사진"
    /// and not an empty name.
    /// </summary>
    public static string SlideshowTitle(string folder) => $"사진 — {Path.GetFileName(Path.TrimEndingDirectorySeparator(folder))}";
}

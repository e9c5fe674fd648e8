using System.Diagnostics;
using System.Text.Json.Nodes;
using Fenneza.Live;

namespace Fenneza.Remote;

/// <summary>무대 제어 동작. URL 한 개와 1:1 대응합니다.</summary>
/// <remarks><c>name</c>은 <c>remote-rules/actions.js</c>의 동작 id, <c>part</c>는 곡을 여는
/// 동작일 때만, <c>number</c>는 슬라이드·매크로·항목 번호입니다.</remarks>
public sealed record ControlAction(string Name, PartKind? Part = null, int Number = 0)
{
    /// <summary>도착한 시각(<see cref="Stopwatch"/> 틱). 스스로 정할 수 없는 값이라 맨 뒤에 둡니다.</summary>
    public long Received { get; init; } = Stopwatch.GetTimestamp();

    /// <summary>도착한 지 1.5초가 넘었는지.</summary>
    /// <remarks>자막은 마지막 한 곳의 값이라서, 늦게 도착한 "앞으로"가 사람이 되돌릴 수 없게 건너뜁니다.</remarks>
    public bool Late => Stopwatch.GetElapsedTime(Received) > TimeSpan.FromSeconds(1.5);

    /// <summary>주소 하나를 규칙(<c>parseAction</c>)으로 읽어 동작으로 바꿉니다. 모르는 주소는 null입니다.</summary>
    public static ControlAction? Parse(string path)
    {
        // Any reply from the rules that is not a JSON object, including null, counts as an unknown
        // address, so the caller gets null rather than an error.
        if (RemoteRules.Ask("parseAction", path) is not JsonObject body) return null;
        // The reply must carry "name", and a "part" object must carry both "kind" and "verse". A
        // missing or null "number" becomes 0. Received is stamped here, so Late counts from parse
        // time.
        return new ControlAction(
            body["name"]!.GetValue<string>(),
            body["part"] is JsonObject part ? new PartKind(part["kind"]!.GetValue<string>(), part["verse"]!.GetValue<int>()) : null,
            body["number"]?.GetValue<int>() ?? 0);
    }

    /// <summary>입력기가 고정한 문구에서 보낼 수 있는 주소 하나씩.</summary>
    /// <remarks><c>actions.js</c>의 <c>listedActions</c>에서 옮겨 옵니다.</remarks>
    public static readonly IReadOnlyList<(string Address, string Usage)> Listed =
    [
        ("next", "다음 / TAKE"), ("prev", "이전"),
        ("take", "TAKE (프리뷰/프로그램)"),
        ("black", "블랙 켜기·끄기"),
        ("clear", "자막 지우기·되돌리기"),
        ("clear-all", "전체 지우기"),
        ("translation", "영어(번역 줄) 켜기·끄기"),
        ("part/verse1", "1절 (verse1~verse9)"),
        ("part/chorus", "후렴"), ("part/pre-chorus", "프리코러스"), ("part/bridge", "브릿지"),
        ("part/tag", "태그"), ("part/ending", "엔딩"), ("part/intro", "전주"),
        ("macro/1", "매크로 1번 (macro/1, macro/2 …)"),
        ("slide/1", "1번 슬라이드 송출 (slide/1, slide/2 …)"),
        ("item/1", "플레이리스트 1번 항목 열기 (item/1, item/2 …)"),
    ];
}

namespace Fenneza.Live;

/// <summary>
/// 매크로의 한 스텝. 종류가 기존 송출 명령을 고르고, 경로·글·분은 그 명령이 받는 값이다.
/// </summary>
public sealed record MacroStep(string Kind, string? Path = null, string? Text = null, int Minutes = 0)
{
    /// 값이 필요 없는 스텝. 만들기 목록에 그대로 내민다.
    public static readonly IReadOnlyList<MacroStep> Simple =
    [
        new("clearAll"), new("clearWords"), new("clearBackground"),
        new("blackOn"), new("blackOff"), new("logoOn"), new("logoOff"),
        new("clearProps"), new("stopMusic"), new("hideMessage"),
    ];

    /// 화면에 보일 이름. 모르는 종류는 종류 그대로 보인다.
    public string Label => Kind switch
    {
        "clearAll" => "전체 지우기",
        "clearWords" => "자막 지우기",
        "clearBackground" => "배경 지우기",
        "blackOn" => "블랙 켜기",
        "blackOff" => "블랙 끄기",
        "logoOn" => "로고 켜기",
        "logoOff" => "로고 끄기",
        "clearProps" => "소품 지우기",
        "stopMusic" => "음악 정지",
        "hideMessage" => "공지 내리기",
        "background" => "배경: " + System.IO.Path.GetFileName(Path),
        "video" => "영상: " + System.IO.Path.GetFileName(Path),
        "prop" => "소품: " + System.IO.Path.GetFileName(Path),
        "message" => "공지: " + Text,
        "countdown" => $"카운트다운 {Minutes}분",
        _ => Kind,
    };
}

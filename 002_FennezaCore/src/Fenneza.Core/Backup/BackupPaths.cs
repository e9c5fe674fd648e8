using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Fenneza.Backup;

/// <summary>
/// 무슨 파트를 백업하는지를 적은 백업 계획.
/// <para>
/// 순수 데이터(입출력 경로를 갖지 않는다)라서 UI와 코드·스케줄이 같은 모양을 공유한다.
/// 계획은 설정에 그대로 저장된다 — UI에서 고른 것과 예약된 작업이 돌리는 것이
/// 한 파일에서 오기 때문.
/// </para>
/// </summary>
public sealed record BackupPlan
{
    /// <summary>모든 파트의 키 — 변하지 않는 이름.</summary>
    public static readonly IReadOnlyList<string> AllParts =
    [
        "songs", "background", "video", "image", "audio", "slideImages", "settings",
    ];


    /// <summary>백업할 파트</summary>
    [JsonPropertyName("parts")]
    public List<string> Parts { get; init; } = [.. AllParts];


    /// <summary>백업을 만드는 방아쇠</summary>
    [JsonPropertyName("triggers")]
    public List<string> Triggers { get; init; } = ["periodic"];


    /// <summary>올리는 Drive 폴더</summary>
    [JsonPropertyName("folderName")]
    public string FolderName { get; init; } = "Fenneza 백업";


    /// <summary>
    /// Derived from Triggers and left out of JSON, so the saved trigger list stays the only stored
    /// source.
    /// </summary>
    [JsonIgnore]
    public bool OnQuit => Triggers.Contains("onQuit");


    [JsonIgnore]
    public bool OnSongSave => Triggers.Contains("onSongSave");


    [JsonIgnore]
    public bool Periodic => Triggers.Contains("periodic");


    /// <summary>파트의 이름이 된 폴더</summary>
    public static string FolderOf(string part) =>
        part switch
        {
            "songs" => "곡",
            "background" => "배경",
            "video" => "영상",
            "image" => "이미지",
            "audio" => "음악",
            "slideImages" => "슬라이드 이미지",
            "settings" => "설정",
            _ => part,
        };


    /// <summary>백업 경로가 속한 파트</summary>
    public static string? PartOf(string backupPath)
    {
        // Only the first path segment names the part. FormC normalization lets decomposed Hangul
        // folder names match the composed literals in FolderOf.
        var first = backupPath.Split('/', 2)[0].Normalize(System.Text.NormalizationForm.FormC);
        // Returns null when the first segment matches no part folder, including for an empty path.
        return AllParts.FirstOrDefault(p => FolderOf(p) == first);
    }
}


/// <summary>파트 → 그 파트가 저장된 정식 폴더</summary>
public sealed record BackupRoots(
    string Songs,
    string Background,
    string Video,
    string Image,
    string Audio,
    string SlideImages,
    string Settings)
{
    /// <summary>
    /// The media subfolder names must stay equal to FolderOf's names. Songs and settings roots are
    /// passed in as they are, not placed under media.
    /// </summary>
    public static BackupRoots Of(string media, string songs, string settings) => new(
        Songs: songs,
        Background: Path.Combine(media, "배경"),
        Video: Path.Combine(media, "영상"),
        Image: Path.Combine(media, "이미지"),
        Audio: Path.Combine(media, "음악"),
        SlideImages: Path.Combine(media, "슬라이드 이미지"),
        Settings: settings
    );


    /// <summary>파트 키별 폴더를 담은 JSON 표현</summary>
    public JsonObject Json() => new()
    {
        ["songs"] = Songs,
        ["background"] = Background,
        ["video"] = Video,
        ["image"] = Image,
        ["audio"] = Audio,
        ["slideImages"] = SlideImages,
        ["settings"] = Settings,
    };
}

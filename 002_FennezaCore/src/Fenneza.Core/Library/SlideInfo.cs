namespace Fenneza.Library;

// Id is "" when none has been assigned yet.
public sealed record SlideInfo(
    int Group,
    string Label,
    string Text,
    bool QuickEdit,
    bool Enabled,
    string HotKey,
    string Notes,
    string Translation,
    string Chords,
    string Transition,
    int Pictures,
    MediaCue Clip,
    MediaCue Background,
    string Audio,
    string Id = "",
    string? MusicAction = null,   // "duck" | "unduck" | "fadeOut" | "next"
    string? Picture = null)
{
    // The Korean label for a music action token; null for an unknown one.
    public static string? MusicActionLabel(string? action) => action switch
    {
        "duck" => "작게",
        "unduck" => "원래대로",
        "fadeOut" => "모두 끄기",
        "next" => "다음 곡",
        _ => null,
    };
}

namespace Fenneza.Fonts;

/// <summary>
/// Id is placed unescaped as the family directory under ofl/, so it must be a valid path segment.
/// Each Files name is escaped by UrlOf, so "NotoSansKR[wght].ttf" is requested as
/// "NotoSansKR%5Bwght%5D.ttf".
/// </summary>
public sealed record FontCatalogEntry(
    string Id,
    string Name,
    FontStyle Style,
    IReadOnlyList<string> Files,
    /// <summary>Sum of the file sizes, for showing before anyone clicks download.</summary>
    double Megabytes);

/// <summary>
/// The curated font list. Pinned to one Google Fonts commit — the directory names
/// and filenames below are Google's, and nowhere else. Every family here is OFL;
/// the licence is one file alongside the download.
/// </summary>
public static class FontCatalog
{
    /// <summary>
    /// Pinned, so the files downloaded are the ones listed here. A family change is a catalog edit.
    /// </summary>
    public const string Commit = "23e54b51ddffbc7713c583748e3bd86f62b1fa4a";

    /// <summary>
    /// The discard arm maps Hand and any FontStyle value added later to "손글씨". A new style needs
    /// its own arm, or it is silently labelled as handwriting.
    /// </summary>
    public static string Label(FontStyle style) => style switch
    {
        FontStyle.Gothic => "고딕",
        FontStyle.Serif => "명조",
        FontStyle.Title => "제목용",
        _ => "손글씨",
    };

    /// <summary>raw.githubusercontent so there is no redirect chain for a proxy to balk at.</summary>
    public static Uri UrlOf(string file, FontCatalogEntry entry) =>
        new($"https://raw.githubusercontent.com/google/fonts/{Commit}/ofl/{entry.Id}/{Uri.EscapeDataString(file)}");

    /// <summary>
    /// The licence comes from the same family directory at the same pinned commit, so each entry's
    /// Id directory must hold an OFL.txt. Families that share a licence still each fetch their own
    /// copy.
    /// </summary>
    public static Uri LicenseUrlOf(FontCatalogEntry entry) => UrlOf("OFL.txt", entry);

    /// <summary>
    /// The sizes are the sums of the upstream file sizes.
    /// </summary>
    public static IReadOnlyList<FontCatalogEntry> Entries { get; } =
    [
        // 고딕
        new("notosanskr", "본고딕 (Noto Sans KR)", FontStyle.Gothic, ["NotoSansKR[wght].ttf"], 10.4),
        new("nanumgothic", "나눔고딕", FontStyle.Gothic, ["NanumGothic-Regular.ttf", "NanumGothic-Bold.ttf", "NanumGothic-ExtraBold.ttf"], 6.2),
        new("ibmplexsanskr", "IBM Plex Sans KR", FontStyle.Gothic, ["IBMPlexSansKR-Regular.ttf", "IBMPlexSansKR-Medium.ttf", "IBMPlexSansKR-SemiBold.ttf", "IBMPlexSansKR-Bold.ttf"], 11.4),
        new("gothica1", "고딕 A1", FontStyle.Gothic, ["GothicA1-Regular.ttf", "GothicA1-Bold.ttf", "GothicA1-ExtraBold.ttf", "GothicA1-Black.ttf"], 9.1),
        new("gowundodum", "고운돋움", FontStyle.Gothic, ["GowunDodum-Regular.ttf"], 7.2),
        new("sunflower", "Sunflower", FontStyle.Gothic, ["Sunflower-Light.ttf", "Sunflower-Medium.ttf", "Sunflower-Bold.ttf"], 2.3),

        new("notoserifkr", "본명조 (Noto Serif KR)", FontStyle.Serif, ["NotoSerifKR[wght].ttf"], 23.8),
        new("nanummyeongjo", "나눔명조", FontStyle.Serif, ["NanumMyeongjo-Regular.ttf", "NanumMyeongjo-Bold.ttf", "NanumMyeongjo-ExtraBold.ttf"], 9.3),
        new("gowunbatang", "고운바탕", FontStyle.Serif, ["GowunBatang-Regular.ttf", "GowunBatang-Bold.ttf"], 16.6),
        new("hahmlet", "함렛", FontStyle.Serif, ["Hahmlet[wght].ttf"], 3.6),
        new("songmyung", "송명", FontStyle.Serif, ["SongMyung-Regular.ttf"], 2.0),

        // 제목용 — for headings.
        new("blackhansans", "검은고딕", FontStyle.Title, ["BlackHanSans-Regular.ttf"], 1.0),
        new("dohyeon", "도현", FontStyle.Title, ["DoHyeon-Regular.ttf"], 0.9),
        new("jua", "주아", FontStyle.Title, ["Jua-Regular.ttf"], 2.1),
        new("gasoekone", "Gasoek One", FontStyle.Title, ["GasoekOne-Regular.ttf"], 1.1),
        new("bagelfatone", "Bagel Fat One", FontStyle.Title, ["BagelFatOne-Regular.ttf"], 1.6),
        new("gugi", "Gugi", FontStyle.Title, ["Gugi-Regular.ttf"], 1.0),
        new("yeonsung", "연성", FontStyle.Title, ["YeonSung-Regular.ttf"], 2.5),
        new("orbit", "Orbit", FontStyle.Title, ["Orbit-Regular.ttf"], 0.8),

        new("nanumpenscript", "나눔손글씨 펜", FontStyle.Hand, ["NanumPenScript-Regular.ttf"], 3.2),
        new("nanumbrushscript", "나눔손글씨 붓", FontStyle.Hand, ["NanumBrushScript-Regular.ttf"], 3.6),
        new("gaegu", "개구", FontStyle.Hand, ["Gaegu-Light.ttf", "Gaegu-Regular.ttf", "Gaegu-Bold.ttf"], 9.3),
        new("dongle", "동글", FontStyle.Hand, ["Dongle-Light.ttf", "Dongle-Regular.ttf", "Dongle-Bold.ttf"], 13.3),
        new("singleday", "싱글데이", FontStyle.Hand, ["SingleDay-Regular.ttf"], 0.8),
        new("poorstory", "Poor Story", FontStyle.Hand, ["PoorStory-Regular.ttf"], 4.0),
        new("himelody", "Hi Melody", FontStyle.Hand, ["HiMelody-Regular.ttf"], 12.6),
        new("eastseadokdo", "동해독도", FontStyle.Hand, ["EastSeaDokdo-Regular.ttf"], 3.2),
        new("cutefont", "Cute Font", FontStyle.Hand, ["CuteFont-Regular.ttf"], 1.0),
        new("stylish", "Stylish", FontStyle.Hand, ["Stylish-Regular.ttf"], 10.9),
    ];
}

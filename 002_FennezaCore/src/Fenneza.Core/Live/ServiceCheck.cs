namespace Fenneza.Live;

/// <summary>예배 시작 전 점검에 들어가는 입력.</summary>
/// <param name="Displays">잡힌 화면 수. 1보다 크면 외부 화면이 있는 것.</param>
/// <param name="LinkedFolders">설정에 연결해 둔 폴더들.</param>
public sealed record ServiceCheckInput(
    int Displays,
    bool OutputOn,
    string MediaRoot,
    IReadOnlyList<string> LinkedFolders,
    Playlists.Playlist? Playlist);

/// <summary>예배 시작 전 점검. 예배 중에 드러나면 늦는다.</summary>
/// <remarks>
/// 목록에 담긴 파일, 곡이 참조한 그림·영상·음악, 그리고 엔진이 장면을 풀며 알려 준
/// 빠진 그림·영상·글꼴을 본다. 열리지 않는 곡은 실패로 적고 다음 곡으로 넘어간다.
/// </remarks>
public static class ServiceCheck
{
    /// <summary>화면·송출·폴더를 보고, 목록에 담긴 곡·영상 파일들이 전부 있는지, 곡이 참조한 그림·영상·글꼴이 있는지 본다.</summary>
    public static List<CheckFinding> Run(ServiceCheckInput input, Library.SongLibrary library)
    {
        var findings = new List<CheckFinding>();

        // 1보다 크면 외부 화면이 있는 것이다.
        if (input.Displays <= 1)
            findings.Add(new CheckFinding(CheckSeverity.Warning,
                "외부 디스플레이가 없습니다",
                "프로젝터를 연결하지 않으면 회중 화면으로 내보낼 수 없습니다."));
        else if (!input.OutputOn)
            findings.Add(new CheckFinding(CheckSeverity.Warning,
                "송출이 시작되지 않았습니다",
                "왼쪽 아래 '송출 시작'에서 회중 화면을 고르세요."));

        // A missing media root is recorded, but the remaining checks still run.
        if (!Directory.Exists(input.MediaRoot))
            findings.Add(new CheckFinding(CheckSeverity.Failure, "미디어 폴더를 찾을 수 없습니다",
                input.MediaRoot));

        foreach (var folder in input.LinkedFolders.Where(f => !Directory.Exists(f)))
            findings.Add(new CheckFinding(CheckSeverity.Failure, "연결한 폴더를 찾을 수 없습니다", folder));

        var playlist = input.Playlist;
        if (playlist is null)
        {
            findings.Add(new CheckFinding(CheckSeverity.Warning,
                "플레이리스트가 선택되지 않았습니다",
                "무엇을 점검할지 알 수 없습니다. 왼쪽에서 오늘 쓸 목록을 고르세요."));
            // The display and folder findings gathered so far are still returned.
            return findings;
        }
        if (playlist.Items.Count == 0)
        {
            findings.Add(new CheckFinding(CheckSeverity.Warning,
                $"'{playlist.Name}'이(가) 비어 있습니다",
                "곡과 영상을 순서대로 담아 두면 예배 중에 찾지 않아도 됩니다."));
            return findings;
        }

        // 목록에 담긴 파일이 디스크에 있는가.
        foreach (var item in playlist.Items.Where(Playlists.PlaylistStore.IsMissing))
            findings.Add(new CheckFinding(CheckSeverity.Failure, $"파일이 없습니다: {item.Title}", item.Path));

        // Shared across all songs so each font is reported once for the whole list. Names that
        // differ only in case count as one.
        var missingFonts = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // Songs whose file is missing were already reported above, so they are skipped here rather
        // than failing again at load.
        foreach (var item in playlist.Items.Where(i =>
            i.Kind == "song" && !Playlists.PlaylistStore.IsMissing(i)))
        {
            Library.SongDetail song;
            try { song = library.Song(item.Path); }
            catch (Engine.EngineException e)
            {
                findings.Add(new CheckFinding(CheckSeverity.Failure, $"곡을 읽지 못했습니다: {item.Title}", e.Message));
                continue;
            }

            // 슬라이드가 참조한 배경·영상·음악을 보고, 빠진 그림·영상·글꼴은 엔진의 폴백 문구로 본다.
            var missing = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            for (var i = 0; i < song.Slides.Count; i++)
            {
                var slide = song.Slides[i];
                foreach (var cue in new[] { slide.Background, slide.Clip })
                    if (cue is not null && !cue.Exists)
                        missing.Add(Path.GetFileName(cue.Path));
                if (slide.Audio is { Length: > 0 } audio && !File.Exists(audio))
                    missing.Add(Path.GetFileName(audio));

                IReadOnlyList<string> fallbacks;
                try { fallbacks = library.Scene(item.Path, i).Problems; }
                catch (Engine.EngineException) { continue; }
                foreach (var f in fallbacks)
                {
                    if (f.StartsWith("그림 없음: ", StringComparison.Ordinal)
                        || f.StartsWith("영상 없음: ", StringComparison.Ordinal))
                    {
                        // 콜론 뒤를 잘라 파일명으로 적는다.
                        var path = f[(f.IndexOf(':') + 2)..];
                        missing.Add(Path.GetFileName(path));
                    }
                    else if (f.StartsWith("글꼴 없음: ", StringComparison.Ordinal))
                    {
                        // ' — ' 뒤의 대신 쓴 글꼴 이름은 벗긴다.
                        var body = f["글꼴 없음: ".Length..];
                        // Without " — ", the whole remainder is taken as the font list.
                        var sep = body.IndexOf(" — ", StringComparison.Ordinal);
                        foreach (var name in (sep >= 0 ? body[..sep] : body)
                                     .Split(", ", StringSplitOptions.RemoveEmptyEntries))
                            missingFonts.Add(name);
                    }
                }
            }

            // One finding per song. The count is of distinct file names, so a file missing on
            // several slides, or files with the same name in different folders, count once.
            if (missing.Count > 0)
                findings.Add(new CheckFinding(CheckSeverity.Failure,
                    $"{item.Title}: 파일 {missing.Count}개를 찾을 수 없습니다",
                    List(missing, 4)));
        }

        if (missingFonts.Count > 0)
            findings.Add(new CheckFinding(CheckSeverity.Warning,
                $"설치되지 않은 글꼴 {missingFonts.Count}개",
                List(missingFonts, 5) + " — 다른 글꼴로 대신해 크기와 모양이 달라집니다(설정 → 글꼴 받기)."));

        return findings;
    }

    /// <summary>이름 목록을 읽기 좋은 문자열로. 많으면 개수로 줄인다.</summary>
    public static string List(IEnumerable<string> names, int limit)
    {
        // Materialised once so that Count and Take do not enumerate the source twice. For example,
        // six names with limit 4 give "a, b, c, d 외 2개".
        var list = names.ToList();
        return list.Count <= limit
            ? string.Join(", ", list)
            : $"{string.Join(", ", list.Take(limit))} 외 {list.Count - limit}개";
    }
}

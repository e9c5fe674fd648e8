using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Diagnostics;

namespace Fenneza.Backup;

/// <summary>
/// 복원을 두 번에 나눠 한다. 고르자마자 옮기면 지금 쓰는 파일이 즉시 바뀌고, 옮기던 중에
/// 뻗으면 반만 남는다. 그래서 고른 것을 곁에 둔다 <c>{설정}/복원-대기/</c>.
/// 그것이 있고 <c>ready.json</c> 표가 붙어 있으면 신호가 되어, 다음에 켤 때 받아들인다
/// (<see cref="ApplyIfWaiting"/>).
///
/// 경로는 폴더와 표가 서로 다툴 수 없도록 폴더 아래로만 허용한다(<see cref="Contained"/>).
/// 설정은 설정 폴더로, 나머지는 그 부분이 속한 곳으로(<see cref="Destination"/>).
/// </summary>
public static class PendingRestore
{
    public const string FolderName = "복원-대기";
    public const string TicketName = "ready.json";
    public const string KeptPrefix = "복원-전-";

    /// <summary>복원을 기다리는 폴더. 켜질 때 받아들이기 전에 이것을 찾는다.</summary>
    public static string Folder(string settings) => Path.Combine(settings, FolderName);

    /// <summary>설정·노래 부분은 앱이 꺼진 채 넣어진다 — 열린 채로는 받을 수 없는 것.</summary>
    public static bool IsStaged(string backupPath)
    {
        var part = BackupPlan.PartOf(backupPath);
        return part is "settings" or "songs";
    }

    /// <summary>옮기기 전의 파일을 모아 두는 폴더 — 되돌리고 싶은 사람을 위한 것이다.
    /// 시각이 폴더 이름이어서 두 번 복원해도 서로 덮이지 않는다.</summary>
    public static string KeptFolder(string under, DateTimeOffset at)
    {
        // Local time, for example 복원-전-{yyyyMMdd-HHmmss}. A second run within the same second gets
        // the suffix -2, then -3.
        var stamp = at.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var folder = Path.Combine(under, KeptPrefix + stamp);
        // 같은 초에 두 번 됐으면 뒤로 번호를 붙인다 — 덮지 않고 남겨 둔다
        for (var n = 2; Directory.Exists(folder) || File.Exists(folder); n++)
            folder = $"{Path.Combine(under, KeptPrefix + stamp)}-{n}";
        return folder;
    }

    public static bool IsWaiting(string settings) =>
        File.Exists(Path.Combine(Folder(settings), TicketName));

    /// <summary>표에 적힌 백업 파일 경로(<c>포함/이름</c>)를 백업 폴더 아래로 고정한다.
    /// 표는 사람이 건드릴 수 있으니 그대로 믿지 않는다.</summary>
    public static string? Contained(string relative, string root)
    {
        var parts = relative.Split('/');
        // Any empty segment (leading, trailing or doubled slash), ".", "..", a backslash, colon or
        // NUL, or a segment that BackupNames.Part would change rejects the whole path.
        if (parts.Any(p => p.Length == 0 || p is "." or ".." || p.IndexOfAny(['\\', ':', '\0']) >= 0
                                         || BackupNames.Part(p) != p))
            return null;
        // GetFullPath resolves the joined path first, so the prefix check judges the real
        // location. The prefix ends with a separator so that a sibling folder whose name merely
        // starts with root's name is not accepted.
        var full = Path.GetFullPath(Path.Combine([root, .. parts]));
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>부분(<c>포함/이름</c>)이 복원될 자리. 아는 부분만 허용 — 목록에 없는
    /// 부분은 넘기지 않는다. 받는 곳 안쪽으로만 고정한다.</summary>
    public static string? Destination(string backupPath, BackupRoots roots)
    {
        var slash = backupPath.IndexOf('/');
        // No slash, or a leading slash, leaves no part name.
        if (slash <= 0) return null;
        var root = BackupPlan.PartOf(backupPath) switch
        {
            "songs" => roots.Songs,
            "background" => roots.Background,
            "video" => roots.Video,
            "image" => roots.Image,
            "audio" => roots.Audio,
            "slideImages" => roots.SlideImages,
            "settings" => roots.Settings,
            _ => null
        };
        // The part name is stripped, so only the path inside the part is checked against its root.
        return root is null ? null : Contained(backupPath[(slash + 1)..], root);
    }

    /// <summary>옮겨 넣을 표. 다 쓴 뒤에 바꿔 끼워 반쯤 쓴 표가 남지 않게 한다.</summary>
    public static void WriteTicket(string staging, bool overwrite, IEnumerable<string> paths, DateTimeOffset now)
    {
        var ticket = new JsonObject
        {
            ["created"] = EngineBackup.SinceReference(now),
            ["overwrite"] = overwrite,
            ["paths"] = new JsonArray(paths.Select(p => (JsonNode?)p).ToArray())
        };
        var file = Path.Combine(staging, TicketName);
        // The ticket is written beside its final name and then swapped in, so a half-written
        // ticket is never visible.
        File.WriteAllText(file + ".saving", ticket.ToJsonString());
        File.Move(file + ".saving", file, overwrite: true);
    }

    /// <summary>켜지기 전에 — 대기 중이면 옮겨 놓는다. 옮긴 것·넘긴 것·남은 것을 돌려준다.</summary>
    public static Applied? ApplyIfWaiting(BackupRoots roots, DateTimeOffset now)
    {
        var staging = Folder(roots.Settings);
        if (!Directory.Exists(staging)) return null;
        var ticketFile = Path.Combine(staging, TicketName);
        // A folder without a ticket is an unfinished stage or a failed discard, and it is never
        // applied.
        if (!File.Exists(ticketFile)) { Discard(staging); return null; }

        JsonNode? ticket = null;
        // This reads at most four times, with 200 ms between reads. If the ticket is still locked
        // after that, the folder stays for the next start.
        for (var retry = 0; ; retry++)
        {
            try { ticket = JsonNode.Parse(File.ReadAllText(ticketFile)); }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && retry < 3)
            {
                Thread.Sleep(200); continue;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // 지금은 못 열리지만 표는 온전하니 폴더를 치우지 않는다
                AppLog.Note("backup", $"복원 표를 지금 열 수 없어 다음 실행으로 · {e.Message}");
                return null;
            }
            catch (JsonException e)
            {
                // 망가진 표로는 받아들일 수가 없고 지운다. 알리는 게 지우기보다 먼저다.
                AppLog.Note("backup", $"복원 표가 망가져 버림 · {e.Message}");
                Discard(staging);
                return null;
            }
            break;
        }
        // A missing or non-boolean overwrite value counts as false.
        var overwrite = (ticket as JsonObject)?["overwrite"] is JsonValue ow && ow.TryGetValue<bool>(out var o) && o;
        // Entries that are not strings are dropped.
        var paths = ((ticket as JsonObject)?["paths"] as JsonArray
                     ?? new JsonArray()).Select(p => p is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                                        .OfType<string>().ToList();

        var restored = new List<string>();
        var skipped = new List<string>();
        var left = new List<string>();
        string? keptAt = null;
        // One kept folder serves the whole run. It is only created when the first old file is
        // moved aside.
        var kept = KeptFolder(roots.Settings, now);
        foreach (var p in paths)
        {
            var source = Contained(p, staging);
            // A path that escapes the staging folder or whose file is gone goes into none of the
            // lists, so it is never retried.
            if (source is null || !File.Exists(source)) continue;
            var destination = Destination(p, roots);
            if (destination is null) continue;        // 부분/받는 곳을 모름 — 건너뛴다
            // Without overwrite an existing file is never touched. Its staged copy is deleted with
            // the folder or left unlisted.
            if (File.Exists(destination) && !overwrite) { skipped.Add(p); continue; }

            var outcome = "";
            var done = false;
            // 옮기는 동안 누가 파일을 물고 있으면 못 밀어 낸다(백신이 막거나).
            // 두 번 시도하고 끝내 못 하면 그것만 다음 실행으로 미룬다.
            for (var attempt = 0; attempt < 2 && !done; attempt++)
            {
                string? keptHere = null;
                try
                {
                    if (File.Exists(destination))
                    {
                        // 옮기기 전의 파일은 지우지 않는다 — 되돌리고 싶은 사람을 위해 모아 둔다.
                        keptHere = Contained(p, kept)!;
                        Directory.CreateDirectory(Path.GetDirectoryName(keptHere)!);
                        File.Move(destination, keptHere);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.Move(source, destination);
                    done = true;
                    // KeptAt is reported only if at least one old file was actually moved aside.
                    if (keptHere is not null) keptAt = kept;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // 옛 파일을 치운 뒤 옮기지 못했으면 제자리에 되돌려 둔다 — 되돌리지 않으면
                    // 받는 곳이 빈 채로 남는다.
                    if (keptHere is not null && File.Exists(keptHere) && !File.Exists(destination))
                    {
                        try { File.Move(keptHere, destination); }
                        catch (Exception re) when (re is IOException or UnauthorizedAccessException)
                        { AppLog.Note("backup", $"복원 중 되돌리지 못함 · {p} · {re.Message} · 옛 파일은 {keptHere}"); }
                    }
                    // This waits only between the two attempts. The second failure's message is
                    // what gets logged.
                    if (attempt == 0) Thread.Sleep(200);
                    else outcome = e.Message;   // 끝내 못 함
                }
            }
            if (done)
            {
                restored.Add(p);
            }
            else
            {
                left.Add(p);                    // 남겨 둠 — 다음 실행에 다시 본다
                AppLog.Note("backup", $"복원 파일을 옮기지 못해 다음 실행으로 · {p} · {outcome}");
            }
        }

        // Nothing is retried any more, so the staged copies of skipped files can go too.
        if (left.Count == 0) Discard(staging);
        else
        {
            // 못 들어간 것은 표를 다시 써서 남겨 둔다 — 다음에 켤 때 그것만 다시 받아들인다.
            try { WriteTicket(staging, overwrite, left, now); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { AppLog.Note("backup", $"남은 복원 표를 쓰지 못함 · {e.Message}"); }
        }
        return new Applied(restored, skipped, keptAt, left);
    }

    private static void Discard(string staging)
    {
        try { Directory.Delete(staging, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 폴더를 못 지우면 표만이라도 지워 다시 받아들이지 않게 한다. 표가 없는 폴더는
            // 다음에 켤 때 지운다.
            try { File.Delete(Path.Combine(staging, TicketName)); }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) { }
        }
    }

    public sealed record Applied(IReadOnlyList<string> Restored, IReadOnlyList<string> Skipped,
                                 string? KeptAt, IReadOnlyList<string> Left);
}

using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Engine;
using Fenneza.Library;

namespace Fenneza.Backup;

/// <summary>
/// 엔진이 셈하는 백업 —— 올릴 차이(<c>fenneza_backup_diff</c>), 올린 것을 적은 매니페스트(<c>fenneza_backup_record</c>),
/// 복원할 표(<c>fenneza_backup_restore_plan</c>). 시각은 <see cref="SongUsage.Reference"/>(2001년)부터의 초.
/// </summary>
public static class EngineBackup
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static double SinceReference(DateTimeOffset at) => (at - SongUsage.Reference).TotalSeconds;
    public static DateTimeOffset FromReference(double seconds) => SongUsage.Reference.AddSeconds(seconds);

    /// <summary>계획의 부분 가운데 매니페스트와 달라진 파일(올릴 것)과 그대로인 수.</summary>
    public static BackupDiff Diff(BackupPlan plan, BackupRoots roots, string? manifest)
        => JsonSerializer.Deserialize<BackupDiff>(Ask(Native.BackupDiff, new JsonObject
        {
            ["plan"] = JsonSerializer.SerializeToNode(plan),
            ["roots"] = roots.Json(),
            ["manifest"] = manifest,
        }), Json)!;

    /// <summary>올린(또는 받은) 파일을 매니페스트에 적은 새 매니페스트. <paramref name="completed"/>는 백업을 끝낸 시각.</summary>
    public static string Record(string? manifest, string? rootFolderId, IEnumerable<BackupRecorded> recorded, DateTimeOffset? completed = null)
        => Ask(Native.BackupRecord, new JsonObject
        {
            ["manifest"] = manifest,
            ["rootFolderId"] = rootFolderId,
            ["recorded"] = JsonSerializer.SerializeToNode(recorded, Json),
            ["completed"] = completed is { } at ? SinceReference(at) : null,
        });

    /// <summary>백업 항목 가운데 고른 부분을 어디로 받을지, 크기와 남는 공간까지.</summary>
    public static RestorePreview RestorePlan(IReadOnlyList<DriveEntry> entries, IEnumerable<string> parts, bool overwrite, BackupRoots roots, long? free)
    {
        var answer = JsonNode.Parse(Ask(Native.BackupRestorePlan, new JsonObject
        {
            ["entries"] = new JsonArray(entries.Select(e => (JsonNode?)new JsonObject
            {
                ["id"] = e.Id, ["name"] = e.Name, ["path"] = e.Path, ["size"] = e.Size,
                ["modified"] = e.Modified is { } m ? SinceReference(m) : null, ["md5"] = e.Md5,
            }).ToArray()),
            ["parts"] = new JsonArray(parts.Select(p => (JsonNode?)p).ToArray()),
            ["overwrite"] = overwrite,
            ["roots"] = roots.Json(),
            ["free"] = free,
        }))!;
        var byId = entries.GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());
        return new RestorePreview
        {
            Parts = (answer["parts"] as JsonObject ?? []).ToDictionary(p => p.Key, p => (p.Value?["count"]?.GetValue<int>() ?? 0, p.Value?["bytes"]?.GetValue<long>() ?? 0)),
            Download = (answer["download"] as JsonArray ?? []).Select(d => (byId[d!["id"]!.GetValue<string>()], d["destination"]!.GetValue<string>())).ToList(),
            Unchanged = answer["unchanged"]?.GetValue<int>() ?? 0,
            Kept = (answer["kept"] as JsonArray ?? []).Select(k => k!.GetValue<string>()).ToList(),
            Fits = answer["fits"]?.GetValue<bool>() ?? true,
            Bytes = answer["bytes"]?.GetValue<long>() ?? 0,
            SpareBytes = answer["spareBytes"]?.GetValue<long>() ?? 0,
        };
    }

    /// <summary>매니페스트에 적힌 마지막으로 끝낸 백업의 시각.</summary>
    public static DateTimeOffset? LastCompleted(string? manifest)
        => Field(manifest, "lastCompleted") is JsonValue v && v.TryGetValue<double>(out var seconds) ? FromReference(seconds) : null;

    /// <summary>매니페스트에 적힌 드라이브의 백업 루트 폴더 ID.</summary>
    public static string? RootFolderId(string? manifest)
        => Field(manifest, "rootFolderId") is JsonValue v && v.TryGetValue<string>(out var id) ? id : null;

    private static JsonNode? Field(string? manifest, string name)
    {
        if (string.IsNullOrWhiteSpace(manifest)) return null;
        try { return (JsonNode.Parse(manifest) as JsonObject)?[name]; }
        catch (JsonException) { return null; }
    }

    private static string Ask(Func<string, nint> call, JsonObject request)
        => Native.Take(call(request.ToJsonString())) ?? throw new EngineException(Native.LastError() ?? "백업 계산 오류");
}

/// <summary>올리기 진행 —— 보낸 바이트, 전체, 초당 바이트, 남은 초(셈할 수 없으면 null).</summary>
public sealed record BackupTransfer(long BytesDone, long BytesTotal, double PerSecond, double? SecondsLeft);

/// <summary>복원하기 전에 보는 표.</summary>
public sealed record RestorePreview
{
    /// <summary>부분 키 → 그 부분의 백업 파일 수와 크기.</summary>
    public IReadOnlyDictionary<string, (int Count, long Bytes)> Parts { get; init; } = new Dictionary<string, (int, long)>();
    /// <summary>받을 것과 받을 자리.</summary>
    public IReadOnlyList<(DriveEntry Entry, string Destination)> Download { get; init; } = [];
    /// <summary>이미 같은 파일이라 받지 않는 수.</summary>
    public int Unchanged { get; init; }
    /// <summary>덮어쓰지 않아 그대로 두는 것.</summary>
    public IReadOnlyList<string> Kept { get; init; } = [];
    /// <summary>받은 뒤에도 남겨야 할 공간이 남는지.</summary>
    public bool Fits { get; init; } = true;
    public long Bytes { get; init; }
    /// <summary>받은 뒤에 남아 있어야 하는 공간.</summary>
    public long SpareBytes { get; init; }
}

/// <summary>복원의 결과.</summary>
public sealed class RestoreResult
{
    public List<string> Restored { get; } = [];
    public List<string> Skipped { get; } = [];
    public List<(string Path, string Reason)> Failed { get; } = [];
    public int Unchanged { get; set; }
    public bool NotEnoughSpace { get; set; }
    public bool Cancelled { get; set; }
    /// <summary>설정·곡을 보관실에 받아 두었고 앱을 다시 켜야 들어간다.</summary>
    public bool WaitsForRelaunch { get; set; }
}

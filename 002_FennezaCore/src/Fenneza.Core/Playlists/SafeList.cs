using System.Globalization;
using System.Text.Json;
using Fenneza.Diagnostics;
using Fenneza.Engine;

namespace Fenneza.Playlists;

/// <summary>
/// 한 JSON 저장소 (목록·곡). 쓰고 읽기는 기계 쪽이 맡는다 — 읽지 못한 항목은 사본을 남긴 뒤에야 버리고,
/// 사본을 못 남기면 저장하지 않는다.
/// </summary>
public sealed class SafeList<T> : IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly string path;
    IntPtr store;
    /// <summary>
    /// Serializes every native store call with Dispose.
    /// </summary>
    readonly object gate = new();

    public SafeList(string path, string kind)
    {
        this.path = path;
        store = Native.StoreOpen(path, kind);
        if (store == IntPtr.Zero)
            throw new EngineException(Native.LastError() ?? "저장소를 열지 못했습니다");
    }

    public Stored State { get; private set; }
    public int Skipped { get; private set; }
    public string? KeptAside { get; private set; }
    public bool FromBackup { get; private set; }
    public string? Unavailable { get; private set; }

    /// <summary>사용자에게 보일 상태 문구. 없으면 null.</summary>
    public string? Health(string what) => State switch
    {
        Stored.Unreadable => KeptAside != null
            ? $"{what} 파일을 읽지 못함 · 원래 파일은 옆에 사본"
            : $"{what} 파일을 읽지 못함 · 저장하지 않고 그대로 둠",
        Stored.Unavailable => $"{what} 파일을 지금 열 수 없음 · 바꾼 것은 저장하지 않음 — 앱을 다시 켜 봅니다",
        Stored.Newer => $"새 버전 앱이 쓴 {what} 파일 · 읽기만 함",
        _ when FromBackup => $"{what} 파일이 망가져 바로 전에 저장한 것으로 엶 · 망가진 파일은 옆에 사본",
        _ when Skipped > 0 && KeptAside == null => $"{what} {Skipped}개를 읽지 못함 · 사본을 남기지 못해 저장하지 않고 읽기만 함",
        _ when Skipped > 0 => $"{what} {Skipped}개를 읽지 못해 뺌 · 원래 파일은 옆에 사본",
        _ => null
    };

    /// <summary>읽지 못한 파일의 사본을 옆에 남긴다. 남기지 못하면 null.</summary>
    string? SetAside()
    {
        try
        {
            var folder = Path.GetDirectoryName(path)!;
            // Copies are named stem + UTC "yyyyMMdd-HHmmss" + ".json" next to the file.
            var stem = Path.GetFileNameWithoutExtension(path) + ".읽기실패-";
            var bytes = File.ReadAllBytes(path);
            // 같은 내용의 사본이 이미 있으면 또 만들지 않는다.
            var same = Directory.EnumerateFiles(folder, stem + "*")
                .FirstOrDefault(f => File.ReadAllBytes(f).AsSpan().SequenceEqual(bytes));
            if (same != null) return same;
            var kept = Path.Combine(folder, stem + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
            File.WriteAllBytes(kept, bytes);
            return kept;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// 저장소를 읽는다. 기계는 <c>{"state","items","skipped","fromBackup"}</c>로 답하고, 읽지 못한 항목·파일은
    /// 옆에 사본을 남긴 뒤 뺀다. 열 수 없으면 빈 목록과 <see cref="Stored.Unavailable"/>.
    /// </summary>
    public List<T> Load()
    {
        string? reply;
        lock (gate) reply = Native.Take(Native.StoreLoad(Live));
        // An unreadable reply gives an empty list; the other properties keep their earlier values.
        if (reply is null)
        {
            State = Stored.Unavailable;
            Unavailable = Native.LastError() ?? "저장소를 열 수 없음";
            return [];
        }
        var answer = JsonDocument.Parse(reply).RootElement;
        // An unknown state name counts as Unreadable. Matching ignores case.
        State = Enum.TryParse<Stored>(answer.GetProperty("state").GetString(), true, out var state) ? state : Stored.Unreadable;
        FromBackup = answer.TryGetProperty("fromBackup", out var backup) && backup.GetBoolean();
        Skipped = answer.TryGetProperty("skipped", out var skipped) ? skipped.GetInt32() : 0;
        var items = new List<T>();
        if (answer.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var item in list.EnumerateArray())
            {
                try
                {
                    // Items Rust kept but this type cannot read, including ones that read as null,
                    // are added to Rust's skipped count.
                    if (item.Deserialize<T>(Json) is { } read) items.Add(read);
                    else Skipped++;
                }
                catch (JsonException) { Skipped++; }
            }
        // A copy is made whenever something was lost or a backup was used; otherwise KeptAside
        // keeps its earlier value.
        if (State == Stored.Unreadable || Skipped > 0 || FromBackup) KeptAside = SetAside();
        return items;
    }

    /// <summary>항목들을 저장한다. 읽지 못한 항목의 사본이 없으면 저장하지 않는다.</summary>
    public void Save(IEnumerable<T> items)
    {
        // Refuses to overwrite the file while dropped items exist only in it.
        if (Skipped > 0 && KeptAside == null)
            throw new EngineException("읽지 못한 항목의 사본을 남기지 못해 저장하지 않음 · 원래 파일 그대로");
        var json = JsonSerializer.Serialize(items, Json);
        int rc;
        lock (gate) rc = Native.StoreSave(Live, json);
        if (rc != Native.Ok) throw new EngineException(Native.LastError() ?? "저장하지 못했습니다");
        // Skipped is left as it was, so the same guard still applies to later saves.
        FromBackup = false;
    }

    /// <summary>사본을 남긴 읽지 못한 저장소를 비운다 — 사본이 있어 저장해도 잃는 것이 없다.</summary>
    public bool StartOver()
    {
        // The copy must still exist on disk now, not just have been made once.
        if (State != Stored.Unreadable || KeptAside == null || !File.Exists(KeptAside)) return false;
        lock (gate) Native.StoreStartOver(Live);
        State = Stored.Nothing;
        return true;
    }

    public void Dispose()
    {
        // 저장이 끝나길 잠깐만 기다리고, 저장 중에는 놓지 않는다 — 이미 놓인 것을 저장하면 깨진다.
        if (!Monitor.TryEnter(gate, TimeSpan.FromSeconds(5)))
        {
            AppLog.Note("store", "저장이 끝나지 않아 놓지 않음 · " + Path.GetFileName(path));
            return;
        }
        try
        {
            if (store != IntPtr.Zero) Native.StoreFree(store);
            store = IntPtr.Zero;
        }
        finally { Monitor.Exit(gate); }
    }

    IntPtr Live =>
        store == IntPtr.Zero ? throw new ObjectDisposedException(nameof(SafeList<T>)) : store;
}

/*
 * Wraps a native bible handle: the constructor opens it from a path, and each query passes that
 * handle plus a reference or a JSON request to a native call, turns the returned pointer into text
 * through Taken, and parses the JSON reply. Live guards every call after Dispose. Song and preview
 * calls also pass the song library's handle and build their requests through the shared Request
 * helper.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Engine;
using static Fenneza.Engine.Native;
namespace Fenneza.Library;
public sealed class BibleText : IDisposable
{
    private nint bible;
    public BibleText(string path)
    {
        bible = BibleOpen(path);
        // A zero handle means the open failed; the engine's last error message is used when there
        // is one.
        if (bible == IntPtr.Zero) throw new EngineException(LastError() ?? "성경을 읽지 못했습니다");
    }
    public IReadOnlyList<BookInfo> Books()
    {
        var reply = Taken(BibleBooks(Live));
        // The reply wraps the list in an object, so only its books property is deserialized.
        return JsonSerializer.Deserialize<List<BookInfo>>(JsonNode.Parse(reply)!["books"]!, Json)!;
    }
    public Passage Lookup(string reference) => Read<Passage>(BibleLookup(Live, reference));
    public BibleSearch Search(string query, int limit = 100) => Read<BibleSearch>(Native.BibleSearch(Live,
        new JsonObject { ["query"] = query, ["limit"] = limit }.ToJsonString()));
    public string MakeSong(SongLibrary library, string reference, bool showsReference = true,
        string? templateId = null, string font = Font, string? scratch = null)
    {
        JsonObject request = Request(reference, showsReference, templateId, font);
        request["scratch"] = scratch;
        var reply = Taken(BibleSong(Live, library.Handle, request.ToJsonString()));
        return JsonNode.Parse(reply)!["path"]!.GetValue<string>();
    }
    public PassagePreview Preview(SongLibrary library, string reference, bool showsReference, string templateId,
        int page, string font = Font)
    {
        JsonObject request = Request(reference, showsReference, templateId, font);
        // Negative pages are clamped to 0; the returned page is whatever the engine reports back.
        request["page"] = Math.Max(page, 0);
        var reply = Taken(BiblePreview(Live, library.Handle, request.ToJsonString()));
        JsonNode answer = JsonNode.Parse(reply)!;
        return new PassagePreview(answer["count"]!.GetValue<int>(), answer["page"]!.GetValue<int>(),
            answer["scene"]!.AsObject());
    }
    private static JsonObject Request(string reference, bool showsReference, string? templateId, string font) => new()
    {
        ["reference"] = reference, ["showsReference"] = showsReference, ["template"] = templateId, ["font"] = font,
    };
    public const string Font = "Pretendard-Bold";
    public void Dispose()
    {
        if (bible != IntPtr.Zero) { BibleFree(bible); bible = IntPtr.Zero; }
    }
    private nint Live => bible != IntPtr.Zero ? bible : throw new ObjectDisposedException(nameof(BibleText));
    /// <summary>
    /// A null result from Take counts as an engine failure.
    /// </summary>
    private static string Taken(nint answer) => Take(answer) ?? throw new EngineException(LastError() ?? "엔진 오류");
    private static T Read<T>(nint answer) => JsonSerializer.Deserialize<T>(Taken(answer), Json)!;
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

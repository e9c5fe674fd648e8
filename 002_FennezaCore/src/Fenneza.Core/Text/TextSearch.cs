/*
 * Asks the native engine which texts match a query. It sends them as one JSON object and reads
 * back a "matches" array of booleans.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Engine;

namespace Fenneza.Text;

public static class TextSearch
{
    /// 글마다 검색어에 맞는지를 엔진에 묻는다. 검색어가 비었거나 글이 없으면 모두 거짓.
    public static bool[] Matches(string query, IReadOnlyList<string> texts)
    {
        // A blank query never reaches the engine; the result is all false, with one entry per
        // text.
        if (string.IsNullOrWhiteSpace(query) || texts.Count == 0) return new bool[texts.Count];
        string? result = Native.Take(Native.TextMatches(new JsonObject
        {
            ["query"] = query,
            ["texts"] = new JsonArray(texts.Select(t => (JsonNode)t).ToArray())
        }.ToJsonString()));
        if (result is null) throw new EngineException(Native.LastError() ?? "검색하지 못했습니다");
        return JsonNode.Parse(result)!["matches"]!.AsArray().Select(m => m!.GetValue<bool>()).ToArray();
    }
}

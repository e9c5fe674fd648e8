using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenneza.Engine;

/// <summary>The staged-show catalogue rules pass through the native library.  The side sends one
/// command and receives the catalogue back after the command has run.</summary>
public sealed class EnginePlaylists : IDisposable
{
	static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	IntPtr handle = Native.PlaylistNew();

	public sealed record Answer(bool Changed, JsonArray Playlists, string? Selected, string? Id);

	/// <summary>Send one whitelisted playlist gesture; the object is tagged by command.</summary>
	public Answer Send(object command)
	{
		// Web defaults write camelCase property names; callers building commands elsewhere should
		// use Options to match.
		string body = JsonSerializer.Serialize(command, Json);
		// A null reply means the library refused; its last error becomes the message, with a fixed
		// fallback text.
		string reply = Native.Take(Native.PlaylistSend(handle, body))
			?? throw new EngineException(Native.LastError() ?? "재생목록 규칙 오류");
		JsonNode node = JsonNode.Parse(reply)!;
		return new Answer(
			node["changed"]!.GetValue<bool>(),
			node["playlists"]!.AsArray(),
			node["selected"]?.GetValue<string?>(),
			node["id"]?.GetValue<string?>());
	}
	/// <summary>The serializer options the playlist commands are written with.</summary>
	public static JsonSerializerOptions Options => Json;

	/// <summary>
	/// Zeroing keeps the freed pointer from staying stored.
	/// </summary>
	public void Dispose() { Native.PlaylistFree(handle); handle = 0; }
}

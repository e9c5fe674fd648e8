using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Library;

namespace Fenneza.Engine;

/// <summary>
/// The staged countdown as the board holds it: how long it should run, the moment it is to reach,
/// whether the timer follows the program clock, and a caption.  <see cref="Until" /> is an
/// absolute moment; <see cref="Length" /> a duration to add to the moment it is taken.
/// </summary>
public sealed record StagedCountdownState(
	double? Length, double? Until, string? Label = null, bool Service = false);

/// <summary>The transport level, known to the board so a preview can be routed where a live
/// delivery goes.</summary>
public sealed record TransportLevelState(double Volume, bool Muted);

/// <summary>The live-board rules pass through the native engine: this side reads objects and
/// sends gestures, and every decision comes back from the engine.</summary>
public sealed class EngineLive : IDisposable
{
	/// <summary>
	/// Web defaults read and write camelCase names without regard to case, which is what lets keys
	/// like "previewBlank" and the MediaCue fields line up.
	/// </summary>
	static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
	/// <summary>
	/// The native live-board object lives as long as this instance; Dispose frees it.
	/// </summary>
	IntPtr handle = Native.LiveNew();

	/// <summary>What the board shows, last heard from the engine.</summary>
	public LiveState State { get; private set; } = new(
		null, null, null, false, false, false, false, false, false, null,
		new Live.LiveSession.Layers(true, true, true, true, true, true, true), 0, 0, 0, 0, false,
		null, null, null, null, 0, "overlay", null, false, 8, true, null, null, false,
		null, null, null, Array.Empty<MediaCue>(), null, null, null, Array.Empty<string>(),
		false, null, false);

	/// <summary>Send one gesture; <paramref name="command" /> is an object the engine tags by word.</summary>
	public LiveState Send(object command)
	{
		// A verb on its own may arrive as a bare word ("clear", "go"); every richer gesture is "{ verb = ... }".
		string body = command is string bare
			? JsonSerializer.Serialize(bare)
			: JsonSerializer.Serialize(command, Json);
		// A null answer means the engine refused the gesture. Its last error becomes the exception
		// message, with a fixed fallback when it gives none.
		string answer = Native.Take(Native.LiveSend(handle, body))
			?? throw new EngineException(Native.LastError() ?? "라이브 규칙 오류");
		JsonNode node = JsonNode.Parse(answer)!;
		// "look" must always be present, and its seven flags fill Layers in the order background,
		// media, words, props, message, clock, logo.
		JsonNode look = node["look"]!;
		bool Flag(string key) => look[key]!.GetValue<bool>();

		// Keys read with "!" must be in every answer, or reading fails before State changes. Keys
		// read with "?." may be absent or JSON null and become null (countdownService becomes
		// false).
		State = new LiveState(
			Live:          node["live"]?.GetValue<int>(),
			Words:         node["words"]?.GetValue<string?>(),
			Preview:       node["preview"]?.GetValue<int>(),
			PreviewBlank:  node["previewBlank"]!.GetValue<bool>(),
			PreviewMode:   node["previewMode"]!.GetValue<bool>(),
			Cleared:       node["cleared"]!.GetValue<bool>(),
			Black:         node["black"]!.GetValue<bool>(),
			Locked:        node["locked"]!.GetValue<bool>(),
			ShowsLogo:     node["showsLogo"]!.GetValue<bool>(),
			Message:       node["message"]?.GetValue<string?>(),
			Look:          new Live.LiveSession.Layers(Flag("background"), Flag("media"), Flag("words"),
			                              Flag("props"), Flag("message"), Flag("clock"), Flag("logo")),
			LockRefusals:  node["lockRefusals"]!.GetValue<int>(),
			Sends:         node["sends"]!.GetValue<long>(),
			Jumps:         node["jumps"]!.GetValue<long>(),
			Takes:         node["takes"]!.GetValue<long>(),
			ShowsClock:    node["showsClock"]!.GetValue<bool>(),
			CountdownTarget: node["countdownTarget"]?.GetValue<double>(),
			CountdownPaused:node["countdownPaused"]?.GetValue<double>(),
			CountdownLabel: node["countdownLabel"]?.GetValue<string?>(),
			StopwatchStarted: node["stopwatchStarted"]?.GetValue<double>(),
			StopwatchBanked: node["stopwatchBanked"]!.GetValue<double>(),
			MessageStyle:  node["messageStyle"]!.GetValue<string>(),
			Resend:       node["resend"]?.GetValue<int>(),
			AutoOn:       node["autoOn"]!.GetValue<bool>(),
			AutoSeconds:  node["autoSeconds"]!.GetValue<double>(),
			AutoLoops:    node["autoLoops"]!.GetValue<bool>(),
			AutoDue:      node["autoDue"]?.GetValue<double>(),
			AutoGo:       node["autoGo"]?.GetValue<int>(),
			AutoOff:      node["autoOff"]!.GetValue<bool>(),

			Background:   Cue(node["background"]),
			Clip:         Cue(node["clip"]),
			Foreground:   Cue(node["foreground"]),
			Queue:         node["queue"]!.AsArray().Select(Cue).OfType<MediaCue>().ToList(),
			StagedBackground: Cue(node["stagedBackground"]),
			StagedMedia:      Cue(node["stagedMedia"]),
			StagedCountdown: node["stagedCountdown"] is { } countdown
				? new StagedCountdownState(
					countdown["length"]?.GetValue<double>(), countdown["until"]?.GetValue<double>(),
					countdown["label"]?.GetValue<string?>(),
					countdown["service"]?.GetValue<bool>() ?? false)
				: null,
			Props:        node["props"]!.AsArray().Select(p => p!.GetValue<string>()).ToList(),
			CaptureBehind:node["captureBehind"]!.GetValue<bool>(),
			TransportLevel: node["transportLevel"] is { } transport
				? new TransportLevelState(
					transport["volume"]!.GetValue<double>(), transport["muted"]!.GetValue<bool>())
				: null,
			CountdownService: node["countdownService"]?.GetValue<bool>() ?? false);
		// State is replaced only after the whole answer has parsed, so a failed read leaves the
		// last good state.
		return State;
	}

	/// <summary>
	/// A missing key and a JSON null both give no cue. In the queue such entries are dropped by
	/// OfType.
	/// </summary>
	static MediaCue? Cue(JsonNode? node) => node is null ? null
		: JsonSerializer.Deserialize<MediaCue>(node, Json);

	/// <summary>The full scene description the engine builds from the given inputs.</summary>
	public JsonObject Scene(JsonObject inputs)
	{
		// Failure is handled the same way as in Send: null from the engine becomes an
		// EngineException.
		string json = Native.Take(Native.LiveScene(handle, inputs.ToJsonString()))
			?? throw new EngineException(Native.LastError() ?? "장면을 만들지 못했습니다");
		return JsonNode.Parse(json)!.AsObject();
	}

	/// <summary>
	/// The handle is zeroed once freed.
	/// </summary>
	public void Dispose() { Native.LiveFree(handle); handle = 0; }
}

using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenneza.Engine;

/// <summary>The 2D engine underneath the rendering pipeline (the Rust cdylib, §44.4). It replaces vMix's GT Designer / SparkRun: the operator's own scene-graph JSON goes in, premultiplied BGRA frames come out. The frame callback is the pipeline's worker thread; <see cref="Render"/> blocks that thread (per-lane backpressure) and never a UI thread. The session also owns sound (hexa-cue feeding hexa-mix), clips, streaming, and NDI fan-out; <see cref="SoundOutputs"/> / <see cref="UseSound"/> pick WHERE the audio goes (mixer sends).</summary>
public sealed class EngineSession : IDisposable
{
    /// <summary>
    /// Must equal the native Version(), otherwise the constructor refuses to start.
    /// </summary>
    public const uint AppAbi = 1;
    /// <summary>Which motion the playing file still has left: <see cref="Still"/>, <see cref="Moving"/> or <see cref="Ticking"/>.</summary>
    public enum Motion { Still, Moving, Ticking }
    /// <summary>
    /// This asks the native library each time it is read; nothing is cached.
    /// </summary>
    public static uint EngineAbi => Native.Version();
    private nint engine;
    private readonly string fonts;
    private readonly object gate = new();
    /// <summary>The hidden-line count per box, keyed by the box together with the fonts folder, so each distinct layout is asked of the engine once. Bounded like the image bank.</summary>
    private readonly Dictionary<string, int> hiddenByBox = [];

    public EngineSession(string fontFolder, string? sound = null)
    {
        // The ABI is compared before EngineNew, so a mismatched native library never gets an
        // engine created.
        if (Native.Version() != AppAbi) throw new EngineException($"엔진 버전이 맞지 않습니다 ({Native.Version()}, 앱은 {AppAbi})");
        fonts = fontFolder;
        // A null sound serializes as JSON null and is passed on like that.
        var options = new JsonObject { ["fonts"] = fontFolder, ["sound"] = sound };
        engine = Native.EngineNew(options.ToJsonString());
        // LastError is read straight after the failed create, so the message describes that
        // failure.
        if (engine == nint.Zero) throw new EngineException(Native.LastError() ?? "엔진을 시작하지 못했습니다");
    }
    /// <summary>
    /// Every native call reads this inside Locked. Dispose zeroes the handle under the same gate,
    /// so a call either sees a live handle or throws ObjectDisposedException.
    /// </summary>
    private nint Live => engine == nint.Zero ? throw new ObjectDisposedException(nameof(EngineSession)) : engine;

    public void SetScene(JsonObject scene) => Check(Locked(() => Native.SetScene(Live, scene.ToJsonString())));

    /// <summary>One premultiplied BGRA frame into the caller's buffer — no allocation per frame. The buffer MUST be pinned for the call (the staging frame's memory is, §44.5.3).</summary>
    public unsafe void Render(int width, int height, nint pixels, int stride)
        => Check(Locked(() => Native.Render(Live, (uint)width, (uint)height, (byte*)pixels, (nuint)stride)));

    /// <summary>A frame TIMED for <paramref name="ahead"/> ahead of now, clamped to half a second — the frame rendered now may be shown a slot later, and an animation must have moved THEN.</summary>
    public unsafe void Render(int width, int height, nint pixels, int stride, TimeSpan ahead)
    {
        // Ticks are 100 ns, so dividing by 10 gives microseconds, clamped to 0–500_000 (half a
        // second). For example, 40 ms ahead is 400_000 ticks, which becomes 40_000 µs; a negative
        // span becomes 0 and 2 s becomes 500_000.
        var micros = (ulong)Math.Clamp(ahead.Ticks / 10, 0, 500_000);
        Check(Locked(() => Native.RenderAhead(Live, (uint)width, (uint)height, (byte*)pixels, (nuint)stride, micros)));
    }

    /// <summary>How many fitted lines the scene's boxes are hiding, summed over the boxes; 0 when nothing overflows. Each distinct <c>{box, fonts}</c> is asked of the engine ONCE: the fonts folder is part of the cache key because fitted sizes are measured against the folder they were loaded from.</summary>
    public int HiddenLines(JsonObject scene)
    {
        if (scene["slide"]?["boxes"] is not JsonArray boxes) return 0;
        var hidden = 0;
        foreach (var box in boxes)
        {
            if (box is null) continue;
            // DeepClone is required because a JsonNode can have only one parent. Adding the box as
            // it stands would throw, since it already belongs to the boxes array.
            var layoutOptions = new JsonObject { ["box"] = box.DeepClone(), ["fonts"] = fonts };
            // The key is the serialized text, so only boxes that serialize identically with the
            // same fonts folder share an entry.
            var key = layoutOptions.ToJsonString();
            // The lock covers only the lookup. The engine is asked outside both this lock and the
            // gate, so two threads can measure the same key at once; both store the same count,
            // and the later write wins.
            lock (hiddenByBox) if (hiddenByBox.TryGetValue(key, out var known)) { hidden += known; continue; }
            var count = 0;
            var layout = Native.Take(Native.Layout(key));
            // A null answer or a missing or non-integer "hiddenLines" counts as 0, and that 0 is
            // cached like any real count.
            if (layout is not null && JsonNode.Parse(layout)?["hiddenLines"] is JsonValue lines && lines.TryGetValue<int>(out var n)) count = n;
            lock (hiddenByBox)
            {
                // The whole cache is dropped rather than evicted entry by entry, so it never holds
                // more than 4001 entries.
                if (hiddenByBox.Count > 4000) hiddenByBox.Clear();      // bounded cache
                hiddenByBox[key] = count;
            }
            hidden += count;
        }
        return hidden;
    }

    /// <summary>One frame of a file document still rendered into the caller's buffer.</summary>
    public unsafe void RenderStill(JsonObject scene, int width, int height, nint pixels, int stride)
        => Check(Locked(() => Native.RenderStill(Live, scene.ToJsonString(), (uint)width, (uint)height, (byte*)pixels, (nuint)stride)));

    /// <summary>The raster's point size (changes only what renders AFTER).</summary>
    public void ScreenSize(int width, int height) => Check(Locked(() => Native.ScreenSize(Live, (uint)Math.Max(width, 0), (uint)Math.Max(height, 0))));
    /// <summary>Whether a document still has frames left to play.</summary>
    public Motion Animating => (Motion)Locked(() => Native.Animating(Live));
    /// <summary>Whether the picture will come out different (a motion advances on its own, or state changed).</summary>
    public bool NeedsRender => Locked(() => Native.NeedsRender(Live)) == 1;
    /// <summary>The compilers' picture key — the picture changed exactly when this does (what the pacer rebakes on).</summary>
    public ulong PictureKey() => Locked(() => Native.PictureKey(Live));

    /// <summary>The line being rendered — pushed whenever its state changes, not once per frame.</summary>
    public void SetStage(JsonObject stage) => Check(Locked(() => Native.SetStage(Live, stage.ToJsonString())));

    /// <summary>The stage's status feed — the shape the host's reducer folds. Null when the engine has nothing to report.</summary>
    public JsonObject? StageFeed()
    {
        // Only the native call holds the gate. Taking and parsing the text happen after it is
        // released.
        var text = Native.Take(Locked(() => Native.StageFeed(Live)));
        return text is null ? null : JsonNode.Parse(text) as JsonObject;
    }

    /// <summary>ONE notch the stage sees — its own scene (the speaker's resolution and text size) rendered from its own copy of the line. The model's frame into the buffer.</summary>
    public unsafe void RenderStage(int width, int height, float points, nint pixels, int stride)
        => Check(Locked(() => Native.RenderStage(Live, (uint)width, (uint)height, points, (byte*)pixels, (nuint)stride)));

    /// <summary>Layer 1 — the broadcast slot's frame. Same contract as <see cref="Render"/>.</summary>
    public unsafe void RenderBroadcast(int width, int height, nint pixels, int stride)
        => Check(Locked(() => Native.RenderBroadcast(Live, (uint)width, (uint)height, (byte*)pixels, (nuint)stride)));

    /// <summary>Whether the broadcast slot's layers are still moving.</summary>
    public bool BroadcastAnimating => Locked(() => Native.BroadcastAnimating(Live)) == 1;

    /// <summary>
    /// A null name passes null rather than an empty JSON object.
    /// </summary>
    public void StartNdi(string? name = null)
        => Check(Locked(() => Native.NdiStart(Live, name is null ? null : new JsonObject { ["name"] = name }.ToJsonString())));
    public void StopNdi() => Check(Locked(() => Native.NdiStop(Live)));
    /// <summary>How the NDI fan-out is doing: its state, why it stopped, the source name and how many receivers are connected.</summary>
    /// <param name="Connections">Receivers connected to the NDI source.</param>
    public sealed record NdiState(string State, string? Reason, string Source, int Connections);
    public NdiState? Ndi()
    {
        // This parses a fresh Status on every call. It returns null when the status has no "ndi"
        // object; missing fields default to "on", an empty source and 0 connections.
        if (Status()?["ndi"] is not JsonObject ndi) return null;
        return new NdiState(ndi["state"]?.GetValue<string>() ?? "on", ndi["reason"]?.GetValue<string>(),
            ndi["source"]?.GetValue<string>() ?? "", ndi["connections"]?.GetValue<int>() ?? 0);
    }

    /// <summary>Start the platform owned public stream. The audio path remains the normal Fenneza → hexa-mix route: <paramref name="music"/> is its player, null for playlist handoff. CPU H.264 is the default; <paramref name="cpu"/> false opts into the hardware encoder.</summary>
    public void StartStream(Media.MusicPlayer? music, string url, int width = 1920, int height = 1080, int videoKbps = 6000, bool cpu = true)
    {
        // The frame rate is always 30 here; only size, bitrate and encoder choice are
        // configurable.
        var settings = new JsonObject { ["url"] = url, ["width"] = width, ["height"] = height, ["fps"] = 30, ["videoKbps"] = videoKbps, ["cpu"] = cpu };
        Check(Locked(() => Native.StreamStart(Live, music?.Handle ?? nint.Zero, settings.ToJsonString())));
    }

    /// <summary>One level word for a player in the stream's mix, clamped to 0–1.</summary>
    public void StreamLevel(string id, double level)
        => Check(Locked(() => Native.StreamLevel(Live, new JsonObject { ["id"] = id, ["level"] = Math.Clamp(level, 0, 1) }.ToJsonString())));

    /// <summary>Warm a background's pixels for the NEXT preroll so the picture isn't missing when the show reaches it.</summary>
    public static bool PreparePicture(string path, int width, int height) => Native.PicturePrepare(path, width, height) == Native.Ok;

    /// <summary>Decode and verify a clip BEFORE it is named to the coasting gap.</summary>
    public static bool PrerollClip(string path) => Native.ClipPreroll(path) == Native.Ok;
    /// <summary>Stop the public stream; the recorder/player remain independent.</summary>
    public void StopStream() => Check(Locked(() => Native.StreamStop(Live)));
    /// <summary>Attach / replace / detach the player feeding the stream's mixer→engine audio lane (idempotent; same ordering rule as UseSound). Clips carry their own sound (StartClip).</summary>
    public void StreamSound(Media.MusicPlayer? music) => Check(Locked(() => Native.StreamSound(Live, music?.Handle ?? nint.Zero)));
    /// <summary>How the public stream is doing — the engine-owned encode/publish session. <see cref="Sent"/> is encoded frames, not RTMP network delivery.</summary>
    /// <param name="Late">Frames the encoder had to drop to keep its pace.</param>
    public sealed record StreamState(string State, string? Reason, long Sent, long Late, double Megabits, string Encoder);
    public StreamState? Stream()
    {
        // When a stream object is present but its fields are missing, they read as "connecting",
        // zero counters and an empty encoder name.
        if (Status()?["stream"] is not JsonObject s) return null;
        return new StreamState(s["state"]?.GetValue<string>() ?? "connecting", s["reason"]?.GetValue<string>(), s["sent"]?.GetValue<long>() ?? 0, s["late"]?.GetValue<long>() ?? 0, s["megabitsPerSecond"]?.GetValue<double>() ?? 0, s["encoder"]?.GetValue<string>() ?? "");
    }

    /// <summary>A device the engine can open as an output — its stable id, its name and its Windows default flag.</summary>
    /// <param name="Id">Stable cpal <c>DeviceId</c> string.</param>
    /// <param name="IsDefault">The device Windows marks default.</param>
    public sealed record SoundOutput(string Id, string Name, bool IsDefault);
    /// <summary>
    /// Web defaults match the camelCase JSON names to the record's properties without regard to
    /// case. A null answer becomes an empty list. This needs no engine, so it never touches the
    /// gate.
    /// </summary>
    public static IReadOnlyList<SoundOutput> SoundOutputs()
        => JsonSerializer.Deserialize<List<SoundOutput>>(Native.Take(Native.SoundOutputs()) ?? "[]", new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];

    /// <summary>A live INPUT the engine can open as a source — id, host name, channel count (2 for stereo line-in), Windows-default flag.</summary>
    /// <param name="Id">Stable cpal <c>DeviceId</c> string.</param>
    /// <param name="IsDefault">The device Windows marks default.</param>
    public sealed record SoundInput(string Id, string Name, int Channels, bool IsDefault);
    /// <summary>
    /// This follows the same parsing rules as SoundOutputs; the count in "channels" fills Channels.
    /// </summary>
    public static IReadOnlyList<SoundInput> SoundInputs()
        => JsonSerializer.Deserialize<List<SoundInput>>(Native.Take(Native.SoundInputs()) ?? "[]", new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];

    /// <summary>Pick where the program's sound goes: <paramref name="output"/> is one of <see cref="SoundOutputs"/>' ids; null mutes; "default" selects the system default; "offline" is passed on as is.</summary>
    public void UseSound(string? output)
    {
        // "default" and "offline" go over as bare JSON strings (quoted). Any other id is wrapped
        // as {"device": id}, and null stays null.
        var device = output switch { null => null, "default" or "offline" => JsonSerializer.Serialize(output), _ => new JsonObject { ["device"] = output }.ToJsonString() };
        Check(Locked(() => Native.EngineSound(Live, device)));
    }

    /// <summary>Whether the named clip has played through to its end; a file the engine doesn't list reads as not finished.</summary>
    public bool ClipFinished(string path)
        => Status()?["clips"] is JsonArray { } clips && clips.Any(c => c?["path"]?.GetValue<string>() == path && c["finished"]?.GetValue<bool>() == true);

    /// <summary>The SERVING clip's position, duration and flags. Null when no clip is serving.</summary>
    /// <param name="Live">A live source is serving the slot right now.</param>
    public sealed record ClipState(string Path, double Position, double Duration, bool Paused, bool Finished, bool Looping, bool HasSound, double Volume, bool Live = false);
    public ClipState? Clip()
    {
        // A missing volume reads as 1 (full), unlike the other numbers, which read as 0.
        if (Status()?["clip"] is not JsonObject c) return null;
        return new ClipState(c["path"]?.GetValue<string>() ?? "", c["position"]?.GetValue<double>() ?? 0, c["duration"]?.GetValue<double>() ?? 0,
            c["paused"]?.GetValue<bool>() ?? false, c["finished"]?.GetValue<bool>() ?? false, c["looping"]?.GetValue<bool>() ?? false,
            c["sound"]?.GetValue<bool>() ?? false, c["volume"]?.GetValue<double>() ?? 1, c["live"]?.GetValue<bool>() ?? false);
    }

    /// <summary>The engine's first problem naming one of the given words — the preview reports "ネットが見つかりません" BEFORE the operator pushes it to air; null while nothing is wrong.</summary>
    public string? ProblemWith(params string[] words)
        => Status()?["problems"] is JsonArray problems ? problems.Select(p => p?.GetValue<string>()).FirstOrDefault(p => p is not null && words.Any(p.Contains)) : null;
    /// <summary>Resume a paused clip.</summary>
    public void ClipPlay() => Check(Locked(() => Native.EngineClip(Live, "\"play\"")));
    /// <summary>Pause the serving clip.</summary>
    public void ClipPause() => Check(Locked(() => Native.EngineClip(Live, "\"pause\"")));

    /// <summary>Seek within the SERVING clip — seconds from its start.</summary>
    public void ClipSeek(double seconds) => Check(Locked(() => Native.EngineClip(Live, new JsonObject { ["seek"] = double.IsFinite(seconds) ? Math.Max(0, seconds) : 0 }.ToJsonString())));

    /// <summary>The serving clip's sound volume, clamped to 0–1.</summary>
    public void ClipVolume(double volume) => Check(Locked(() => Native.EngineClip(Live, new JsonObject { ["volume"] = double.IsFinite(volume) ? Math.Clamp(volume, 0, 1) : 1 }.ToJsonString())));

    /// <summary>
    /// This returns null when the engine has no status text. Invalid JSON throws from
    /// JsonNode.Parse instead.
    /// </summary>
    public JsonNode? Status()
    {
        var text = Native.Take(Locked(() => Native.Status(Live)));
        return text is null ? null : JsonNode.Parse(text);
    }

    public void Dispose()
    {
        // Holding the gate means Dispose waits for any call in flight. A second Dispose finds a
        // zero handle and does nothing.
        lock (gate) { if (engine != nint.Zero) { Native.EngineFree(engine); engine = nint.Zero; } }
    }

    /// <summary>
    /// One gate serializes every engine call, renders included. A Status poll therefore waits for
    /// an in-flight frame, and the reverse.
    /// </summary>
    private T Locked<T>(Func<T> call) { lock (gate) return call(); }
    private static void Check(int code)
    {
        // When the engine gives no message, the text falls back to the raw code.
        if (code != Native.Ok) throw new EngineException(Native.LastError() ?? $"엔진 오류 {code}");
    }
}

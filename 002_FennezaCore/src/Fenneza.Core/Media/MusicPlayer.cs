/*
 * Drives a native music engine through one handle opened in the constructor. Every control method
 * builds a JSON command, either a bare string or a single-key object, and sends it with
 * Native.MusicSend; any code other than Native.Ok becomes an EngineException carrying the native
 * last error. Queued tracks pick up loudness and cue values from the two delegates at the moment
 * they are queued. State polls the engine and maps its JSON reply into a MusicState. After
 * Dispose, every call that goes through Live throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Engine;

namespace Fenneza.Media;

// music.rs 를 말하는 핸들. 트랙이 된다는 건 본문을 읽는다는 것이라 카탈로그가 맡고,
// 이 클래스는 받아서 건네기만 한다.
public sealed class MusicPlayer : IDisposable
{
    /// <summary>
    /// Zero means disposed, and Live checks for that before any native call.
    /// </summary>
    private IntPtr music;

    // 트랙의 훅 구간. 본문을 읽는 카탈로그가 매길 수 있으니 생성자가 아니라 대리자로 받는다.
    public Func<string, AudioCue?> CueOf { get; set; } = _ => null;

    // 통합 라우드니스(LUFS). 읽어 둔 값이 없으면 대리자가 null 을 돌려주고 그 곡엔 붙이지 않는다.
    public Func<string, double?> LoudnessOf { get; set; } = _ => null;

    /// <summary>
    /// A handle of zero throws here, so a constructed instance always starts live.
    /// </summary>
    public MusicPlayer(string? output = null)
    {
        // 비우면(null·"default") 기본 장치.
        var opts = output switch
        {
            null or "default" => null,
            "offline" => new JsonObject { ["offline"] = true }.ToJsonString(),
            _ => new JsonObject { ["device"] = output }.ToJsonString(),
        };
        music = Native.MusicNew(opts);
        if (music == IntPtr.Zero) throw new EngineException(Native.LastError() ?? "소리 장치를 열지 못했습니다");
    }

    // 녹음기에 물려줄 핸들. 소유권은 이 클래스에 있다(MusicFree 는 하지 않는다).
    internal IntPtr Handle => Live;

    /// <summary>
    /// These are two separate sends, so if setting the queue throws, play is never sent; a negative
    /// index such as -3 is sent as 0.
    /// </summary>
    public void Play(IEnumerable<string> paths, int index = 0, bool fadeIn = true)
    {
        Send(new JsonObject { ["setQueue"] =
            new JsonObject { ["tracks"] = Tracks(paths), ["index"] = Math.Max(index, 0) } });
        Play(fadeIn);
    }

    // 멈춘 자리에서 이어간다. 재생 목록은 그대로 둔다.
    public void Play(bool fadeIn = true) => Send(new JsonObject { ["play"] = new JsonObject { ["fadeIn"] = fadeIn } });

    /// <summary>
    /// Replaces the queue exactly as Play does, without starting playback.
    /// </summary>
    public void Queue(IEnumerable<string> paths, int index = 0)
        => Send(new JsonObject { ["setQueue"] =
            new JsonObject { ["tracks"] = Tracks(paths), ["index"] = Math.Max(index, 0) } });

    public void Enqueue(string path) => Send(new JsonObject { ["enqueue"] = Track(path) });

    /// <summary>
    /// The index is passed through without clamping.
    /// </summary>
    public void Remove(int index) => Send(new JsonObject { ["remove"] = index });

    public void ClearQueue() => Send("clearQueue");

    public void Toggle() => Send("toggle");

    // 페이드아웃 뒤에 멈춘다(불연속 지점에서 튀지 않도록). 재생 목록은 그대로 둔다.
    public void Pause(bool fadeOut = true) => Send(new JsonObject { ["pause"] = new JsonObject { ["fadeOut"] = fadeOut } });

    public void Stop() => Send("stop");

    public void Next() => Send("next");

    public void Previous() => Send("previous");

    public void Seek(double seconds) => Send(new JsonObject { ["seek"] = seconds });

    public void FadeOutAll() => Send("fadeOutAll");

    public void ReleaseVamp() => Send("releaseVamp");

    /// <summary>
    /// The 1.2 value is fixed and used both when ducking starts and when it ends.
    /// </summary>
    public void Duck(bool on) => Send(new JsonObject { ["duck"] = new JsonObject { ["on"] = on, ["over"] = 1.2 } });

    /// <summary>
    /// Out-of-range levels are clamped, so 1.5 is sent as 1.0 and -0.2 as 0.0.
    /// </summary>
    public void SetVolume(double level) => Send(new JsonObject { ["volume"] = Math.Clamp(level, 0.0, 1.0) });

    /// <summary>
    /// Negative durations are sent as 0.
    /// </summary>
    public void SetFade(double seconds) => Send(new JsonObject { ["fadeDuration"] = Math.Max(seconds, 0.0) });

    public void SetCrossfade(double seconds) => Send(new JsonObject { ["crossfade"] = Math.Max(seconds, 0.0) });

    // LUFS 로 곡마다 음량을 맞춘다.
    public void SetLoudnessTarget(double? lufs) => Send(new JsonObject { ["loudnessTarget"] = lufs });

    // 한 곡의 라우드니스를 정한다.
    public void SetTrackLoudness(string path, double? lufs)
        => Send(new JsonObject { ["trackLoudness"] = new JsonObject { ["id"] = path, ["lufs"] = lufs } });

    /// <summary>
    /// The mode is sent unchecked; the ids the player offers are listed in RepeatModes.
    /// </summary>
    public void SetRepeat(string mode) => Send(new JsonObject { ["repeat"] = mode });

    // 들어온 소리를 듣는다.
    public void UseInput(string device, IReadOnlyList<int>? channels = null, double delayMs = 0) =>
        Send(new JsonObject { ["input"] = new JsonObject
        {
            ["device"] = device,
            ["channels"] = new JsonArray(((IEnumerable<int>?)channels ?? Array.Empty<int>()).Select(c => (JsonNode?)c).ToArray()),
            ["delay"] = Math.Max(delayMs, 0),
        } });

    /// <summary>
    /// A JSON null under "input" is the command that turns listening off.
    /// </summary>
    public void StopInput() => Send(new JsonObject { ["input"] = null });

    public void SetInputLevel(double level) => Send(new JsonObject { ["inputLevel"] = Math.Clamp(level, 0.0, 1.0) });

    /// <summary>
    /// A null reply or a null deserialized object gives MusicState.Empty; otherwise a missing queue
    /// becomes an empty list, a missing repeat becomes "off", input activity is whether an input
    /// object exists, and its blocks, peak and failed fields default to 0, 0 and false.
    /// </summary>
    public MusicState State()
    {
        var reply = Native.Take(Native.MusicStatus(Live));
        if (reply == null) return MusicState.Empty;
        var s = JsonSerializer.Deserialize<StatusIn>(reply, Web);
        return s == null ? MusicState.Empty
            : new MusicState(s.Queue ?? [], s.Current, s.Playing, s.Position, s.Duration, s.StartTime, s.EndTime,
                s.Vamping, s.Ducked, s.Volume, s.Repeat ?? "off", s.Failed,
                s.DeviceMissing, s.Input != null, s.InputProblem,
                s.Input?["blocks"]?.GetValue<long>() ?? 0,
                s.Input?["peak"]?.GetValue<double>() ?? 0,
                s.Input?["failed"]?.GetValue<bool>() ?? false,
                s.OutputLost, s.OutputReopened);
    }

    /// <summary>
    /// A second call returns early, so disposing twice does not free the handle twice.
    /// </summary>
    public void Dispose()
    {
        if (music == IntPtr.Zero) return;
        Native.MusicFree(music);
        music = IntPtr.Zero;
    }

    /// <summary>
    /// Each Id is a string SetRepeat can send.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Title)> RepeatModes =
    [
        ("off", "반복 없음"),
        ("one", "한 곡 반복"),
        ("all", "전체 반복"),
    ];

    /// <summary>
    /// The last four parameters have defaults, so replies that leave those fields out still
    /// deserialize.
    /// </summary>
    private sealed record StatusIn(List<string> Queue, int? Current, bool Playing, double Position, double Duration,
        double StartTime, double EndTime, bool Vamping, bool Ducked, double Volume, string? Repeat,
        string? Failed, bool DeviceMissing, JsonObject? Input = null, string? InputProblem = null,
        bool OutputLost = false, long OutputReopened = 0);

    /// <summary>
    /// Web defaults match the reply's camelCase names to these PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    // 한 곡. 카탈로그가 가진 이름·원본을 건네고, 곡마다 정해진 음량(라우드니스 가중)도 붙인다.
    private JsonObject Track(string path)
    {
        var obj = new JsonObject { ["id"] = path, ["path"] = path };
        // Non-finite values such as NaN or infinity are left out, so the track carries no
        // loudness.
        if (LoudnessOf(path) is { } l && double.IsFinite(l)) obj["loudness"] = l;
        // An empty cue is left out entirely rather than sent.
        if (CueOf(path) is { IsEmpty: false } c) obj["cue"] = c.ToJson();
        return obj;
    }

    /// <summary>
    /// Track runs once per path, so each delegate is called once for every path in the list.
    /// </summary>
    private JsonArray Tracks(IEnumerable<string> paths) => new([.. paths.Select(p => (JsonNode?)Track(p))]);

    // 트랙의 훅 구간을 고친다(주석을 쓰듯).
    public void SetCue(string path, AudioCue? cue) =>
        Send(new JsonObject { ["cue"] = new JsonObject { ["id"] = path, ["cue"] = cue?.IsEmpty == false ? cue.ToJson() : null } });

    /// <summary>
    /// Sent as its own "jump" command, separate from "seek".
    /// </summary>
    public void Jump(double seconds) => Send(new JsonObject { ["jump"] = seconds });

    /// <summary>
    /// Every native call reads the handle through here.
    /// </summary>
    private IntPtr Live => music == IntPtr.Zero ? throw new ObjectDisposedException(nameof(MusicPlayer)) : music;

    /// <summary>
    /// The word is serialized as a JSON string, so clearQueue goes out as "clearQueue" with its
    /// quotes.
    /// </summary>
    private void Send(string word) => Check(Native.MusicSend(Live, JsonSerializer.Serialize(word)));

    private void Send(JsonObject command) => Check(Native.MusicSend(Live, command.ToJsonString()));

    /// <summary>
    /// When the engine gives no error text, the message falls back to one that includes the numeric
    /// code.
    /// </summary>
    private static void Check(int code)
    {
        if (code != Native.Ok) throw new EngineException(Native.LastError() ?? $"음악 오류 {code}");
    }
}

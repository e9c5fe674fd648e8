using System.Text.Json.Nodes;
using Fenneza.Engine;

namespace Fenneza.Captions;

/// <summary>
/// What is on screen while a sermon is heard: the engine's caption, which turns the running words
/// into at most <see cref="MaxLines"/> lines that follow the speaker and clear after a silence.
/// This owns the engine's handle and keeps the last text it gave.
/// </summary>
public sealed class CaptionComposer
{
    /// <summary>
    /// Engine handle owned by this object and freed only in the finalizer.
    /// </summary>
    readonly nint caption;
    int maxCharacters = CaptionLayout.DefaultCharacters;
    int maxLines = CaptionLayout.DefaultLines;
    TimeSpan silence = TimeSpan.FromSeconds(CaptionLayout.DefaultSilence);

    public CaptionComposer()
    {
        caption = Native.CaptionNew(Config());
        if (caption == nint.Zero) throw new EngineException(Native.LastError() ?? "자막을 만들지 못했습니다");
    }

    ~CaptionComposer() => Native.CaptionFree(caption);

    /// <summary>Roughly how many characters one line holds.</summary>
    public int MaxCharactersPerLine { get => maxCharacters; set { maxCharacters = value; Configure(); } }

    /// <summary>How many lines may be on screen at once.</summary>
    public int MaxLines { get => maxLines; set { maxLines = value; Configure(); } }

    /// <summary>How long a line stays after the speaker stops.</summary>
    public TimeSpan SilenceTimeout { get => silence; set { silence = value; Configure(); } }

    /// <summary>What is on screen now.</summary>
    public string Text { get; private set; } = "";

    /// <summary>Clears the screen and forgets what was heard.</summary>
    public void Reset()
    {
        Native.CaptionReset(caption);
        Text = "";
    }

    /// <summary>Takes what was heard, final or still a guess. A guess the engine says came out of turn changes nothing.</summary>
    public void Receive(string text, bool final, DateTimeOffset now)
    {
        // A null reply is an out-of-turn guess, so Text stays as it was.
        if (Shown(Native.CaptionReceive(caption, text, final ? 1 : 0, Seconds(now))) is { } shown) Text = shown;
    }

    /// <summary>Lets the clock run; true when what is on screen changed (a silence cleared it).</summary>
    public bool Tick(DateTimeOffset now)
    {
        // No reply, or the same text, counts as no change.
        if (Shown(Native.CaptionTick(caption, Seconds(now))) is not { } shown || shown == Text) return false;
        Text = shown;
        return true;
    }

    /// <summary>
    /// Every setter sends all three settings together. A refused change throws after the field has
    /// already taken the new value.
    /// </summary>
    void Configure()
    {
        if (Native.CaptionConfigure(caption, Config()) != Native.Ok)
            throw new EngineException(Native.LastError() ?? "자막 모양을 바꾸지 못했습니다");
    }

    /// <summary>
    /// Silence goes as fractional seconds, e.g. 1.5 s is sent as 1.5.
    /// </summary>
    string Config() => new JsonObject
    {
        ["maxCharactersPerLine"] = maxCharacters,
        ["maxLines"] = maxLines,
        ["silenceSeconds"] = silence.TotalSeconds,
    }.ToJsonString();

    /// <summary>
    /// Unix time in seconds with millisecond precision, e.g. 1,700,000,000,500 ms becomes
    /// 1700000000.5.
    /// </summary>
    static double Seconds(DateTimeOffset now) => now.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>The engine's answer, <c>{"text": …}</c>, or null when it has none.</summary>
    static string? Shown(nint reply) =>
        Native.Take(reply) is { } json && JsonNode.Parse(json)?["text"] is JsonValue text ? text.GetValue<string>() : null;
}

/*
 * Wraps a native access-rule object reached through a handle. The constructor serializes the PIN,
 * the known tokens and a time into JSON, opens the handle, and reads the starting state back. Each
 * instance method sends one JSON command through that handle while holding gate, copies the
 * returned token list and closed flag into this side's fields, and raises Guessed or TokensChanged
 * only after the lock is released. The static helpers go through a separate native check that
 * needs no handle, and kept tokens are parsed here into phones by their "sha256:hash:seconds"
 * shape.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Engine;

namespace Fenneza.Remote;

/// The PIN, the phone's record, and the limit, kept together
/// by the engine.
public sealed class RemoteAccess : IDisposable
{
    /// Long enough that a guess is not quick; not long enough to
    /// trouble someone who typed it wrong.
    public static readonly TimeSpan FirstLockout = TimeSpan.FromSeconds(30);

    /// The longest wait when the same PIN is guessed again and
    /// again.
    public static readonly TimeSpan MaxLockout = TimeSpan.FromMinutes(10);

    public static readonly TimeSpan GlobalWindow = TimeSpan.FromSeconds(60);

    /// How long a sign-in is remembered without being used
    /// again.
    public static readonly TimeSpan Expiry = TimeSpan.FromDays(30);

    public const int FreeAttempts = 5;
    public const int GlobalLimit = 20;
    public const int DailyLimit = 300;
    public const int GrantsPerHour = 5;
    public const int PinLength = 6;
    public const int Kept = 32;

    /// <summary>
    /// Web defaults name members in camelCase, so the lowercase members of the anonymous commands
    /// go out unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Zero means no native object; Dispose sets it back to zero.
    /// </summary>
    private nint handle;
    /// This side's copy of the tokens the engine holds, filled at
    /// each transaction.
    private string[] tokens;
    private bool closed;

    public event Action? Guessed;

    public event Action? TokensChanged;

    private readonly object gate = new();

    /// <summary>
    /// When at is left out, the current UTC time is sent; a zero handle from the native side ends
    /// construction with the native error, or a fallback message.
    /// </summary>
    public RemoteAccess(string pin, IEnumerable<string> tokens, DateTimeOffset? at = null)
    {
        Pin = pin;
        string data = JsonSerializer.Serialize(
            new { pin, tokens, at = Seconds(at ?? DateTimeOffset.UtcNow) }, Json);
        handle = Native.RemoteAccessNew(data);
        if (handle == 0)
        {
            throw new EngineException(Native.LastError() ?? "접근 규칙을 열지 못했습니다");
        }
        // The flags from this first read are dropped, since no handler can have subscribed before
        // the constructor returns.
        this.tokens = Read(Send("state"), out _, out _);
    }

    public string Pin { get; }

    /// True once the limit has been reached.
    public bool Closed { get { lock (gate) return closed; } }
    public IReadOnlyList<string> Tokens { get { lock (gate) return tokens.ToArray(); } }

    /// <summary>
    /// Gives fractional Unix seconds, so 1500 milliseconds becomes 1.5.
    /// </summary>
    private static double Seconds(DateTimeOffset at) => at.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// A bare string command is sent as a JSON string, so "state" becomes "\"state\"", while an
    /// object becomes a JSON object such as {"revoke":"…"}; a null answer is turned into an
    /// EngineException.
    /// </summary>
    private JsonNode Send(object command)
    {
        string data = command is string text
            ? JsonSerializer.Serialize(text)
            : JsonSerializer.Serialize(command, Json);
        string? answer = Native.Take(Native.RemoteAccessSend(handle, data));
        if (answer is null)
        {
            throw new EngineException(Native.LastError() ?? "접근 규칙 오류");
        }
        return JsonNode.Parse(answer)!;
    }

    /// <summary>
    /// Sets closed as a side effect, so callers hold gate, and expects every answer to carry all
    /// four fields.
    /// </summary>
    private string[] Read(JsonNode answer, out bool changed, out bool guessed)
    {
        changed = answer["tokensChanged"]!.GetValue<bool>();
        guessed = answer["guessed"]!.GetValue<bool>();
        closed = answer["closed"]!.GetValue<bool>();
        return answer["tokens"]!.AsArray().Select(t => t!.GetValue<string>()).ToArray();
    }

    public static string NewPin() => Ask("newPin")!.GetValue<string>();
    public static bool IsValidPin(string text) => Ask("isValidPin", text)!.GetValue<bool>();
    public static string NewToken() => Ask("newToken")!.GetValue<string>();
    public static string Fingerprint(string token) => Ask("fingerprint", token)!.GetValue<string>();
    public static string Device(string address) => Ask("device", address)!.GetValue<string>();

    /// <summary>
    /// Sends a one-key object such as {"fingerprint":"abc"}, or {"newPin":null} when there is no
    /// argument, and returns only the answer member of the reply.
    /// </summary>
    private static JsonNode? Ask(string question, string? argument = null)
    {
        string? answer = Native.Take(
            Native.RemoteCheck(JsonSerializer.Serialize(
                new Dictionary<string, string?> { [question] = argument }, Json)));
        if (answer is null)
        {
            throw new EngineException(Native.LastError() ?? "접근 규칙 오류");
        }
        return JsonNode.Parse(answer)!["answer"];
    }

    /// <summary>
    /// The result is built inside the lock, but the events are raised only after it is released.
    /// </summary>
    public (Outcome outcome, string? token, int retryAfter) Login(string guess, string address, DateTimeOffset? at = null)
    {
        (Outcome, string?, int) result;
        bool changed, guessed;
        lock (gate)
        {
            var answer = Send(new { login = new { guess, address, at = Seconds(at ?? DateTimeOffset.UtcNow) } });
            tokens = Read(answer, out changed, out guessed);
            // Any outcome string other than "granted" or "tooMany" is reported as WrongPin.
            var outcome = answer["outcome"]!.GetValue<string>() switch
            {
                "granted" => Outcome.Granted,
                "tooMany" => Outcome.TooMany,
                _ => Outcome.WrongPin,
            };
            // A token comes back only when the answer holds one; retryAfter must always be
            // present.
            result = (outcome, answer["token"]?.GetValue<string>(),
                answer["retryAfter"]!.GetValue<int>());
        }
        if (guessed)
        {
            Guessed?.Invoke();
        }
        if (changed)
        {
            TokensChanged?.Invoke();
        }
        return result;
    }

    public bool IsValid(string token, DateTimeOffset? at = null)
    {
        // A null or empty token is refused without asking the engine, so no event is raised.
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }
        bool changed, guessed;
        bool result;
        lock (gate)
        {
            var answer = Send(new { check = new { token, at = Seconds(at ?? DateTimeOffset.UtcNow) } });
            tokens = Read(answer, out changed, out guessed);
            result = answer["valid"]!.GetValue<bool>();
        }
        if (changed)
        {
            TokensChanged?.Invoke();
        }
        return result;
    }

    internal nint Handle => handle;

    /// <summary>
    /// The token list is read again from the handle with "state", and which events are raised
    /// follows the flags passed in.
    /// </summary>
    internal void ChangedByServer(string[] kept, bool changed, bool guessed)
    {
        lock (gate)
        {
            tokens = Read(Send("state"), out _, out _);
        }
        if (guessed)
        {
            Guessed?.Invoke();
        }
        if (changed)
        {
            TokensChanged?.Invoke();
        }
    }

    /// <summary>
    /// Returns the engine's revoked flag; TokensChanged is raised only when the engine reports that
    /// the list changed.
    /// </summary>
    public bool Revoke(string token)
    {
        bool changed, guessed;
        bool revoked;
        lock (gate)
        {
            var answer = Send(new { revoke = token });
            tokens = Read(answer, out changed, out guessed);
            revoked = answer["revoked"]!.GetValue<bool>();
        }
        if (changed)
        {
            TokensChanged?.Invoke();
        }
        return revoked;
    }

    /// <summary>
    /// The same as Revoke, but the entry is named by its fingerprint rather than by the token
    /// itself.
    /// </summary>
    public bool RevokeKept(string fingerprint)
    {
        bool changed, guessed;
        bool revoked;
        lock (gate)
        {
            var answer = Send(new { revokeKept = fingerprint });
            tokens = Read(answer, out changed, out guessed);
            revoked = answer["revoked"]!.GetValue<bool>();
        }
        if (changed)
        {
            TokensChanged?.Invoke();
        }
        return revoked;
    }

    /// The kept tokens read as phones, newest first.
    public IReadOnlyList<KeptPhone> Phones
    {
        get
        {
            var list = new List<KeptPhone>();
            // Entries that do not parse as phones are dropped before sorting, so the list can be
            // shorter than Tokens.
            list.AddRange(Tokens.Select(Parse).OfType<KeptPhone>()
                .OrderByDescending(p => p.LastUsed));
            return new ReadOnlyCollection<KeptPhone>(list);
        }
    }

    /// <summary>
    /// The pattern needs exactly three colon-separated parts, "sha256", a 64-character hash and
    /// whole seconds; "sha256:&lt;64 chars&gt;:60" gives LastUsed sixty seconds after the Unix
    /// epoch, and anything else gives null.
    /// </summary>
    public static KeptPhone? Parse(string kept)
    {
        var parts = kept.Split(':');
        if (parts is not ["sha256", { Length: 64 } hash, var seconds]
            || !long.TryParse(seconds, out var when))
        {
            return null;
        }
        return new KeptPhone(hash, DateTimeOffset.FromUnixTimeSeconds(when));
    }

    public sealed record KeptPhone(string Fingerprint, DateTimeOffset LastUsed);

    public static string DeviceName(string? userAgent, string? given)
    {
        // A given name that is only spaces trims to empty and falls through to the user agent.
        string? chosen = given?.Trim();
        if (!string.IsNullOrEmpty(chosen))
        {
            // A given name longer than 40 characters is cut to its first 40.
            return chosen.Length <= 40 ? chosen : chosen[..40];
        }
        string agent = userAgent ?? "";
        // The first match wins, so the order of the checks decides the label when an agent
        // contains more than one name.
        return agent.Contains("iPad") ? "iPad (브라우저)"
            : agent.Contains("iPhone") ? "iPhone (브라우저)"
            : agent.Contains("Android") ? "안드로이드 (브라우저)" : "브라우저";
    }

    public void ForgetAll()
    {
        lock (gate)
        {
            tokens = Read(Send("forgetAll"), out _, out _);
        }
        // Raised every time, without looking at any changed flag.
        TokensChanged?.Invoke();
    }

    public void Dispose()
    {
        // Taking gate means the handle is not freed while a command from another thread is still
        // being sent through it.
        lock (gate)
        {
            Native.RemoteAccessFree(handle);
            handle = 0;
        }
    }

    public enum Outcome { Granted, WrongPin, TooMany }
}

/// <summary>
/// A copy of Ask that takes a required argument and falls back to a different error message.
/// </summary>
internal static class RemoteRules
{
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    public static JsonNode? Ask(string question, string argument)
    {
        string? answer = Native.Take(
            Native.RemoteCheck(JsonSerializer.Serialize(
                new Dictionary<string, string?> { [question] = argument }, Json)));
        if (answer is null)
        {
            throw new EngineException(Native.LastError() ?? "요청 규칙 오류");
        }
        return JsonNode.Parse(answer)!["answer"];
    }
}

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Fenneza.Storage;

namespace Fenneza.Media;

/// <summary>
/// Per file under <c>audio/</c>: the title &amp; artist a card means, an optional note, and
/// the simple mix — how loud the recording sits (measured once and cached) &amp; where it’s
/// worth coming in. Kept in its own file so the cards never carry it.
/// </summary>
public sealed class AudioDetails
{
    public sealed class Details
    {
        public string? Title { get; set; }
        public string? Artist { get; set; }
        public string Note { get; set; } = "";

        /// <summary>Where this recording starts/ends/fades etc.; see <see cref="AudioCue"/>.</summary>
        public AudioCue? Cue { get; set; }

        /// <summary>Integrated loudness in LUFS — <c>null</c> until measured (or after
        /// a re-encode invalidates it).</summary>
        public double? Loudness { get; set; }

        /// <summary>Anything else, kept verbatim across saves.</summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? Rest { get; set; }
    }

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly SafeJsonFile file;
    private readonly Dictionary<string, Details> entries;

    public AudioDetails(string path)
    {
        file = new SafeJsonFile(path);
        entries = new Dictionary<string, Details>(
            file.Load<Dictionary<string, Details>>(Json, "음악 정보") ?? new(),
            StringComparer.OrdinalIgnoreCase);
    }

    public string? Problem => file.Problem;

    public AudioCue? CueOf(string path) =>
        entries.TryGetValue(path, out var a) ? a.Cue : null;

    public double? LoudnessOf(string path) =>
        entries.TryGetValue(path, out var a) ? a.Loudness : null;

    /// <summary>Sets the cue (null/empty removes it) and saves. False when unchanged
    /// or unwritable.</summary>
    public bool SetCue(string path, AudioCue? cue)
    {
        var next = cue is { IsEmpty: false } ? cue : null;
        if (CueOf(path) is not { } current
            ? next is null
            : next is not null && Same(current, next))
            return false;
        Entry(path).Cue = next;
        return Save();
    }

    public bool SetLoudness(string path, double loudness)
    {
        if (LoudnessOf(path) == loudness) return false;
        Entry(path).Loudness = loudness;
        return Save();
    }

    /// <summary>The given <c>(from, to)</c> pairs have moved; follow them. One save for what
    /// the whole move touched.</summary>
    public void Repoint(IReadOnlyList<(string From, string To)> moves)
    {
        var moved = false;
        foreach (var (from, to) in moves)
        {
            if (!entries.Remove(from, out var details)) continue;
            entries[to] = details;
            moved = true;
        }
        if (moved) Save();
    }

    /// <summary>Whether the two cues mean the same thing — they round-trip one JSON shape,
    /// so saving an unchanged settle doesn’t rewrite the file.</summary>
    private static bool Same(AudioCue a, AudioCue b) =>
        a.ToJson().ToJsonString() == b.ToJson().ToJsonString();

    private Details Entry(string path)
    {
        if (!entries.TryGetValue(path, out var a))
        {
            a = new Details { Title = Path.GetFileNameWithoutExtension(path) };
            entries[path] = a;
        }
        return a;
    }

    private bool Save() => !file.ReadOnly && file.Save(entries, Json);
}

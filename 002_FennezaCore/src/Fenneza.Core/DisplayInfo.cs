namespace Fenneza;

/// <summary>One attached screen. <see cref="Find"/> is pure, so an unplugged screen gives an explicit
/// "not found" instead of silently landing somewhere else.</summary>
public sealed record DisplayInfo(
    string Device,      // \\.\DISPLAY4 — stable for as long as it stays plugged in
    int X, int Y,       // virtual-desktop coordinates, may be negative
    int Width, int Height,
    bool IsPrimary,
    int Number,         // 1-based, matching what Windows' own display settings show
    string Key = "",    // stable across reboots and USB rearrangement — Device is neither
    string Name = "")   // monitor's own product name, from the EDID
{
    // "DISPLAY#ABC1234#5&1a2b3c" → "ABC1234". The middle segment is the monitor's model; the last one
    // changes with the port it hangs off, so the model is all we can trust to be unchanged.
    public string Model { get { string[] p = Key.Split('#'); return p.Length > 2 ? p[1] : ""; } }

    public string Label => $"화면 {Number}{(Name.Length > 0 ? " · " + Name : "")} · {Width}×{Height}{(IsPrimary ? " (주 화면)" : "")}";

    /// <summary>The screen that was saved if it's still there, else null.</summary>
    public static DisplayInfo? Find(IEnumerable<DisplayInfo> attached, string key, string device)
    {
        // Materialized once because the sequence is searched up to three times below, and a lazy
        // source would otherwise be enumerated again each time.
        var attachedList = attached.ToList();

        // Nothing saved yet (fresh install) is not the same thing as "it fell back to the primary".
        if (string.IsNullOrEmpty(key))
            return string.IsNullOrEmpty(device)
                ? null
                : attachedList.FirstOrDefault(d => d.Device == device);

        // An exact Key match always wins, so the model fallback only runs when this screen's
        // port-specific key is gone.
        if (attachedList.FirstOrDefault(d => d.Key == key) is { } exact) return exact;

        // Different USB port makes Windows hand out a new device name for the same monitor. Matching on the model alone
        // is allowed only when exactly one screen has it — two identical monitors on a dock are ambiguous and
        // no answer is the *safe* one there.
        var model = key.Split('#') is { Length: > 2 } p ? p[1] : "";
        // A key with fewer than three '#' segments has no model and gives null. Zero or two-plus
        // screens with that model also give null.
        return model.Length > 0
            ? (attachedList.Where(d => d.Model == model).ToList() is [var only] ? only : null)
            : null;
    }
}

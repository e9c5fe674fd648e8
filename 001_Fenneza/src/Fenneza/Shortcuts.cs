using System.Windows.Input;

namespace Fenneza;

/// <summary>What a shortcut key does.</summary>
public enum ShortcutAction
{
    Advance,
    Retreat,
    Blackout,
    ClearAll,
    ClearText,
    ToggleTranslation,
    MusicDuck,
    MusicFadeOut,
    DeleteSong,
    DeleteSlides,
    CopySlides,
    PasteSlides,
}

/// <summary>
/// The keyboard map: the built-in keys, with the operator's own choices (settings "shortcuts":
/// action name → keys like "Ctrl+B", several joined by ",", empty for none) in their place.
/// </summary>
public sealed class Shortcuts
{
    /// <summary>The keys each action has until the operator changes them.</summary>
    public static readonly IReadOnlyDictionary<ShortcutAction, string> Defaults = new Dictionary<ShortcutAction, string>
    {
        [ShortcutAction.Advance] = "Right, Down, PageDown, Space",
        [ShortcutAction.Retreat] = "Left, Up, PageUp",
        [ShortcutAction.Blackout] = "B, Ctrl+B",
        [ShortcutAction.ClearAll] = "F1",
        [ShortcutAction.ClearText] = "F2",
        [ShortcutAction.ToggleTranslation] = "Ctrl+T",
        [ShortcutAction.MusicDuck] = "Ctrl+M",
        [ShortcutAction.MusicFadeOut] = "Ctrl+Shift+M",
        [ShortcutAction.DeleteSong] = "Ctrl+Delete",
        [ShortcutAction.DeleteSlides] = "Delete",
        [ShortcutAction.CopySlides] = "Ctrl+C",
        [ShortcutAction.PasteSlides] = "Ctrl+V",
    };

    private readonly Dictionary<(Key, ModifierKeys), ShortcutAction> map = new();

    public Shortcuts(Dictionary<string, string> overrides)
    {
        foreach (var (action, keys) in Defaults)
        {
            var text = overrides.TryGetValue(action.ToString(), out var own) ? own : keys;
            foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (Parse(part) is { } chord) map.TryAdd(chord, action);
            }
        }
    }

    /// <summary>The action on this key, or null.</summary>
    public ShortcutAction? ActionFor(Key key, ModifierKeys modifiers) =>
        map.TryGetValue((key, modifiers), out var action) ? action : null;

    /// <summary>The keys an action has, as written in settings.</summary>
    public static string KeysOf(ShortcutAction action, Dictionary<string, string> overrides) =>
        overrides.TryGetValue(action.ToString(), out var own) ? own : Defaults[action];

    /// <summary>"Ctrl+Shift+M" → (M, Control|Shift); null when it is not a key.</summary>
    public static (Key, ModifierKeys)? Parse(string text)
    {
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = ModifierKeys.None;
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= ModifierKeys.Control; break;
                case "shift": modifiers |= ModifierKeys.Shift; break;
                case "alt": modifiers |= ModifierKeys.Alt; break;
                case "win" or "windows": modifiers |= ModifierKeys.Windows; break;
                default: return null;
            }
        }
        var name = parts[^1] is [>= '0' and <= '9'] ? "D" + parts[^1] : parts[^1]; // "1" is Key.D1, not (Key)1
        return Enum.TryParse<Key>(name, true, out var key) && key != Key.None ? (key, modifiers) : null;
    }
}

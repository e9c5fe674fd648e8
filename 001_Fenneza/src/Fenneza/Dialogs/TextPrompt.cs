using System.Windows;

namespace Fenneza;

/// <summary><see cref="PromptWindow"/> asked as the playlist menu asks it: whether it was
/// answered, and the text.</summary>
static class TextPrompt
{
    public static (bool Ok, string Text) Ask(Window owner, string title, string label, string? initial, bool big = false) =>
        PromptWindow.Ask(owner, title, label, initial ?? "", big) is { } text ? (true, text) : (false, "");
}

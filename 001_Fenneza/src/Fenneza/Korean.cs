using System.Windows.Controls;
using Fenneza.Text;

namespace Fenneza;

/// Korean text on screen.
internal static class Korean
{
    /// Shows the text with words kept whole when the line wraps.
    public static void SetText(TextBlock block, string text) => block.Text = KoreanText.KeepAll(text);
}

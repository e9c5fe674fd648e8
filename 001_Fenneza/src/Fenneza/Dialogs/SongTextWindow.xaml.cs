using System.Windows;
using System.Windows.Input;
using Fenneza.Library;
using Fenneza.Text;

namespace Fenneza;

/// <summary>A song's whole lyric text in one textarea, edited the way a sheet is edited by hand
/// instead of beat by beat. Cancel keeps everything as it was; applying hands the edited text
/// to the song, and a problem it reports is shown instead of closing. No spell checking: the
/// song mixes two languages.
/// </summary>
public partial class SongTextWindow : Window
{
    public SongTextWindow(string title, string text, Func<string, string?> apply)
    {
        InitializeComponent();
        Heading.Text = "가사 전체 편집 — " + title;
        original = text.Replace("\n", "\r\n"); // the boxes normalize to CRLF on every edit — compare alike
        Lyrics.Text = original;
        this.apply = apply;
        Loaded += (_, _) => Lyrics.Focus();
    }

    private void OnLyricsChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
        Apply.IsEnabled = Lyrics.Text != original;

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (MainWindow.RealKey(e) == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            if (Apply.IsEnabled)
            {
                OnApply(sender, e); // saves only — leaving is Esc's job, like the boxes' own ↩
            }
        }
    }

    private readonly string original;
    private readonly Func<string, string?> apply;

    private void OnApply(object sender, RoutedEventArgs e)
    {
        var problem = apply(Lyrics.Text);
        if (problem != null)
        {
            Problem.Text = KoreanText.KeepAll(problem);
            return;
        }

        DialogResult = true;
    }
}

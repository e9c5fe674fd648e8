/*
 * Asks one question in a modal dialog and returns the answer. Ask sets the owner and blocks in
 * ShowDialog; only the true DialogResult set by OnOk yields the field's text, and any other close
 * gives null.
 */
namespace Fenneza;

using System.Windows;
using Fenneza.Text;

/// <summary>A modal one-field dialog.</summary>
public partial class PromptWindow : Window {
    private PromptWindow(string title, string question, string text, bool lines) {
        InitializeComponent();
        Title = title;
        Question.Text = KoreanText.KeepAll(question);
        Answer.Text = text;
        if (lines) {
            Answer.AcceptsReturn = true;
            Answer.TextWrapping = TextWrapping.Wrap;
            Answer.Height = 110;
        }
        // Focus waits for Loaded so the field can take it, and selecting all lets typing replace
        // the prefilled text.
        Loaded += (_, _) => {
            Answer.Focus();
            Answer.SelectAll();
        };
    }

    /// <summary>null 이면 취소 — 호출부는 빈 문자열과 구별해야 한다.</summary>
    public static string? Ask(Window owner, string title, string question, string text = "",
        bool lines = false)
    {
        var dialog = new PromptWindow(title, question, text, lines) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.Answer.Text : null;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}

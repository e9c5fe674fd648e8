using System.Windows;
using System.Windows.Controls;
using Fenneza.Library;
using Kind = Fenneza.Library.EventProgram.Kind;
using Fenneza.Text;

namespace Fenneza;

/// <summary>
/// A 식순: an order of service, made into a title slide and one slide per item, with a playlist
/// of the same name.
/// </summary>
public partial class EventProgramWindow : Window
{
    public EventProgramWindow()
    {
        InitializeComponent();
        Hint.Text = KoreanText.KeepAll("제목 슬라이드와 순서마다 한 장씩, 같은 이름의 플레이리스트도 만듭니다.");
        Kinds.ItemsSource = Fenneza.Library.EventProgram.Kinds;
        Kinds.SelectedIndex = 0;
        Loaded += (_, _) => EventTitle.Focus();
    }

    /// The title typed in, or else the chosen kind's label.
    public string ResolvedTitle
    {
        get
        {
            var given = EventTitle.Text.Trim();
            // A blank or all-space title falls back to the chosen kind's label, and to "식순" when
            // no kind is chosen.
            return given.Length > 0 ? given : (Kinds.SelectedItem as Kind)?.Label ?? "식순";
        }
    }

    /// The items on the list, as the library reads them.
    public IReadOnlyList<string> Items => Fenneza.Library.EventProgram.Items(Lines.Text.Replace("\r\n", "\n"));

    /// Fills the list with the chosen kind's items.
    private void OnKindChosen(object sender, SelectionChangedEventArgs e)
    {
        if (Kinds.SelectedItem is Kind kind)
        {
            // Items are joined with CRLF so the box shows one per line. Items turns CRLF back into
            // LF before the library reads them.
            Lines.Text = string.Join("\r\n", kind.Items);
        }
    }

    /// The button waits for at least one item.
    private void OnLinesChanged(object sender, TextChangedEventArgs e) => Make.IsEnabled = Items.Count > 0;

    /// <summary>
    /// With no items, this sets DialogResult to false, so the window closes as cancelled.
    /// </summary>
    private void OnMake(object sender, RoutedEventArgs e) => DialogResult = Items.Count > 0;
}

using System.Windows;
using System.Windows.Controls;
using Fenneza.Captions;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Text;

namespace Fenneza;

/// <summary>노래의 저작권 표기를 손보는 창.</summary>
public partial class CopyrightWindow : Window
{
    public CopyrightWindow(string title, Copyright? copyright, LiveSession.CreditPlacement placement)
    {
        InitializeComponent();
        Heading.Text = "저작권 — " + title;
        Author.Text = copyright?.Author ?? "";
        Year.Text = copyright?.CopyrightYear ?? "";
        Publisher.Text = copyright?.Publisher ?? "";
        Number.Text = copyright?.SongNumber ?? "";
        // The enum's numeric value selects the item, so the item order must follow the enum's
        // order.
        Placement.SelectedIndex = (int)placement;
        Loaded += (_, _) => Author.Focus();
    }

    public Copyright Edited => new(Author.Text, Year.Text, Publisher.Text, Number.Text);

    /// <summary>
    /// When nothing is selected, the index is -1, which falls back to the first placement.
    /// </summary>
    public LiveSession.CreditPlacement Chosen => (LiveSession.CreditPlacement)Math.Max(Placement.SelectedIndex, 0);

    /// <summary>
    /// The preview is cleared whenever Line() yields null.
    /// </summary>
    void OnTyped(object sender, TextChangedEventArgs e)
        => Line.Text = Edited.Line() is { } line ? KoreanText.KeepAll("화면: " + line) : "";

    void OnSave(object sender, RoutedEventArgs e) => DialogResult = true;
}

/*
 * A start dialog that records in Chosen which button closed it. Closing it any other way leaves
 * Chosen at its default, Nothing.
 */
using System.Windows;

namespace Fenneza;

public partial class WelcomeWindow : Window
{
    public enum Next
    {
        /// Closed without a choice.
        Nothing,
        NewSong,
        Import,
        Tour,
    }

    public Next Chosen { get; private set; }

    public WelcomeWindow() => InitializeComponent();

    private void OnNewSong(object sender, RoutedEventArgs e) { Chosen = Next.NewSong; Close(); }
    private void OnImport(object sender, RoutedEventArgs e)  { Chosen = Next.Import;  Close(); }
    private void OnTour(object sender, RoutedEventArgs e)    { Chosen = Next.Tour;    Close(); }
    /// <summary>
    /// Closes without setting Chosen, so the caller sees Nothing.
    /// </summary>
    private void OnStart(object sender, RoutedEventArgs e)   => Close();
}

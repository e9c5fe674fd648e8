using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Fenneza;

/// What the main window reads of any live output, whichever thread draws it.
internal interface IOutput
{
    DisplayInfo? Display { get; }
    bool IsLost { get; }
    bool IsAside { get; }
}

/// One window that shows a live picture: full screen without a frame on its
/// display, or an ordinary window when it has none (a trial window, the share
/// window). The picture is the bitmap its painter writes; the window only shows it.
internal sealed class OutputWindow : Window
{
    private readonly bool aside;
    private DisplayInfo? display;

    /// `aside`: the window may step aside (the program and stage screens) so
    /// another program can be shown on that display while it stays open.
    public OutputWindow(DisplayInfo? display, ImageSource picture, string title, bool aside)
    {
        this.display = display;
        this.aside = aside;
        Title = title;
        Background = Brushes.Black;
        Picture = new Image { Source = picture, Stretch = Stretch.Uniform };
        Content = Picture;
        if (display is null)
        {
            Width = 960;
            Height = 540;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        else
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;            // the operator's keys stay on the main window
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = display.X;
            Top = display.Y;
            SourceInitialized += (_, _) => Place();
        }
    }

    /// The picture as shown.
    public Image Picture { get; }

    public void ShowPicture(ImageSource picture) => Picture.Source = picture;

    /// The colour behind a picture with see-through parts (the broadcast key).
    public void SetBackdrop(Color color) => Background = new SolidColorBrush(color);

    /// The same window onto another display, or back onto its own when that returns.
    public void MoveTo(DisplayInfo to)
    {
        display = to;
        Place();
        Show();
    }

    /// The display went away: the window is hidden so Windows does not throw it
    /// onto the operator's screen, and comes back with `MoveTo`.
    public void Lose() => Hide();

    public void StepAside(bool on)
    {
        if (!aside) return;
        if (on) Hide();
        else
        {
            Place();
            Show();
        }
    }

    /// Covers the whole display, in its own pixels.
    private void Place()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (display is { } d && handle != IntPtr.Zero)
            Displays.Move(handle, d.X, d.Y, d.Width, d.Height);
    }
}

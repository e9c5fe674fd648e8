using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Fenneza;

// The close box, minimize and maximize belong to Windows, not to Fenneza, so a light frame
// sat above a dark window. DWMWA_USE_IMMERSIVE_DARK_MODE together with the caption and text
// colour attributes paints the title bar to match the window.
internal static class DarkTitleBar
{
    private const int UseImmersiveDarkMode = 20;
    private const int CaptionColor = 35, TextColor = 36;
    /// <summary>
    /// DWM reads colours as 0x00BBGGRR; these greys read the same in either byte order.
    /// </summary>
    private const int Surface = 0x1E1E1E;                 // BGR(0x1E1E1E)
    private const int Toolbar = 0x3A3A3A;                 // BGR(0x3A3A3A) — same band as the toolbar and status bar
    private const int Text = 0xF2F2F2;                    // BGR(0xF2F2F2) — title text

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    // One class handler paints every window as it loads.
    public static void ForEveryWindow() =>
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, (RoutedEventHandler)
            ((sender, _) => { if (sender is Window window) Apply(window); }));

    private static void Apply(Window window)
    {
        if (window.WindowStyle == WindowStyle.None) return;   // no caption, nothing to paint
        var handle = new WindowInteropHelper(window).Handle;
        // DwmSetWindowAttribute takes each value by reference, hence the locals.
        int on = 1;
        // The main window's caption takes the toolbar grey so the frame runs straight into the
        // toolbar band.
        int title = window is MainWindow ? Toolbar : Surface;
        int caption = Text;
        // The HRESULTs are discarded; a refused attribute leaves that part of the frame at its
        // default.
        _ = DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref on, sizeof(int));
        _ = DwmSetWindowAttribute(handle, CaptionColor, ref title, sizeof(int));
        _ = DwmSetWindowAttribute(handle, TextColor, ref caption, sizeof(int));
    }
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Fenneza;

/// Kind to the part of a window that does not fit.
///
/// Every dialog here is a fixed size, and a fixed size only fits the screen
/// and scale it was chosen for. One handler on the common base keeps every
/// window inside the work area of the monitor it opens on, so the title bar
/// stays reachable.
internal static class WindowFit
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public Bounds Monitor;
        public Bounds Work;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Bounds
    {
        public int Left, Top, Right, Bottom;
    }

    private const uint DefaultToNearest = 2;

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    public static void ForEveryWindow() =>
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window w)
                    Fit(w);
            }));

    /// The work area of the monitor nearest the window, in device-independent
    /// units, or null when the window has no handle or presentation source yet.
    private static Rect? WorkArea(Window window)
    {
        nint handle = new WindowInteropHelper(window).Handle;

        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (handle == nint.Zero || !GetMonitorInfo(MonitorFromWindow(handle, DefaultToNearest), ref info))
            return null;

        // Monitor pixels → device-independent units, via the presentation
        // source — the same transform the window is laid out with, so what is
        // clamped is the rectangle that will actually be drawn.
        if (PresentationSource.FromVisual(window)?.CompositionTarget is not { } target)
            return null;

        var rect = new Rect(
            target.TransformFromDevice.Transform(new Point(info.Work.Left, info.Work.Top)),
            target.TransformFromDevice.Transform(new Point(info.Work.Right, info.Work.Bottom)));
        return rect is { Width: > 0, Height: > 0 } ? rect : null;
    }

    /// Keeps the window inside its work area. With `aboveTop`, a window that
    /// runs past the bottom is first moved to sit just above that line.
    public static void KeepInside(Window window, double? aboveTop = null)
    {
        if (WorkArea(window) is not { } work)
            return;

        double width = window.ActualWidth;
        double height = window.ActualHeight;

        // When there is no room below, the window goes above the line it
        // attaches to instead.
        if (aboveTop is { } top && window.Top + height > work.Bottom)
            window.Top = top - height - 4;

        window.Left = Math.Clamp(window.Left, work.Left, Math.Max(work.Left, work.Right - width));
        window.Top  = Math.Clamp(window.Top,  work.Top,  Math.Max(work.Top,  work.Bottom - height));
    }

    private static void Fit(Window window)
    {
        // Maximised and minimised windows are placed by the system and must not 
        // be moved, and borderless ones have no title bar for this to protect.
        // The main window keeps its own handling.
        if (window.WindowStyle == WindowStyle.None
            || window.WindowState != WindowState.Normal
            || window is MainWindow
            || WorkArea(window) is not { } work)
            return;

        // At most the size of the monitor it lands on. MaxHeight, not Height:
        // a window that sizes to its content overrides Height the moment its 
        // content is measured.
        window.MinWidth  = Math.Min(window.MinWidth,  work.Width);
        window.MinHeight = Math.Min(window.MinHeight, work.Height);

        if (window.SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight)
            window.MaxHeight = Math.Min(window.MaxHeight, work.Height);
        if (window.SizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight)
            window.MaxWidth = Math.Min(window.MaxWidth, work.Width);

        double width  = Math.Min(window.ActualWidth,  work.Width);
        double height = Math.Min(window.ActualHeight, work.Height);

        // And the size itself, for a window already larger than the work area.
        if (window.ActualWidth  > work.Width)  window.Width  = work.Width;
        if (window.ActualHeight > work.Height) window.Height = work.Height;

        window.Left = Math.Clamp(window.Left, work.Left, Math.Max(work.Left, work.Right - width));
        window.Top  = Math.Clamp(window.Top,  work.Top,  Math.Max(work.Top,  work.Bottom - height));
    }
}

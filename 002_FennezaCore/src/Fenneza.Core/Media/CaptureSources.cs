/*
 * Names picture sources as strings under the frame-source prefix, parses them back, and lists the
 * windows that can be shared. The screen path is fixed. A window path carries the handle in
 * invariant digits, then a dash, then the title. A camera path carries the device name. Windows()
 * walks the top-level windows through user32 and keeps those that are visible, not minimised,
 * titled and owned by another process.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Fenneza.Engine;

namespace Fenneza.Media;

/// <summary>
/// What can be shared as a picture source — the whole screen, one program window, a camera —
/// and the <see cref="FrameSources.Prefix"/> paths that name them:
/// <c>frames:screen</c>, <c>frames:window-&lt;handle&gt;-&lt;title&gt;</c>, <c>frames:camera-&lt;name&gt;</c>.
/// </summary>
public static partial class CaptureSources
{
    const string Screen = FrameSources.Prefix + "screen";
    const string Window = FrameSources.Prefix + "window-";
    const string Camera = FrameSources.Prefix + "camera-";

    public static bool IsCapture(string? path) => IsScreenOrWindow(path) || CameraOf(path) is not null;

    public static bool IsScreenOrWindow(string? path) => path == Screen || WindowOf(path) is not null;

    public static string WindowPath(long handle, string title) => Window + handle.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + title;

    public static long? WindowOf(string? path)
    {
        if (path is null || !path.StartsWith(Window, StringComparison.Ordinal)) return null;
        var rest = path[Window.Length..];
        var dash = rest.IndexOf('-');
        // Only the text up to the first dash is read as the handle, so a title with dashes still
        // parses: for the rest "1234-Notes - Draft" the handle is 1234.
        return long.TryParse(dash < 0 ? rest : rest[..dash], out var handle) ? handle : null;
    }

    public static string CameraPath(string name) => Camera + name;

    /// <summary>
    /// A bare camera prefix with no name after it is not a camera.
    /// </summary>
    public static string? CameraOf(string? path) =>
        path is not null && path.StartsWith(Camera, StringComparison.Ordinal) && path.Length > Camera.Length ? path[Camera.Length..] : null;

    /// <summary>What to call the source on screen.</summary>
    public static string? Label(string path)
    {
        if (path == Screen) return "화면 전체";
        if (CameraOf(path) is { } camera) return camera;
        if (WindowOf(path) is null) return null;
        var rest = path[Window.Length..];
        var dash = rest.IndexOf('-');
        // Everything after the first dash is the title, so "1234-Notes - Draft" shows as "Notes -
        // Draft"; a handle with no title shows the generic word.
        return dash < 0 ? "창" : rest[(dash + 1)..];
    }

    /// <summary>The visible program windows with a title, other than this program's own.</summary>
    public static IEnumerable<ShareWindow> Windows()
    {
        var found = new List<ShareWindow>();
        var own = Environment.ProcessId;
        // Every branch of the callback returns true, so enumeration goes on through all windows.
        EnumWindows((handle, _) =>
        {
            if (!IsWindowVisible(handle) || IsIconic(handle)) return true;
            var length = GetWindowTextLengthW(handle);
            if (length == 0) return true;
            // One extra character leaves room for the terminating null GetWindowTextW writes.
            var title = new StringBuilder(length + 1);
            GetWindowTextW(handle, title, title.Capacity);
            GetWindowThreadProcessId(handle, out var process);
            if (process == own) return true;
            string program;
            // The process can be gone by the time it is looked up; its window is still listed,
            // with an empty program name.
            try { program = Process.GetProcessById((int)process).ProcessName; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { program = ""; }
            found.Add(new ShareWindow(title.ToString(), program, handle));
            return true;
        }, 0);
        return found;
    }

    delegate bool EnumWindowsProc(nint handle, nint data);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, nint data);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint handle);
    [DllImport("user32.dll")] static extern bool IsIconic(nint handle);
    [DllImport("user32.dll")] static extern int GetWindowTextLengthW(nint handle);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(nint handle, StringBuilder text, int capacity);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint handle, out uint process);
}

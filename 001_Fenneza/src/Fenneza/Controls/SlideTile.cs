using System.Windows;
using System.Windows.Media.Imaging;

namespace Fenneza;

/// <summary>Smoke test for the build's secondary windows, and a test tone.</summary>
internal static class SmokeWindows
{
    /// <summary>Opens every given window in turn, saves a picture of each into the folder and
    /// reports for each whether it opened and at what size, or why it failed.
    /// </summary>
    public static async Task<List<string>> Run(Window owner, IEnumerable<(string Name, Func<Window> Make)> windows,
                                               string folder)
    {
        var lines = new List<string>();
        foreach (var (name, make) in windows)
        {
            Window? open = null;
            try
            {
                open = make();
                open.Owner = owner;
                open.Show();
                await Task.Delay(TimeSpan.FromSeconds(2));
                Save(open, Path.Combine(folder, $"smoke-{name}.png"));
                lines.Add($"창 {name}: 열림 {open.ActualWidth:0}×{open.ActualHeight:0}");
            }
            catch (Exception error)
            {
                lines.Add($"창 {name}: 실패 · {error.GetType().Name}: {error.Message}");
                Diagnostics.AppLog.Error("smoke", error);
            }
            finally
            {
                try { open?.Close(); } catch (InvalidOperationException) { }
            }
        }
        return lines;
    }

    /// <summary>Writes a 440 Hz test tone of the given length as a 16-bit, 48 kHz stereo WAV file.</summary>
    public static void WriteTone(string path, double seconds)
    {
        var frames = (int)(48_000 * seconds);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8); writer.Write(36 + frames * 4);
        writer.Write("WAVEfmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)2);
        writer.Write(48_000); writer.Write(48_000 * 4); writer.Write((short)4); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(frames * 4);
        for (var i = 0; i < frames; i++)
        {
            var value = (short)(Math.Sin(2 * Math.PI * 440.0 * i / 48_000) * 6000);
            writer.Write(value); writer.Write(value);
        }
    }

    internal static void Save(Window window, string path)
    {
        if (window.ActualWidth < 1 || window.ActualHeight < 1)
        {
            return;
        }
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
        var bitmap = new RenderTargetBitmap(
            (int)(window.ActualWidth * dpi.DpiScaleX), (int)(window.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}

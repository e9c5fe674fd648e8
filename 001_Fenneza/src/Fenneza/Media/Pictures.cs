using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenneza.Engine;

namespace Fenneza;

/// <summary>Pictures to show small: a clip's still, a picture file shrunk.</summary>
public static class Pictures
{
    /// <summary>A clip's still at that size, filling it or fitted inside, or none when the clip gives none.</summary>
    public static BitmapSource? ClipStill(string path, int width, int height, bool fill = true)
    {
        if (VideoStills.Bgra(path, width, height, fill) is not { } bgra) return null;
        var still = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
        still.Freeze();
        return still;
    }

    /// <summary>A picture file decoded at <paramref name="width"/> wide, or none when it isn't a picture that opens.</summary>
    public static BitmapSource? Small(string path, int width)
    {
        try
        {
            var picture = new BitmapImage();
            picture.BeginInit();
            picture.UriSource = new Uri(path);
            picture.DecodePixelWidth = width;
            picture.CacheOption = BitmapCacheOption.OnLoad;
            picture.EndInit();
            picture.Freeze();
            return picture;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException
                                  or ArgumentException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }
}

/// <summary>Whether media stands upright (taller than wide).</summary>
public static class MediaShape
{
    /// <summary>Whether the picture or clip is upright; a clip the engine can't tell counts as wide.</summary>
    public static bool Upright(string path) => IfKnown(path) == true;

    /// <summary>Whether the media is upright; none when that can't be told.</summary>
    public static bool? IfKnown(string path)
    {
        if (Media.MediaStore.KindOf(path) != Media.MediaStore.Kind.Picture)
            return VideoStills.Upright(path) ? true : null;
        try
        {
            using var stream = File.OpenRead(path);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            return frame.PixelHeight > frame.PixelWidth;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UnauthorizedAccessException
                                  or ArgumentException or InvalidOperationException or FileFormatException)
        {
            return null;
        }
    }
}

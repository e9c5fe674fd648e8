namespace Fenneza.Engine;

/// <summary>Still pictures and facts about video clips.</summary>
public static class VideoStills
{
    /// <summary>The second a still is taken at unless another is asked for.</summary>
    public const double At = 1;

    /// <summary>The clip at its moment as BGRA rows (top first, rows <paramref name="width"/> × 4 wide), or none when that cannot be done.</summary>
    public static unsafe byte[]? Bgra(string path, int width, int height, bool fill, double at = At)
    {
        // A zero or negative size gives no still and never reaches the engine.
        if (width <= 0 || height <= 0) return null;
        byte[] bgra = new byte[width * height * 4];
        // The buffer stays pinned while the engine writes into it, one row every width × 4 bytes;
        // a 1920-wide still has 7680-byte rows.
        fixed (byte* pixels = bgra)
            return Native.VideoStill(path, at, (uint)width, (uint)height, fill ? 1 : 0, pixels, (nuint)(width * 4)) == Native.Ok
                ? bgra
                : null;
    }

    /// <summary>How long the clip runs, in seconds, or none when it is not a video.</summary>
    public static double? Duration(string path)
    {
        double seconds = Native.MediaDuration(path);
        // Zero or a negative length reads as not a video.
        return seconds > 0 ? seconds : null;
    }

    /// <summary>Whether the engine reports the clip as upright.</summary>
    public static bool Upright(string path) => Native.MediaUpright(path) == 1;
}

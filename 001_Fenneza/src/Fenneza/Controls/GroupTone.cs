using System.Windows.Media;

namespace Fenneza;

/// <summary>The brushes a group's colour gives a slide tile: the band around the card, the ink on it, and the tag.</summary>
public static class GroupTone
{
    /// <summary>A group without a colour of its own.</summary>
    public static readonly Brush Unset = Frozen(Color.FromRgb(0x9A, 0x9A, 0x9A));
    public static readonly Brush UnsetBadge = Frozen(Color.FromRgb(0x6E, 0x6E, 0x6E));

    /// <summary>The tones of a colour given as red, green, blue and alpha, each 0-1.</summary>
    public static (Brush Band, Brush BandInk, Brush PartBadge) For(double[] color)
    {
        if (color.Length < 3 || (color.Length == 4 && color[3] <= 0.01))
            return (Unset, Brushes.White, UnsetBadge);
        double r = color[0], g = color[1], b = color[2];
        var light = 0.299 * r + 0.587 * g + 0.114 * b > 0.6;
        return (Frozen(Color.FromRgb(Byte(r), Byte(g), Byte(b))),
                light ? Brushes.Black : Brushes.White,
                Frozen(Color.FromRgb(Byte(r * 0.75), Byte(g * 0.75), Byte(b * 0.75))));
    }

    private static byte Byte(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

namespace Fenneza.Captions;

/// <summary>
/// The broadcast chyron's words: the lyric on the air or the caption being heard, the one
/// <see cref="CaptionPriority"/> puts first when both stand, the other when it is alone.
/// </summary>
public readonly record struct BroadcastWords(string Text)
{
    public static BroadcastWords Of(string lyric, string caption, CaptionPriority priority)
    {
        lyric = lyric.Trim();
        caption = caption.Trim();
        return new(priority == CaptionPriority.Slide
            ? (lyric.Length > 0 ? lyric : caption)
            : (caption.Length > 0 ? caption : lyric));
    }
}

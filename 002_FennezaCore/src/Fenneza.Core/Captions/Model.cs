namespace Fenneza.Captions;

#region Captions

/// <summary>
/// Where the caption feature is. Failed is a real state, not a special case.
/// </summary>
public enum CaptionPhase
{
    Off,
    Starting,
    Listening,
    Failed
}

/// <summary>Which words reach the congregation.</summary>
public enum CaptionDisplay
{
    Korean,
    Both,
    TranslationOnly
}

/// <summary>The cloud provider a translation key belongs to.</summary>
public enum CloudProvider
{
    OpenAI,
    Anthropic
}

/// <summary>
/// What the lines look like and how long one waits before it goes.
/// </summary>
public static class CaptionLayout
{
    /// <summary>
    /// Each default sits inside its range: 22 characters within 14 to 36, and 2 lines within 1 to
    /// 3.
    /// </summary>
    public const int MinCharacters = 14;
    public const int MaxCharacters = 36;
    public const int DefaultCharacters = 22;

    public const int MinLines = 1;
    public const int MaxLines = 3;
    public const int DefaultLines = 2;

    /// <summary>
    /// Silence bounds are doubles, so a fractional wait fits; the default 6 lies within 3 to 15.
    /// </summary>
    public const double MinSilence = 3;
    public const double MaxSilence = 15;
    public const double DefaultSilence = 6;
}

#endregion

#region Slides

/// <summary>Below a presented stanza; above a caption waiting to break one.</summary>
public enum CaptionPriority { Slide, Caption }

#endregion

namespace Fenneza.Captions;

/// <summary>
/// One line the audience saw on screen: when it was shown, what it said, and what it read as in the
/// other language.
/// </summary>
public sealed record CaptionLine(TimeSpan Start, TimeSpan End, string Text, string? Translation = null);

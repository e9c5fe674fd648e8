namespace Fenneza.Captions;

/// <summary>One thing heard · the words and whether speech recognition has settled on them.</summary>
public abstract record Heard
{
  /// <summary>A sentence · <paramref name="Text"/> is final when <paramref name="Final"/>,
  /// otherwise it is what has been heard so far and may still change.
  /// <paramref name="SpokenAt"/> is when the sentence was spoken, when known.</summary>
  public sealed record Words (string Text, bool Final, TimeSpan? SpokenAt = null) : Heard;

  /// <summary>How loud the microphone is hearing.</summary>
  public sealed record Level (double Value) : Heard;

  /// <summary>The speaker is well behind · <paramref name="Seconds"/> of speech are not yet captioned.</summary>
  public sealed record Slow (double Seconds) : Heard;

  /// <summary>Speech recognition itself broke · <paramref name="Message"/> says what.</summary>
  public sealed record Failed (string Message) : Heard;
}

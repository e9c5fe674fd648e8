namespace Fenneza.Captions;

/// <summary>Why a translation did not come back, worded for the operator.</summary>
public sealed class TranslationFailure(string message) : Exception(message)
{
    /// <summary>The translator took longer than one line may.</summary>
    public static TranslationFailure TimedOut => new("번역이 너무 오래 걸려 건너뜀");

    /// <summary>The translator answered with something that could not be read.</summary>
    public static TranslationFailure Unreadable => new("번역 답을 읽지 못함");
}

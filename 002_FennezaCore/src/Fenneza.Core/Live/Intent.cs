namespace Fenneza.Live;

/// <summary>How bad one check's answer is.</summary>
public enum CheckSeverity
{
    /// <summary>
    /// Declared mildest first, so Failure has the highest underlying value.
    /// </summary>
    Ok,
    Warning,
    Failure
}

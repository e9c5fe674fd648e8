/*
 * Errors from the Drive client: Status holds the HTTP code when there is one, Passing marks
 * retryable failures, and DriveMismatch marks downloads that failed size or MD5 checks.
 */
namespace Fenneza.Backup;

public class DriveException : Exception
{
    public DriveException(String message, int? status, bool passing, Exception? inner)
        : base(message, inner)
    {
        Status = status;
        Passing = passing;
    }

    public DriveException(String message) : this(message, null, false, null) { }

    public int? Status { get; }
    public bool Passing { get; }
}

public sealed class DriveMismatch(String message) : DriveException(message, null, false, null);

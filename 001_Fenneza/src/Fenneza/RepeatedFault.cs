namespace Fenneza;

/// A fault that comes back frame after frame. It is said once — again only when
/// its words change or a minute has passed — and counts as lasting once frames
/// have failed for two seconds with none drawn, which is told once until a frame
/// is drawn again.
internal sealed class RepeatedFault
{
    private static readonly TimeSpan SayAgain = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Lasting = TimeSpan.FromSeconds(2);

    private string? said;
    private TimeSpan saidAt;
    private TimeSpan? failingSince;
    private bool told;

    /// One failed frame at `at` (the output's own clock): whether to log it and
    /// whether the output has now stopped drawing.
    public (bool Logged, bool Dead) Failed(string what, TimeSpan at)
    {
        failingSince ??= at;
        var logged = what != said || at - saidAt >= SayAgain;
        if (logged)
        {
            said = what;
            saidAt = at;
        }
        var dead = !told && at - failingSince.Value >= Lasting;
        if (dead) told = true;
        return (logged, dead);
    }

    /// A frame was drawn: the run of failures is over.
    public void Drew()
    {
        failingSince = null;
        told = false;
    }
}

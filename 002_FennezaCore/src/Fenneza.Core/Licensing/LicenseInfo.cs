namespace Fenneza.Licensing;

public sealed record LicenseInfo(
    string Id,
    string Church,
    long Issued,
    // The last instant of coverage and updates; for a subscription that is the end of
    // paid cover (§13.5), for a perpetual grant the end of its first year (§13.3).
    long UpdatesUntil,
    long? Seats,
    bool NeedsActivation,
    // The last release the grant covers (§13.2.1) — past it the protect outlasts the grant
    // (§13.5) rather than locking.
    int? Major = null,
    // Whose reply this field holds: false — covering date of a perpetual grant, true — end of
    // paid cover of a subscription (§13.5).
    bool Term = false);

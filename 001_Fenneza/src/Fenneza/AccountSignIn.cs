using System.Windows;
using Fenneza.Accounts;

namespace Fenneza;

/// <summary>
/// The website account the windows share (licence keys, Cuebook): one client, the session of this run,
/// and the sign-in window when a window needs one.
/// </summary>
internal static class AccountSignIn
{
    private static readonly HttpClient Http = new();

    public static DovetailAccount Account { get; } = new(Http);

    /// <summary>The session signed in during this run; null when signed out or lapsed.</summary>
    public static DovetailAccount.Session? Current { get; set; }

    /// <summary>The licence installed on this PC, filed under the account at sign-in.</summary>
    public static Func<string?>? InstalledKey { get; set; }

    /// <summary>Shows the sign-in window with the reason; true once a session is open.</summary>
    public static async Task<bool> Ask(Window owner, string reason)
    {
        var window = new AccountWindow(Account, reason) { Owner = owner };
        if (window.ShowDialog() != true || window.Session is not { } session) return false;
        Current = session;
        if (InstalledKey?.Invoke() is { Length: > 0 } block) await Account.Attach(session, block);
        return true;
    }
}

using System.Windows;
using SelveNex.Accounts;

namespace SelveNex.Shell;

/// <summary>
/// Before database saving is turned on or resumed: signs in to the account, then authorizes
/// database capture for it, each dialog only when its step is still missing.
/// </summary>
internal static class DatabaseArchiveAuthorization
{
    /// <summary>
    /// True when capture access is held for the signed-in account. False when sign-in or
    /// authorization is unavailable or was not completed, or when isCurrent says the caller's
    /// window or selection has moved on. The stored access is read again after each dialog rather
    /// than trusting the dialog's result.
    /// </summary>
    internal static async Task<bool> EnsureAsync(
        Window owner,
        IMailAccountSession? account,
        IMailCaptureAuthorizationSession? capture,
        Func<bool> isCurrent,
        CancellationToken token,
        Func<MailSignInWindow, bool?> present)
    {
        if (account is null || capture is null || !account.IsEnabled) return false;
        if (account.Profile is null)
        {
            present(new MailSignInWindow(account) { Owner = owner });
            if (!isCurrent()) return false;
        }
        if (account.Profile is not { } identity) return false;
        if (await capture.GetAccessAsync(identity.Subject, token) is not null) return isCurrent();
        if (!isCurrent()) return false;
        present(new MailSignInWindow(capture, identity.Subject, identity.Email) { Owner = owner });
        if (!isCurrent()) return false;
        return await capture.GetAccessAsync(identity.Subject, token) is not null && isCurrent();
    }
}

/*
 * Adapts a capture authorization to the account-session contract. A password sign-in authorizes
 * capture for one fixed subject, reads the access back, and fills Profile only when that access
 * names the same subject. Other sign-in paths are unsupported, and sign-out, cancel and dispose do
 * nothing.
 */
namespace SelveNex.Accounts;
using System.Security;

internal sealed class CaptureAuthorizationDialogSession(
    IMailCaptureAuthorizationSession capture,
    string expectedSubject, string accountEmail) : IMailAccountSession
{
    public bool IsEnabled => true;
    public bool IsBusy { get; private set; }
    public MailAccountProfile? Profile { get; private set; }
    public string? Notice { get; private set; }
    public event EventHandler? Changed;
    public async Task SignInWithPasswordAsync(string userId, SecureString password, CancellationToken cancellationToken = default)
    {
        // Changed fires before and after the attempt, so listeners see IsBusy turn true and then
        // false even when authorization throws; on failure Profile keeps its previous value.
        IsBusy = true; Notice = null; Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            await capture.AuthorizeAsync(userId, password, expectedSubject, cancellationToken);
            var access = await capture.GetAccessAsync(expectedSubject, cancellationToken);
            if (access is null || access.Subject != expectedSubject)
                throw new MailSignInException("Database authorization did not finish. Please try again.");
            Profile = new MailAccountProfile(expectedSubject, accountEmail, "Database storage");
        }
        finally { IsBusy = false; Changed?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>
    /// Throws at the call itself rather than returning a faulted task.
    /// </summary>
    public Task SignInAsync(bool createAccount = false, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task ResumeAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task SignOutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void Cancel() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/*
 * Stands in as a disabled session. It reports no profile and no activity, and every sign-in path
 * fails with a MailSignInException.
 */
namespace SelveNex.Accounts;
using System.Security;

internal sealed class PreviewMailAccountSession : IMailAccountSession
{
    public bool IsEnabled => false;
    public bool IsBusy => false;
    public MailAccountProfile? Profile => null;
    public string? Notice => null;
    /// <summary>
    /// Empty accessors drop subscriptions, since state never changes and Changed is never raised.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }
    public Task SignInAsync(bool createAccount = false, CancellationToken cancellationToken = default) => Unavailable();
    public Task SignInWithPasswordAsync(string userId, SecureString password, CancellationToken cancellationToken = default) => Unavailable();
    public Task ResumeAsync(CancellationToken cancellationToken = default) => Unavailable();
    public Task SignOutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void Cancel() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Returned as a faulted task, so the error surfaces when the caller awaits, not at the call.
    /// </summary>
    private static Task Unavailable()
        => Task.FromException(new MailSignInException("Shared sign-in is not enabled in this preview."));
}

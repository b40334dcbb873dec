using System.Security;
using SelveNex.Accounts;

namespace SelveNex.Shell;

/// <summary>
/// Password sign-in that authorizes AI responses for the signed-in account, shown by
/// MailSignInWindow; the responder counterpart of CaptureAuthorizationDialogSession.
/// </summary>
internal sealed class ResponderAuthorizationDialogSession(
    IMailResponderAuthorizationSession responder,
    string expectedSubject, string accountEmail) : IMailAccountSession
{
    public bool IsEnabled => true;
    public bool IsBusy { get; private set; }
    public MailAccountProfile? Profile { get; private set; }
    public string? Notice { get; private set; }
    public event EventHandler? Changed;
    public async Task SignInWithPasswordAsync(string userId, SecureString password, CancellationToken cancellationToken = default)
    {
        IsBusy = true; Notice = null; Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            await responder.AuthorizeAsync(userId, password, expectedSubject, cancellationToken);
            // Only stored access for the same subject counts as authorized.
            var access = await responder.GetAccessAsync(expectedSubject, cancellationToken);
            if (access is null || access.Subject != expectedSubject)
                throw new MailSignInException("AI authorization did not finish. Please try again.");
            Profile = new MailAccountProfile(expectedSubject, accountEmail, "AI responses");
        }
        finally { IsBusy = false; Changed?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>Only password authorization is offered here.</summary>
    public Task SignInAsync(bool createAccount = false, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task ResumeAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task SignOutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void Cancel() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

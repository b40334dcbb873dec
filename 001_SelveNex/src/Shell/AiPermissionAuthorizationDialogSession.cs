/*
 * Adapts a responder or rules authorization session to the IMailAccountSession shape the sign-in
 * window drives. The two convenience constructors bind the expected subject into the authorize
 * call and into a check that reads stored access back. SignInWithPasswordAsync raises Changed when
 * work starts and again when it ends. It sets Profile, labelled with the permission name, only
 * when the stored access subject equals the expected one. The other session members either do
 * nothing or throw NotSupportedException.
 */
using System.Security;
using SelveNex.Accounts;

namespace SelveNex.Shell;

/// <summary>
/// Password sign-in that authorizes an AI permission (responses or rule assistance) for the
/// signed-in account, shown by MailSignInWindow; the counterpart of
/// CaptureAuthorizationDialogSession.
/// </summary>
internal sealed class AiPermissionAuthorizationDialogSession(
    Func<string, SecureString, CancellationToken, Task> authorize,
    Func<CancellationToken, Task<string?>> accessSubject,
    string expectedSubject, string accountEmail, string permission) : IMailAccountSession
{
    /// <summary>
    /// Missing stored access yields a null subject, which fails the check after authorizing.
    /// </summary>
    internal AiPermissionAuthorizationDialogSession(IMailResponderAuthorizationSession responder, string expectedSubject, string accountEmail)
        : this((userId, password, token) => responder.AuthorizeAsync(userId, password, expectedSubject, token),
            async token => (await responder.GetAccessAsync(expectedSubject, token))?.Subject,
            expectedSubject, accountEmail, "AI responses")
    {
    }

    internal AiPermissionAuthorizationDialogSession(IMailRulesAuthorizationSession rules, string expectedSubject, string accountEmail)
        : this((userId, password, token) => rules.AuthorizeAsync(userId, password, expectedSubject, token),
            async token => (await rules.GetAccessAsync(expectedSubject, token))?.Subject,
            expectedSubject, accountEmail, "AI rule assistance")
    {
    }

    public bool IsEnabled => true;
    public bool IsBusy { get; private set; }
    public MailAccountProfile? Profile { get; private set; }
    public string? Notice { get; private set; }
    public event EventHandler? Changed;
    public async Task SignInWithPasswordAsync(string userId, SecureString password, CancellationToken cancellationToken = default)
    {
        // Changed fires with IsBusy true so the window can show progress before the await.
        IsBusy = true; Notice = null; Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            // A failing authorize call propagates; Profile is left as it was, and finally still
            // clears IsBusy.
            await authorize(userId, password, cancellationToken);
            // Only stored access for the same subject counts as authorized.
            if (await accessSubject(cancellationToken) != expectedSubject)
                throw new MailSignInException("AI authorization did not finish. Please try again.");
            // The permission text, such as "AI responses", fills the profile's third field.
            Profile = new MailAccountProfile(expectedSubject, accountEmail, permission);
        }
        finally { IsBusy = false; Changed?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>Only password authorization is offered here.</summary>
    public Task SignInAsync(bool createAccount = false, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task ResumeAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    /// <summary>
    /// Signing out, cancelling and disposing do nothing and leave Profile as it is.
    /// </summary>
    public Task SignOutAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void Cancel() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

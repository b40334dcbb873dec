/*
 * Three parallel contract pairs, for mail capture, responder and rules access. Each read-only
 * session returns an access object for an expected subject, or null. Its authorization counterpart
 * adds sign-in with a user id and password, clearing and async disposal. Callers that only need a
 * token can depend on the narrower read-only interface.
 */
using System.Security;

namespace SelveNex.Accounts;

internal interface IMailCaptureAccessSession
{
    ValueTask<MailCaptureAccess?> GetAccessAsync(string expectedSubject, CancellationToken token);
}

internal interface IMailCaptureAuthorizationSession : IMailCaptureAccessSession, IAsyncDisposable
{
    /// <summary>
    /// The rules implementation below copies this password and makes the copy read-only, so the
    /// caller keeps ownership of its own SecureString.
    /// </summary>
    Task AuthorizeAsync(
        string userId,
        SecureString password,
        string expectedSubject,
        CancellationToken token);
    Task ClearAsync(CancellationToken token);
}

internal interface IMailResponderAccessSession
{
    ValueTask<MailResponderAccess?> GetAccessAsync(string expectedSubject, CancellationToken token);
}

internal interface IMailResponderAuthorizationSession : IMailResponderAccessSession, IAsyncDisposable
{
    Task AuthorizeAsync(
        string userId,
        SecureString password,
        string expectedSubject,
        CancellationToken token);
    Task ClearAsync(CancellationToken token);
}

internal interface IMailRulesAccessSession
{
    /// <summary>
    /// For rules, SharedMailRulesSession returns null when the subject is not the signed-in owner
    /// or no saved credential matches it.
    /// </summary>
    ValueTask<MailRulesAccess?> GetAccessAsync(string expectedSubject, CancellationToken token);
}

internal interface IMailRulesAuthorizationSession : IMailRulesAccessSession, IAsyncDisposable
{
    Task AuthorizeAsync(
        string userId,
        SecureString password,
        string expectedSubject,
        CancellationToken token);
    Task ClearAsync(CancellationToken token);
}

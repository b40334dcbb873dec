/*
 * Token transport and refresh-token persistence used by the feature sessions. The transport signs
 * in with a password, exchanges a code with its redirect and verifier, refreshes, reads the
 * profile and revokes. The store is read, saved and cleared while a lease is held.
 */
using System.Security;

namespace SelveNex.Accounts;

internal interface IMailOAuthTransport : IDisposable
{
    Task<MailOAuthTokens> NativeSignInAsync(
        string userId,
        SecureString password,
        CancellationToken cancellationToken);
    Task<MailOAuthTokens> ExchangeAsync(
        string code,
        Uri redirect,
        string verifier,
        CancellationToken cancellationToken);
    Task<MailOAuthTokens> RefreshAsync(string refreshToken, CancellationToken cancellationToken);
    Task<MailAccountProfile> ProfileAsync(string accessToken, CancellationToken cancellationToken);
    Task RevokeAsync(string refreshToken, CancellationToken cancellationToken);
}

internal interface IMailRefreshTokenStore
{
    /// <summary>
    /// SharedMailRulesSession acquires this lease on its first store use and disposes it only when
    /// the session itself is disposed.
    /// </summary>
    ValueTask<IAsyncDisposable> AcquireLeaseAsync(CancellationToken cancellationToken);
    Task<SavedMailCredential?> ReadAsync(CancellationToken cancellationToken);
    Task SaveAsync(SavedMailCredential credential, CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}

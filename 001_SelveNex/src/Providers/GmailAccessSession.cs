/*
 * Caches a Gmail access token for one account and refreshes it through GmailOAuthClient when it is
 * missing or close to expiry. Each call decodes the stored grant first, then checks it under a
 * one-slot semaphore against the grant seen before, so one session serves one account only.
 */
#nullable enable
using System.Security;

namespace SelveNex.Providers
{
    internal sealed class GmailAccessSession : IDisposable
    {
        private readonly GmailOAuthClient _oauth;
        private readonly GmailClientConfiguration _client;
        private GmailGrant? _grant;
        private string? _access;
        private DateTimeOffset _expires;
        /// <summary>
        /// Serializes AccessAsync calls so that concurrent callers share one refresh instead of
        /// each starting its own.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        internal GmailAccessSession(GmailClientConfiguration client, HttpMessageHandler? handler = null)
        {
            _client = client;
            _oauth = handler is null ? new GmailOAuthClient(client) : new GmailOAuthClient(client, handler);
        }

        internal async Task<string> AccessAsync(string? address, SecureString secret, CancellationToken token)
        {
            var grant = GmailGrant.Read(secret, _client, address!);
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Record equality compares every field, including the refresh token, so any change
                // in the stored grant ends the session with a mismatch.
                if (_grant is not null && _grant != grant) throw new ProviderMailboxException("gmail_account_mismatch");
                _grant = grant;
                // Reuses the token only while more than one minute of its lifetime remains, which
                // leaves a margin for the request that will use it.
                if (_access is not null && _expires > DateTimeOffset.UtcNow.AddMinutes(1)) return _access;
                var refreshed = await _oauth.RefreshAsync(grant, token).ConfigureAwait(false);
                _access = refreshed.Access;
                _expires = DateTimeOffset.UtcNow.AddSeconds(refreshed.Expires);
                return _access;
            }
            finally { _gate.Release(); }
        }

        public void Dispose()
        {
            _access = null;
            _grant = null;
            _oauth.Dispose();
        }
    }
}

/*
 * Handles the Gmail OAuth token exchanges and confirms the account after each one through the
 * OpenID userinfo endpoint. ExchangeAsync turns an authorization code and verifier into a
 * protected GmailGrant. RefreshAsync turns a grant into an access token and its lifetime in
 * seconds. Both post their form through TokensAsync, then call IdentityAsync, which reads the
 * response through JsonAsync. JsonAsync limits the time, size, depth and shape of every JSON
 * reply.
 */
#nullable enable
using System.Security;
using System.Text.Json;

namespace SelveNex.Providers
{
    internal sealed partial class GmailOAuthClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly GmailClientConfiguration _client;

        /// <summary>
        /// A redirect is not followed; it comes back as a non-success status, which JsonAsync
        /// rejects. No cookies or ambient credentials are sent.
        /// </summary>
        internal GmailOAuthClient(GmailClientConfiguration client) : this(client, new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false
        })
        {
        }

        internal GmailOAuthClient(GmailClientConfiguration client, HttpMessageHandler handler)
        {
            _client = client;
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Accepts 1 to 4096 printable ASCII characters with no space. For example, "ab c" fails
        /// because of its space.
        /// </summary>
        internal static bool SafeToken(string? value) =>
            value is { Length: >= 1 and <= 4096 } && value.All(c => c > 32 && c < 127);

        private async Task<JsonDocument> JsonAsync(HttpRequestMessage request, CancellationToken token)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // ResponseHeadersRead returns as soon as the headers arrive. This linked deadline is
            // what also limits the later body reads to the client's 30-second timeout.
            deadline.CancelAfter(_http.Timeout);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            // A 429 response maps to gmail_throttled. Every other non-success status maps to
            // gmail_authorization_required.
            if (!response.IsSuccessStatusCode)
                throw new ProviderMailboxException(response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                    ? "gmail_throttled" : "gmail_authorization_required");
            // ContentLength can be null, for example with chunked responses, and null passes this
            // check. The read loop below enforces the 16,384-byte limit in that case.
            if (response.Content.Headers.ContentType?.MediaType != "application/json" ||
                response.Content.Headers.ContentLength > 16_384)
                throw new ProviderMailboxException("gmail_invalid_response");
            await using var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var memory = new MemoryStream();
            var buffer = new byte[2048];
            int received;
            while ((received = await input.ReadAsync(buffer, deadline.Token).ConfigureAwait(false)) > 0)
            {
                // Checks before writing. With 15,000 bytes buffered and 2048 more received, the
                // total is 17,048, which is over 16,384, so the read throws.
                if (memory.Length + received > 16_384) throw new ProviderMailboxException("gmail_invalid_response");
                memory.Write(buffer, 0, received);
            }
            try
            {
                var document = JsonDocument.Parse(memory.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
                var root = document.RootElement;
                // Requires an object root with no repeated property names. For {"a":1,"a":2} the
                // distinct count is 1 and the total is 2, so the reply is rejected.
                if (root.ValueKind != JsonValueKind.Object ||
                    root.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() !=
                    root.EnumerateObject().Count())
                {
                    // Disposed here because the caller never receives the document.
                    document.Dispose();
                    throw new JsonException();
                }
                return document;
            }
            catch (JsonException)
            {
                throw new ProviderMailboxException("gmail_invalid_response");
            }
        }

        private async Task<(string Address, string Subject)> IdentityAsync(string access, CancellationToken token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                "https://openidconnect.googleapis.com/v1/userinfo");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
            using var document = await JsonAsync(request, token).ConfigureAwait(false);
            try
            {
                var body = document.RootElement;
                var address = body.GetProperty("email").GetString();
                var subject = body.GetProperty("sub").GetString();
                WorkMailEndpoint.ValidateAddress(address);
                // email_verified must be the JSON literal true. A string "true" or a missing
                // property fails.
                if (body.GetProperty("email_verified").ValueKind != JsonValueKind.True ||
                    subject is not { Length: >= 1 and <= 255 } || subject.Any(char.IsControl))
                    throw new JsonException();
                return (address!, subject!);
            }
            catch
            {
                // Every failure, including a missing property that GetProperty reports, becomes
                // gmail_invalid_response.
                throw new ProviderMailboxException("gmail_invalid_response");
            }
        }

        internal async Task<SecureString> ExchangeAsync(string code, Uri redirect, string verifier,
            string address, CancellationToken token)
        {
            var tokens = await TokensAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirect.AbsoluteUri,
                ["code_verifier"] = verifier
            }, true, token).ConfigureAwait(false);
            var identity = await IdentityAsync(tokens.Access, token).ConfigureAwait(false);
            // The signed-in account must match the requested address, ignoring case. Otherwise no
            // grant is created.
            if (!identity.Address.Equals(address, StringComparison.OrdinalIgnoreCase))
                throw new ProviderMailboxException("gmail_account_mismatch");
            // Stores the address as the identity endpoint spells it, together with version 1 and
            // this client's ID, which Read checks later.
            return new GmailGrant(1, _client.ClientId, identity.Address, identity.Subject,
                tokens.Refresh!).ProtectForDevice();
        }

        internal async Task<(string Access, int Expires)> RefreshAsync(GmailGrant grant, CancellationToken token)
        {
            var tokens = await TokensAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = grant.RefreshToken
            }, false, token).ConfigureAwait(false);
            // Providers may omit a rotated refresh token; reject an explicit mismatch.
            if (tokens.Refresh is not null && tokens.Refresh != grant.RefreshToken)
                throw new ProviderMailboxException("gmail_authorization_required");
            var identity = await IdentityAsync(tokens.Access, token).ConfigureAwait(false);
            // The subject must match exactly. The address is compared ignoring case, as in
            // GmailGrant.Read.
            if (identity.Subject != grant.Subject ||
                !identity.Address.Equals(grant.Address, StringComparison.OrdinalIgnoreCase))
                throw new ProviderMailboxException("gmail_account_mismatch");
            return (tokens.Access, tokens.Expires);
        }

        public void Dispose() => _http.Dispose();
    }
}

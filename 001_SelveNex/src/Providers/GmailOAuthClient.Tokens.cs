#nullable enable
using System.Text.Json;

namespace SelveNex.Providers
{
    internal sealed partial class GmailOAuthClient
    {
        /// <summary>
        /// Posts the grant form with the client id and secret to Google's token endpoint. The
        /// access token and any refresh token must pass SafeToken; a code exchange must return a
        /// refresh token.
        /// </summary>
        private async Task<(string Access, string? Refresh, int Expires)> TokensAsync(
            Dictionary<string, string> form, bool requireRefresh, CancellationToken token)
        {
            var fields = new Dictionary<string, string>(form, StringComparer.Ordinal)
            {
                ["client_id"] = _client.ClientId,
                ["client_secret"] = _client.ClientSecret
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://oauth2.googleapis.com/token")
            {
                Content = new FormUrlEncodedContent(fields)
            };
            using var document = await JsonAsync(request, token).ConfigureAwait(false);
            try
            {
                var body = document.RootElement;
                var access = body.GetProperty("access_token").GetString();
                var refresh = body.TryGetProperty("refresh_token", out var value) ? value.GetString() : null;
                var expires = body.GetProperty("expires_in").GetInt32();
                if (!SafeToken(access) || (refresh is not null && !SafeToken(refresh)) ||
                    (requireRefresh && refresh is null) || expires < 1)
                    throw new JsonException();
                return (access!, refresh, expires);
            }
            catch
            {
                throw new ProviderMailboxException("gmail_invalid_response");
            }
        }
    }
}

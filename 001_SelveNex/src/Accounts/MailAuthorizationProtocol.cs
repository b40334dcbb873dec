using System.Security.Cryptography;
using System.Text;

namespace SelveNex.Accounts;

/// <summary>
/// The plain OAuth 2.0 shape of the IxberexAI sign-in service: authorization code with PKCE (S256)
/// for the browser, and the endpoints every transport calls.
/// </summary>
internal static class MailAuthorizationProtocol
{
    internal const string Origin = "https://accounts.example/";
    internal const string ClientId = "selvenex-mail";
    internal const string ReadScope = "mail/archive.read mail/archive.keys";
    internal static readonly Uri AuthorizeEndpoint = new(Origin + "oauth/authorize");
    internal static readonly Uri TokenEndpoint = new(Origin + "oauth/token");
    internal static readonly Uri ProfileEndpoint = new(Origin + "oauth/userinfo");
    internal static readonly Uri RevokeEndpoint = new(Origin + "oauth/revoke");

    /// <summary>32 random bytes, base64url: a valid PKCE verifier and an unguessable state.</summary>
    internal static string RandomSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// The browser sign-in always asks for the main read scope; createAccount opens the service's
    /// sign-up form instead of its sign-in form.
    /// </summary>
    internal static Uri Authorize(Uri redirect, string verifier, string state, bool createAccount)
    {
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var query = new List<string>
        {
            "response_type=code",
            "client_id=" + ClientId,
            "redirect_uri=" + Uri.EscapeDataString(redirect.AbsoluteUri),
            "scope=" + Uri.EscapeDataString(ReadScope),
            "state=" + Uri.EscapeDataString(state),
            "code_challenge=" + challenge,
            "code_challenge_method=S256",
        };
        if (createAccount) query.Add("prompt=create");
        return new Uri(AuthorizeEndpoint.AbsoluteUri + "?" + string.Join('&', query));
    }

    /// <summary>A bearer or refresh token: 20 to 4096 URL-safe characters.</summary>
    internal static bool IsToken(string? value) =>
        value is { Length: >= 20 and <= 4096 } &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '~');

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

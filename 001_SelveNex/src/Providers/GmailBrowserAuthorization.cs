/*
 * Runs a browser-based Gmail OAuth sign-in with PKCE, receiving the redirect on a short-lived
 * loopback HTTP listener. ConnectAsync loads the client settings and opens a listener on an
 * OS-chosen loopback port. It builds a redirect path with a random suffix, plus a random state and
 * verifier, and opens the default browser on the URL that Authorize builds. It then accepts
 * connections one at a time, reads only each request header, checks it with TryCallback, answers
 * with a plain-text page and loops on anything invalid. The first valid callback either throws for
 * denial or is exchanged for tokens through GmailOAuthClient, all within a five-minute cap.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security;
using System.Text;

namespace SelveNex.Providers;

internal static class GmailBrowserAuthorization
{
    /// <summary>
    /// 32 random bytes encode to 44 base64 characters ending in one '='. Trimming it and swapping
    /// '+' and '/' gives a 43-character base64url string, used for the path suffix, the state and
    /// the PKCE verifier.
    /// </summary>
    internal static string Random() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    internal static Uri Authorize(GmailClientConfiguration client, Uri redirect, string verifier, string state, string address)
    {
        if (redirect.Scheme != "http" || redirect.Host != "127.0.0.1" || redirect.Port < 1024 ||
            redirect.Query.Length != 0 || redirect.Fragment.Length != 0 || redirect.UserInfo.Length != 0 ||
            !redirect.AbsolutePath.StartsWith("/gmail/callback/", StringComparison.Ordinal))
        {
            throw new ProviderMailboxException("gmail_invalid_callback");
        }
        // access_type=offline with prompt=consent asks Google for a refresh token. The challenge
        // is the base64url SHA-256 of the ASCII verifier, matching the S256 method.
        var parameters = new Dictionary<string, string>
        {
            ["client_id"] = client.ClientId,
            ["redirect_uri"] = redirect.AbsoluteUri,
            ["response_type"] = "code",
            ["scope"] = GmailClientConfiguration.Scope + " openid email",
            ["access_type"] = "offline",
            ["prompt"] = "consent",
            ["state"] = state,
            ["login_hint"] = address,
            ["code_challenge"] = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            ["code_challenge_method"] = "S256"
        };
        return new("https://accounts.google.com/o/oauth2/v2/auth?" + string.Join("&", parameters.Select(static p =>
            Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
    }

    /// <summary>
    /// Returns false for anything that is not an acceptable callback. Returns true with code set on
    /// success, or true with denied set when Google reports an error.
    /// </summary>
    internal static bool TryCallback(string target, Uri redirect, string state, out string? code, out bool denied)
    {
        code = null; denied = false;
        // The request target must be exactly the random callback path followed by '?', so other
        // paths, a missing query or any fragment are rejected.
        if (target.Length > 8192 || !target.StartsWith(redirect.AbsolutePath + "?", StringComparison.Ordinal) || target.Contains('#'))
            return false;
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        try
        {
            // A '+' becomes a space only in values before unescaping. A duplicate key fails
            // TryAdd, and any exception while unescaping also yields false.
            foreach (var pair in target[(redirect.AbsolutePath.Length + 1)..].Split('&'))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length != 2 || !values.TryAdd(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1].Replace('+', ' '))))
                    return false;
            }
        }
        catch { return false; }
        // Only known parameter names pass. The state is compared in fixed time, and iss, when
        // present, must name Google's issuer.
        if (values.Keys.Any(static k => k is not ("state" or "scope" or "error" or "code" or "authuser" or "prompt" or "error_description" or "error_uri" or "iss")) ||
            !values.TryGetValue("state", out var receivedState) ||
            !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(receivedState), Encoding.UTF8.GetBytes(state)) ||
            values.TryGetValue("iss", out var issuer) && issuer != "https://accounts.google.com")
        {
            return false;
        }
        if (values.TryGetValue("error", out var error))
        {
            // An error that also carries a code, or an empty error, is treated as malformed rather
            // than as a denial.
            if (values.ContainsKey("code") || string.IsNullOrEmpty(error))
                return false;
            denied = true;
            return true;
        }
        return values.TryGetValue("code", out code) && GmailOAuthClient.SafeToken(code);
    }

    internal static Task<SecureString> ConnectAsync(string address, CancellationToken token) =>
        ConnectAsync(address, token, null);

    /// <summary>
    /// callbackAccepted runs once a valid callback has been answered, before denial or exchange is
    /// handled. Its exceptions are swallowed so they cannot abort sign-in.
    /// </summary>
    internal static async Task<SecureString> ConnectAsync(string address, CancellationToken token, Action? callbackAccepted)
    {
        WorkMailEndpoint.ValidateAddress(address);
        var client = GmailClientConfiguration.Load();
        // Cancels on either the caller's token or after five minutes, whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        using TcpListener listener = new(IPAddress.Loopback, 0);
        listener.ExclusiveAddressUse = true;
        // Port 0 lets the OS pick a free port, and the backlog is 4.
        listener.Start(4);
        var redirect = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/gmail/callback/{Random()}");
        var state = Random();
        var verifier = Random();
        Process.Start(new ProcessStartInfo(Authorize(client, redirect, verifier, state, address).AbsoluteUri) { UseShellExecute = true });
        using GmailOAuthClient oauth = new(client);
        while (true)
        {
            using var connection = await listener.AcceptTcpClientAsync(timeout.Token).ConfigureAwait(false);
            using var request = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
            request.CancelAfter(TimeSpan.FromSeconds(10));
            await using var stream = connection.GetStream();
            string text;
            try
            {
                using MemoryStream header = new();
                var one = new byte[1];
                // The header is read byte by byte so reading stops right at the blank line and
                // never touches a body, capped at 16384 bytes. On end of stream the loop exits
                // early, and the EndsWith check below then rejects the request.
                while (header.Length < 16_384)
                {
                    if (await stream.ReadAsync(one, request.Token).ConfigureAwait(false) == 0)
                        break;
                    header.WriteByte(one[0]);
                    if (header.Length >= 4 && header.GetBuffer().AsSpan((int)header.Length - 4, 4).SequenceEqual("\r\n\r\n"u8))
                        break;
                }
                text = Encoding.ASCII.GetString(header.GetBuffer(), 0, (int)header.Length);
            }
            catch (OperationCanceledException) when (!timeout.IsCancellationRequested) { continue; }
            var lines = text.Split("\r\n");
            var requestLine = lines[0].Split(' ');
            var hosts = lines.Where(static l => l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).ToArray();
            var valid = requestLine.Length == 3 && requestLine[0] == "GET" && requestLine[2] == "HTTP/1.1" &&
                text.EndsWith("\r\n\r\n", StringComparison.Ordinal) && hosts.Length == 1 && hosts[0][5..].Trim() == redirect.Authority;
            string? code = null; bool denied = false;
            valid = valid && TryCallback(requestLine[1], redirect, state, out code, out denied);
            var body = valid
                ? "Return to SelveNex to finish connecting. You can close this tab."
                : "This is not a valid SelveNex sign-in response.";
            var response = Encoding.UTF8.GetBytes(
                $"HTTP/1.1 {(valid ? "200 OK" : "400 Bad Request")}\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'\r\nConnection: close\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}");
            // A failed write is ignored because the decision to accept or reject does not depend
            // on the browser receiving the page.
            try { await stream.WriteAsync(response, request.Token).ConfigureAwait(false); }
            catch (IOException) { }
            if (!valid)
                continue;
            timeout.Token.ThrowIfCancellationRequested();
            try { callbackAccepted?.Invoke(); }
            catch { }
            if (denied)
                throw new ProviderMailboxException("gmail_consent_denied");
            // code is non-null here: a valid, non-denied result only comes from TryCallback's last
            // line, which requires a code.
            return await oauth.ExchangeAsync(code!, redirect, verifier, address, timeout.Token).ConfigureAwait(false);
        }
    }
}

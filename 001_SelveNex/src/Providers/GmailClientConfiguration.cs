/*
 * Reads the Gmail OAuth client ID and secret from an embedded JSON resource and validates them
 * strictly. Load opens the resource and hands it to Read. Read turns every failure into a
 * ProviderMailboxException with "gmail_not_configured", while ReadCore does the reading and
 * checks. IsConfigured simply tries Load.
 */
using System.IO;
using System.Text.Json;

namespace SelveNex.Providers;

/// <summary>
/// Desktop-client metadata for Gmail sign-in, read from an embedded assembly resource.
/// </summary>
internal sealed record GmailClientConfiguration(string ClientId, string ClientSecret)
{
    /// <summary>
    /// Authorize appends "openid email" to this scope.
    /// </summary>
    internal const string Scope = "https://mail.google.com/";

    internal static GmailClientConfiguration Load()
    {
        using var stream = typeof(GmailClientConfiguration).Assembly.GetManifestResourceStream("SelveNex.GoogleDesktopClient.json")
            ?? throw new ProviderMailboxException("gmail_not_configured");
        return Read(stream);
    }

    internal static GmailClientConfiguration Read(Stream input)
    {
        // Parse errors, missing properties or wrong value kinds all surface as the same error
        // code.
        try { return ReadCore(input); }
        catch (ProviderMailboxException) { throw; }
        catch { throw new ProviderMailboxException("gmail_not_configured"); }
    }

    private static GmailClientConfiguration ReadCore(Stream input)
    {
        using MemoryStream bytes = new();
        var buffer = new byte[1024]; int read;
        while ((read = input.Read(buffer)) != 0)
        {
            // The size limit is checked before each chunk is written, so more than 16384 bytes
            // fails.
            if (bytes.Length + read > 16_384)
                throw new ProviderMailboxException("gmail_not_configured");
            bytes.Write(buffer, 0, read);
        }
        using JsonDocument document = JsonDocument.Parse(bytes.ToArray());
        var root = document.RootElement;
        // The file must have an "installed" section and must not also contain a "web" section.
        if (!root.TryGetProperty("installed", out var values) || root.TryGetProperty("web", out _))
            throw new ProviderMailboxException("gmail_not_configured");
        var clientId = values.GetProperty("client_id").GetString() ?? "";
        var clientSecret = values.GetProperty("client_secret").GetString() ?? "";
        // The client ID must be 25–256 characters of ASCII letters, digits, '-' or '.', with the
        // Google suffix. The secret must be 1–256 characters with no control characters. Both
        // endpoints must be Google's, and auth_uri may be either the v1 or v2 path.
        if (clientId.Length is < 25 or > 256 || !clientId.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal) ||
            !clientId.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.') ||
            clientSecret is not { Length: >=1 and <=256 } || clientSecret.Any(static c => char.IsControl(c)) ||
            values.GetProperty("token_uri").GetString() != "https://oauth2.googleapis.com/token" ||
            values.GetProperty("auth_uri").GetString() is not
                ("https://accounts.google.com/o/oauth2/auth" or "https://accounts.google.com/o/oauth2/v2/auth"))
        {
            throw new ProviderMailboxException("gmail_not_configured");
        }
        return new(clientId, clientSecret);
    }

    internal static bool IsConfigured
    {
        // Each call re-reads and re-validates the resource, and any failure reports false.
        get { try { Load(); return true; } catch { return false; } }
    }
}

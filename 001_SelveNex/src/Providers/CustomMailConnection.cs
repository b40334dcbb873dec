/*
 * Validates and normalizes a manually entered mail server configuration and packs it into a
 * selector string. Selector normalizes the record, serializes it to JSON and Base64-encodes it
 * behind a fixed prefix. Parse reverses those steps and then normalizes again, so any record it
 * returns has passed the same checks. Normalize trims and lowercases hosts and turns Exchange
 * addresses into HTTPS EWS URLs. It reports rejected input as ProviderMailboxException codes.
 */
using MailKit.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace SelveNex.Providers;

/// <summary>Complete manual-provider state; the Selector is not a secret and contains no password.</summary>
internal sealed record CustomMailConnection(CustomMailProtocol Protocol, string Server, int Port, MailTlsMode Security, string Username,
    string SmtpServer, int SmtpPort, MailTlsMode SmtpSecurity, string SmtpUsername, bool SeparateSmtpPassword = false,
    bool SmtpAuthenticate = true, bool ExchangeNtlm = false)
{
    private const string Prefix = "mail-server-v1:";
    internal string Selector()
    {
        CustomMailConnection normal = Normalize();
        return Prefix + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(normal));
    }
    internal static CustomMailConnection? Parse(string selector)
    {
        // A string without the prefix yields null instead of an error, while a prefixed but
        // malformed string throws invalid_server.
        if (!selector.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        // The length cap is applied before Base64 decoding and JSON parsing run.
        if (selector.Length > 8192) throw new ProviderMailboxException("invalid_server");
        try
        {
            // A JSON literal null deserializes to null and is turned into invalid_server. Base64,
            // JSON and argument errors are caught by the filter below and become invalid_server as
            // well.
            return (JsonSerializer.Deserialize<CustomMailConnection>(Convert.FromBase64String(selector[Prefix.Length..]))
                ?? throw new ProviderMailboxException("invalid_server")).Normalize();
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException)
        { throw new ProviderMailboxException("invalid_server"); }
    }
    internal CustomMailConnection Normalize()
    {
        // JSON can carry numeric enum values that match no named member, and this check rejects
        // them.
        if (!Enum.IsDefined(Protocol) || !Enum.IsDefined(Security) || !Enum.IsDefined(SmtpSecurity))
            throw new ProviderMailboxException("invalid_server");
        string normalizedServer;
        // For Exchange, Server holds a full URL, while other protocols store a bare host.
        // DisplayHost relies on this difference.
        if (Protocol == CustomMailProtocol.Exchange)
        {
            normalizedServer = ExchangeUrl(Server);
        }
        else
        {
            normalizedServer = Host(Server);
        }
        // Ports are checked after the server, so a bad server and a bad port together report
        // invalid_server.
        if (Port is < 1 or > 65535 || SmtpPort is < 1 or > 65535) throw new ProviderMailboxException("invalid_port");
        string normalizedUsername = Login(Username);
        string normalizedSmtpServer;
        // The SMTP host is validated for every protocol. Its error is renamed so the caller can
        // tell which field failed.
        try { normalizedSmtpServer = Host(SmtpServer); }
        catch (ProviderMailboxException) { throw new ProviderMailboxException("invalid_smtp_server"); }
        string normalizedSmtpUser;
        // Without SMTP authentication, the SMTP username is cleared to empty and is not validated.
        try { normalizedSmtpUser = SmtpAuthenticate ? Login(SmtpUsername) : ""; }
        catch (ProviderMailboxException) { throw new ProviderMailboxException("invalid_smtp_username"); }
        // A separate SMTP password requires SMTP authentication, and NTLM is allowed only with
        // Exchange.
        if ((SeparateSmtpPassword && !SmtpAuthenticate)
                || (ExchangeNtlm && Protocol != CustomMailProtocol.Exchange))
            throw new ProviderMailboxException("invalid_server");
        // Ports, security modes and flags are copied unchanged; only the four text fields are
        // replaced.
        return this with { Server = normalizedServer, Username = normalizedUsername,
            SmtpServer = normalizedSmtpServer, SmtpUsername = normalizedSmtpUser };
    }
    private static string Login(string? value)
    {
        value = value?.Trim() ?? "";
        // After trimming, a login must be 1 to 320 characters long and must contain no control
        // characters.
        if (value.Length is < 1 or > 320 || value.Any(char.IsControl)) throw new ProviderMailboxException("invalid_username");
        return value;
    }
    internal static string Host(string? value)
    {
        value = value?.Trim().TrimEnd('.') ?? "";
        // Trailing dots are removed, so " Mail.Example.com. " becomes "mail.example.com". Brackets
        // are stripped only for the host-type check, which lets "[::1]" pass as IPv6. Characters
        // that would make the value a URL or an address are rejected.
        if (value.Length is < 1 or > 253 || value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))
                || value.IndexOfAny(['/', '\\', '@', '?', '#']) >= 0
                || Uri.CheckHostName(value.Trim('[', ']')) == UriHostNameType.Unknown)
            throw new ProviderMailboxException("invalid_server");
        // The stored form drops the brackets, so "[::1]" is saved as "::1".
        return value.Trim('[', ']').ToLowerInvariant();
    }
    internal static string ExchangeUrl(string? value)
    {
        value = value?.Trim() ?? "";
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0
                || uri.Query.Length != 0 || uri.Fragment.Length != 0 || value.Length > 2048)
            throw new ProviderMailboxException("invalid_server");
        // Only the host is validated here, in its IDN (punycode) form, and the result is
        // discarded.
        Host(uri.IdnHost);
        if (uri.AbsolutePath is "" or "/")
            uri = new UriBuilder(uri) { Path = "/EWS/Exchange.asmx" }.Uri;
        return uri.AbsoluteUri;
    }
    /// <summary>
    /// Any mode other than StartTls maps to implicit TLS on connect.
    /// </summary>
    internal SecureSocketOptions IncomingTls => Security == MailTlsMode.StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect;
    internal SecureSocketOptions OutgoingTls => SmtpSecurity == MailTlsMode.StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect;
    /// <summary>
    /// This assumes that Server holds an absolute URL for Exchange, as Normalize produces.
    /// </summary>
    internal string DisplayHost => Protocol == CustomMailProtocol.Exchange ? new Uri(Server).Host : Server;
}

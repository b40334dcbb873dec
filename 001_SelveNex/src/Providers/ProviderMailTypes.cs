/*
 * Defines the header and page records that a read-only mail provider returns, the exception it
 * throws, and helpers that pick provider hosts and build stable message identities. A header's
 * size decides whether it can be downloaded and how many bytes to reserve for it. Its folder,
 * UIDVALIDITY and UID feed SourceId, which HeaderIdentity then hashes together with the mailbox
 * and connection ids.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Net.Mail;
using System.Globalization;
using System.Linq;

namespace SelveNex.Providers;

internal sealed record ProviderHeader(
    string Folder,
    uint UidValidity,
    uint Uid,
    string Sender,
    string Address,
    string Subject,
    string Recipients,
    DateTimeOffset? ReceivedAt,
    uint Size,
    bool Unread,
    bool Flagged,
    Guid? StoredMessageId = null,
    string? Cc = null,
    DateTimeOffset? SentAt = null,
    string? SourceIssue = null,
    ulong? GmailMessageId = null,
    bool SizeIsExact = true)
{
    [JsonIgnore]
    public string ReceivedDisplay => ReceivedAt is { } instant ? instant.ToLocalTime().ToString("g") : "Unknown";
    [JsonIgnore]
    internal long DownloadReservationBytes => SizeIsExact ? Size : WorkMailImapProvider.MaximumOriginal;
    // The lower bound rejects provider-generated zero-size placeholders that
    // were never public MIME messages and would otherwise look valid.
    [JsonIgnore]
    internal bool CanDownload => !SizeIsExact || Size is > 0 and <= WorkMailImapProvider.MaximumOriginal;
    /// <summary>A header that names its folder generation and message: folder, UIDVALIDITY and UID.</summary>
    [JsonIgnore]
    internal bool HasCurrentFolderIdentity => !string.IsNullOrEmpty(Folder) && UidValidity != 0 && Uid != 0;
    /// <summary>The header's stored (JSON) size, as the snapshot caps count it.</summary>
    [JsonIgnore]
    internal long? Bytes => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this).Length;
}

internal sealed record ProviderPageCursor(uint UidValidity, uint UidNext, int Count, int BeforeIndex);
internal sealed record ProviderPage(
    IReadOnlyList<ProviderHeader> Items,
    ProviderPageCursor? Next,
    int ObservedCount)
{
    internal DateTimeOffset? SnapshotCapturedAt { get; init; }
    internal FolderUnreadObservation? UnreadObservation { get; init; }
}

/// <summary>
/// Every failure carries the same generic message, so callers must read Code and DetailCode for the
/// reason; DetailCode falls back to Code when no detail is given.
/// </summary>
internal sealed class ProviderMailboxException(string code, string? detailCode = null) : Exception("The mailbox operation could not finish safely.")
{
    internal string Code { get; } = code;
    internal string DetailCode { get; } = detailCode ?? code;
}

internal interface IReadOnlyMailProvider : IAsyncDisposable
{
    bool IsConnected { get; }

    /// <summary>
    /// By default knownFolders is dropped and the three-argument overload runs, so only providers
    /// that override this can reuse earlier folders.
    /// </summary>
    Task<IReadOnlyList<ProviderFolder>> ConnectAsync(
        string address,
        System.Security.SecureString password,
        IReadOnlyList<ProviderFolder> knownFolders,
        CancellationToken token) =>
        ConnectAsync(address, password, token);

    Task<IReadOnlyList<ProviderFolder>> ConnectAsync(string address, System.Security.SecureString password, CancellationToken token);
    Task<IReadOnlyList<ProviderFolder>> ReadFoldersAsync(CancellationToken token);
    Task<ProviderPage> ReadPageAsync(string folder, ProviderPageCursor? cursor, CancellationToken token);
    Task<RetentionPage> ReadRetentionPageAsync(string folder, RetentionCursor? cursor, CancellationToken token);
    Task<byte[]> ReadOriginalAsync(ProviderHeader header, CancellationToken token);
}

internal static class WorkMailEndpoint
{
    internal static readonly string[] Regions = ["us-east-1", "us-west-2", "eu-west-1"];
    internal static string Host(string region)
    {
        // The ordinal match is case-sensitive, so "US-EAST-1" is rejected.
        if (!Regions.Contains(region, StringComparer.Ordinal)) throw new ProviderMailboxException("invalid_region");
        return $"imap.mail.{region}.awsapps.com";
    }

    /// <summary>
    /// The region's SMTP submission host, checked against the same region list as Host.
    /// </summary>
    internal static string SmtpHost(string region)
    {
        if (!Regions.Contains(region, StringComparer.Ordinal)) throw new ProviderMailboxException("invalid_region");
        return $"smtp.mail.{region}.awsapps.com";
    }

    internal static void ValidateAddress(string value)
    {
        if (value.Length is < 3 or > 320 ||
            value.Any(static c => char.IsControl(c) || char.IsWhiteSpace(c)) ||
            !MailAddress.TryCreate(value, out var parsed) ||
            !string.Equals(parsed.Address, value, StringComparison.Ordinal) ||
            !value.Contains('@')) throw new ProviderMailboxException("invalid_address");
    }

    /// <summary>
    /// A box with no custom connection, or any protocol other than POP3 and Exchange, gets the IMAP
    /// prefix; a POP3 box yields "provider-pop3:" plus 32 hex digits.
    /// </summary>
    internal static string SourceNamespace(ProviderMailbox box) => box.CustomConnection?.Protocol switch
    {
        CustomMailProtocol.Pop3 => "provider-pop3:",
        CustomMailProtocol.Exchange => "provider-ews:",
        _ => "provider-imap:"
    } + box.ConnectionId.ToString("N");
    internal static string SourceId(ProviderHeader header) => SourceId(header.Folder, header.UidValidity, header.Uid);
    /// <summary>
    /// Invariant culture keeps the numbers as plain digits: folder INBOX, epoch 5 and uid 42 give
    /// "v=5;u=42;f=INBOX".
    /// </summary>
    internal static string SourceId(string folder, uint epoch, uint uid) =>
        string.Create(CultureInfo.InvariantCulture, $"v={epoch};u={uid};f={folder}");
    /// <summary>
    /// Formatting the GUIDs with N drops the hyphens; the result is always a 32-byte SHA-256
    /// digest.
    /// </summary>
    internal static byte[] HeaderIdentity(Guid mailbox, Guid connection, string sourceId) =>
        SHA256.HashData(Encoding.UTF8.GetBytes($"{mailbox:N}/{connection:N}/{sourceId}"));
}

internal static class MailProviderEndpoint
{
    internal const string Gmail = "google-gmail";
    /// <summary>
    /// A selector that parses as a custom connection wins first, then the Gmail constant; anything
    /// else is treated as a WorkMail region and throws invalid_region if unknown.
    /// </summary>
    internal static string Host(string selector) =>
        CustomMailConnection.Parse(selector)?.DisplayHost ??
        (selector == Gmail ? "imap.gmail.com" : WorkMailEndpoint.Host(selector));
}

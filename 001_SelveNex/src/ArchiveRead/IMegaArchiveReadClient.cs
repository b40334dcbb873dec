/*
 * Immutable records carry recovered archive messages with their folder and UID position,
 * cursor-paged recovery and processing-status results, and account lists flagged when truncated;
 * failures surface as an exception carrying a code and retry hint.
 */
namespace SelveNex.ArchiveRead;

internal sealed record RecoveredArchiveItem(
    ArchiveMessage Message,
    string Kind,
    DateTimeOffset HistoricalDate,
    string Folder,
    uint UidValidity,
    uint Uid,
    string RetainedSha256)
{
    /// <summary>
    /// Null, empty or whitespace-only subjects all display as "(No subject)".
    /// </summary>
    public string Subject => string.IsNullOrWhiteSpace(Message.Subject) ? "(No subject)" : Message.Subject;
    public string Sender => Message.Sender ?? "";
    /// <summary>
    /// Converts to the machine's local offset and uses the current culture's short "g" pattern, so
    /// the text differs between hosts.
    /// </summary>
    public string Sent => HistoricalDate.ToLocalTime().ToString("g");
}

internal sealed record RecoveryPage(IReadOnlyList<RecoveredArchiveItem> Items, string NextCursor);

internal sealed record ArchiveAccounts(
    IReadOnlyList<string> AccountIds,
    bool Truncated);

internal sealed record ArchiveProcessingItem(
    string StatusId,
    Guid UploadId,
    long ReceivedBytes,
    string RetentionState,
    string ProjectionState,
    string Version,
    int? Attempts,
    int? AttemptLimit,
    string? Reason,
    DateTimeOffset? LeaseUntil,
    bool? LeaseExpired,
    DateTimeOffset? RetryAt,
    bool? RetryDue,
    string? EmailId);

internal sealed record ArchiveProcessingPage(
    DateTimeOffset ObservedAt,
    IReadOnlyList<ArchiveProcessingItem> Items,
    string? NextCursor);

/// <summary>
/// The message is fixed for every failure, so callers must branch on Code and Retryable.
/// </summary>
internal sealed class ArchiveReadException(string code, bool retryable = false)
    : Exception("The archive request could not be completed safely.")
{
    internal string Code { get; } = code;
    internal bool Retryable { get; } = retryable;
}

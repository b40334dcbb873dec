/*
 * Defines the local mail store's record shapes: stored messages carrying sequence and version
 * numbers, pages with an optional next-sequence cursor, mutations carrying an expected version,
 * and journal entries. It also defines two exceptions, one for version conflicts and one for
 * storage failures.
 */
namespace SelveNex.LocalStore;

internal sealed record StoredMailMessage(
    Guid Id,
    Guid AccountId,
    long Sequence,
    long Version,
    int ContentRevision,
    LocalMailFolder Folder,
    LocalMailFolder? RestoreFolder,
    bool IsUnread,
    bool IsFlagged,
    bool ProviderMissing,
    StoredMailContent Content);

internal sealed record LocalMailPage(
    IReadOnlyList<StoredMailMessage> Messages,
    long? NextBeforeSequence);

internal sealed record LocalMailMutation(
    Guid AccountId,
    Guid MessageId,
    long ExpectedVersion,
    Guid OperationId,
    LocalMailMutationKind Kind,
    bool Value = false);

internal sealed record LocalMailJournalEntry(
    long Sequence,
    Guid OperationId,
    Guid MessageId,
    string Kind,
    long MessageVersion,
    DateTimeOffset At)
{
    public bool IsLocalOnly => true;
}

/// <summary>
/// Derives from InvalidOperationException, so existing handlers for that type also catch conflicts.
/// </summary>
internal sealed class LocalMailConflictException : InvalidOperationException
{
    public LocalMailConflictException()
        : base("The local message changed. Reload before retrying.")
    {
    }

    public LocalMailConflictException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Derives from IOException, so callers that catch IOException also receive store failures along
/// with their inner cause.
/// </summary>
internal sealed class LocalMailStoreException : IOException
{
    public LocalMailStoreException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

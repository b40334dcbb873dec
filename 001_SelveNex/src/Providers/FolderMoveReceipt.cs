namespace SelveNex.Providers;

/// <summary>
/// A crash-safe record of one folder move (to Trash, or a purge) kept by the catalog from before
/// the server command until the local result is applied. QueueOperation and QueueChunk name the
/// queued removal chunk the move belongs to, when it came from the removal queue.
/// </summary>
internal sealed record FolderMoveReceipt(
    Guid Operation,
    ProviderMailbox Mailbox,
    string Folder,
    uint Epoch,
    uint Ceiling,
    uint[] Uids,
    string State,
    FolderMoveResult? Result,
    DateTimeOffset? AppliedAt,
    Dictionary<uint, ulong>? GmailIds,
    string? TrashFolder,
    bool IsPurge,
    Guid? QueueOperation = null,
    int? QueueChunk = null);

/// <summary>
/// A crash-safe record of one whole-folder read or unread change, saved once the server applied
/// it ("ServerApplied") and cleared when the local copy follows.
/// </summary>
internal sealed record FolderFlagReceipt(
    Guid Operation,
    ProviderMailbox Mailbox,
    string Folder,
    uint Epoch,
    uint Ceiling,
    uint[] Uids,
    bool Unread,
    string State,
    DateTimeOffset StartedAt,
    Dictionary<uint, ulong>? GmailIds);

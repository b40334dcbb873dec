/*
 * Immutable records compared by value, describing folder removal: one holds an admission outcome,
 * the other a presentation snapshot.
 */
namespace SelveNex.Providers;

/// <summary>
/// Trailing parameters default to zero, null, an empty Guid or false, so callers may leave them
/// out.
/// </summary>
internal sealed record FolderRemovalAdmission(
    Guid Operation,
    int Count,
    bool Complete,
    string Notice,
    uint UidValidity = 0u,
    IReadOnlyList<uint>? Uids = null,
    Guid ConnectionId = default,
    bool SingleMessage = false,
    int IncomingCount = 0);

internal sealed record FolderRemovalPresentation(
    Guid MailboxId,
    Guid ConnectionId,
    string Folder,
    uint UidValidity,
    int Count,
    bool Complete,
    FolderRemovalSyncState SyncState,
    MailMessageAction Action,
    string Notice,
    DateTimeOffset CreatedAt,
    int IncomingCount = 0);

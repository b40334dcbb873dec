using System.Linq;

namespace SelveNex.Providers;

// The provider-owned execution state for one Move/Delete/Empty chunk. The
// feature supplies the complete target set; the provider partitions it and
// keeps the chunk as the unit that write_state refers to.
internal sealed record FolderRemovalChunk(
    int Index,
    uint[] Uids,
    Dictionary<uint, ulong>? GmailIds,
    Guid Receipt,
    int? UnreadAtAdmission = null,
    Guid? EmptyRequest = null,
    string? EmptyFolder = null,
    // The provider-reported destination and exact source UIDs from a confirmed
    // MOVE or COPY + STORE + UID EXPUNGE transaction. Null until a move has
    // been confirmed.
    FolderMoveResult? ConfirmedMove = null,
    // The exact source UIDs whose custody this chunk held before the move.
    // Null until a confirmed move exists.
    uint[]? MovedSourceUids = null,
    // True only once this chunk's unread delta has been transferred to the
    // destination.
    bool EmptyTransferred = false,
    // The unread value actually debited before the move.
    int EmptyDebited = 0,
    // Whether this unread chunk moved while it still held custody of its
    // exact previous-admission source representation.
    bool EmptyBeforeMove = false,
    // The destination epoch observed by the move transaction.
    uint? EmptyDestinationEpoch = null,
    // Latches evidence proving that this chunk's source-side effect has
    // already happened.
    bool EmptySatisfiedByObservation = false);

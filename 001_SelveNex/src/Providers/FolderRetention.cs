namespace SelveNex.Providers;

// One folder's retention work item. Pending UIDs are stored on the row so a restart resumes at the
// next unprocessed UID; Cursor is the enumeration position. PendingIndex separates "UIDs still to
// retain" (idx) from the enumeration's own scan position (scanned).
internal sealed record FolderRetention(
    Guid Id, long Revision, Guid MailboxId, Guid ConnectionId, string Folder, RetentionCursor Cursor,
    uint[] Pending, int PendingIndex, bool EnumerationFinished,
    long Discovered, long Retained, long Failed,
    bool Finished, string StopCode, DateTimeOffset StartedAt, DateTimeOffset UpdatedAt)
{
    // identity_changed: the mailbox was replaced under a live run, and the old pass's cursor, queue
    // and counters belong to the folder that is gone, so a new pass has to start.
    internal bool NeedsNewPass => StopCode == "identity_changed";
}

/// <summary>
/// Records one UID that could not be retained and why.
/// </summary>
internal sealed record RetentionFailure(uint Uid, string Reason);

// Finds where to continue a pass after interruption. The saved index is a hint, not a contract: the
// UID still at (hint-1) is verified before being trusted. On a mismatch the walk bisects — the list
// is ordered by UID, so "<= afterUid" is monotone — costing up to log2(count) uidAt calls.
internal static class RetentionPosition
{
    internal static async Task<int> FindAsync(int count, uint afterUid, int hint, Func<int, Task<uint>> uidAt)
    {
        if (count < 0 || hint < 0)
        {
            throw new ProviderMailboxException("invalid_page", null);
        }

        // afterUid 0 means nothing processed yet.
        if (afterUid == 0 || count == 0)
        {
            return 0;                                           // a fresh pass starts at the beginning
        }

        // hint-1 is the last processed slot; a match skips the search with one uidAt call. A stale
        // hint falls through to the bisect.
        if (hint > 0 && hint <= count && await uidAt(hint - 1).ConfigureAwait(false) == afterUid)
        {
            return hint;
        }

        var low = 0;
        var high = count;
        while (low < high)
        {
            // Written this way so low+high cannot overflow int.
            var middle = low + (high - low) / 2;
            // The list is ascending by UID, so "<= afterUid" is true for a prefix; low ends at the
            // first UID greater than afterUid. Example: UIDs 3,7,9,12 with afterUid 8 returns 2.
            if (await uidAt(middle).ConfigureAwait(false) <= afterUid)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }
}

/*
 * Stores folder-move and purge receipts in the provider_items table and uses them to hold back
 * conflicting actions. Saving creates or advances a receipt in a write transaction, rejecting one
 * that differs from the stored copy or overlaps another Started or Uncertain receipt; completing
 * deletes a ServerApplied receipt. The read methods list receipts awaiting completion, list
 * unresolved purges, or throw when a header falls under an unresolved move. A purge is resolved
 * against the UIDs a server still reports, and Gmail trash state is turned into explicit removed
 * or restored state for headers.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    /// <summary>
    /// Receipts are stored under the mailbox owner with a key recomputed by MoveReceiptKey, so
    /// saving the same receipt again overwrites its row instead of adding one. Nothing is written
    /// when any check throws, because the transaction is never committed.
    /// </summary>
    internal Task SaveFolderMoveReceiptAsync(FolderMoveReceipt receipt, CancellationToken token) => Run(c =>
    {
        CheckMoveReceipt(receipt);
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, receipt.Mailbox);
        string owner = Key(receipt.Mailbox.Id), key = MoveReceiptKey(receipt);
        string[]? keys = null;
        // Only a queued receipt entering Started is matched against its removal job and checked
        // for overlap with individual moves.
        if (receipt.QueueOperation is { } operation && receipt.State == "Started")
        {
            var job = RequireRemovalJob(c, tx, receipt.Mailbox, operation);
            // A chunk already behind the job reports completion, and one ahead of it is a
            // conflict. For example, NextChunk 3 with QueueChunk 2 gives
            // folder_action_batch_completed, while NextChunk 1 with QueueChunk 2 gives
            // action_conflict.
            if (job.NextChunk > receipt.QueueChunk!.Value) throw new ProviderMailboxException("folder_action_batch_completed");
            if (job.NextChunk != receipt.QueueChunk.Value) throw new ProviderMailboxException("action_conflict");
            // These keys are kept so the read-intent clearing further down can reuse them instead
            // of querying again.
            keys = MoveReceiptKeys(c, tx, receipt);
            RequireNoIndividualMoveOverlap(c, tx, owner, keys);
        }
        var old = Get<FolderMoveReceipt>(c, tx, "folder-move-receipt-v1", owner, key);
        if (old is not null)
        {
            // Re-saving an existing receipt may not change any identifying field. Only the state
            // and the applied time may differ, and only under the rule below.
            if (old.Mailbox != receipt.Mailbox || old.Operation != receipt.Operation || old.Folder != receipt.Folder ||
                old.Epoch != receipt.Epoch || old.Ceiling != receipt.Ceiling ||
                !old.Uids.AsSpan().SequenceEqual(receipt.Uids) || old.TrashFolder != receipt.TrashFolder ||
                old.IsPurge != receipt.IsPurge || old.QueueOperation != receipt.QueueOperation ||
                old.QueueChunk != receipt.QueueChunk || !EqualIds(old.GmailIds, receipt.GmailIds))
                throw new ProviderMailboxException("action_conflict");
            // Because && binds tighter than ||, a stored receipt can change state only while it is
            // still Started, and a recorded AppliedAt can never be altered. For example, Started
            // to ServerApplied passes, but ServerApplied to Uncertain throws.
            if (old.State != receipt.State && old.State != "Started" || old.AppliedAt is not null && old.AppliedAt != receipt.AppliedAt)
                throw new ProviderMailboxException("action_conflict");
        }
        else if (receipt.State == "Started")
        {
            // The half-open key range from prefix to prefix plus "~" picks out the receipts filed
            // under this connection's key prefix within the mailbox owner.
            string ownerPrefix = Key(receipt.Mailbox.ConnectionId) + "/";
            var pending = new List<FolderMoveReceipt>();
            using (var query = Command(c, tx,
                "SELECT item_key,protected_value FROM provider_items WHERE kind='folder-move-receipt-v1' AND owner=$o AND item_key>=$s AND item_key<$e;",
                ("$o", owner), ("$s", ownerPrefix), ("$e", ownerPrefix + "~")))
            using (var read = query.ExecuteReader())
                while (read.Read())
                {
                    var existing = Decode<FolderMoveReceipt>((byte[])read.GetValue(1), "folder-move-receipt-v1", owner,
                        read.GetString(0));
                    CheckMoveReceipt(existing);
                    // The key each row is stored under must equal the key recomputed from its
                    // decoded content. A mismatch means the row is not the receipt it claims to
                    // be.
                    if (MoveReceiptKey(existing) != read.GetString(0)) throw new ProviderMailboxException("identity_conflict");
                    pending.Add(existing);
                }
            // A new Started receipt is refused when any unresolved receipt shares a UID in the
            // same folder and epoch, or shares any Gmail id. For example, a stored receipt with
            // UIDs {5,7} blocks new UIDs {7,9}.
            if (pending.Any(old => old.State is "Started" or "Uncertain" &&
                ((old.Folder == receipt.Folder && old.Epoch == receipt.Epoch && old.Uids.Intersect(receipt.Uids).Any()) ||
                 (receipt.GmailIds is not null && old.GmailIds is not null && old.GmailIds.Values.Intersect(receipt.GmailIds.Values).Any()))))
                throw new ProviderMailboxException("action_uncertain");
            // Clearing read intents happens only when a fresh Started receipt is first recorded,
            // not when an existing receipt is re-saved.
            ClearMoveReadIntents(c, tx, owner, keys ?? MoveReceiptKeys(c, tx, receipt));
        }
        Put(c, tx, "folder-move-receipt-v1", owner, key, receipt);
        // Checking cancellation just before Commit means a cancelled call rolls back every write
        // made above when the transaction is disposed.
        token.ThrowIfCancellationRequested(); tx.Commit();
        return true;
    }, token);
    /// <summary>
    /// Returns only ServerApplied receipts, that is, moves the server has applied whose local
    /// completion is still outstanding. Every row scanned is decoded and verified, so one bad row
    /// fails the whole listing.
    /// </summary>
    internal Task<IReadOnlyList<FolderMoveReceipt>> PendingFolderMoveReceiptsAsync(ProviderMailbox box, CancellationToken token)
        => RunRead(c =>
        {
            using var tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            string owner = Key(box.Id), prefix = Key(box.ConnectionId) + "/";
            var pending = new List<FolderMoveReceipt>();
            using var select = Command(c, tx,
                "SELECT item_key,protected_value FROM provider_items WHERE kind='folder-move-receipt-v1' AND owner=$o AND item_key>=$s AND item_key<$e;",
                ("$o", owner), ("$s", prefix), ("$e", prefix + "~"));
            using var read = select.ExecuteReader();
            while (read.Read())
            {
                var receipt = Decode<FolderMoveReceipt>((byte[])read.GetValue(1), "folder-move-receipt-v1", owner,
                    read.GetString(0));
                CheckMoveReceipt(receipt);
                // A receipt stored under this owner and prefix but naming another mailbox is
                // treated as corrupt, not skipped.
                if (receipt.Mailbox != box || MoveReceiptKey(receipt) != read.GetString(0))
                    throw new ProviderMailboxException("identity_conflict");
                if (receipt.State == "ServerApplied") pending.Add(receipt);
            }
            return (IReadOnlyList<FolderMoveReceipt>)pending;
        }, token, false);
    /// <summary>
    /// Selects purges started outside any removal queue that are still Started or Uncertain.
    /// ResolveObservedPurgeAsync can settle these.
    /// </summary>
    internal Task<IReadOnlyList<FolderMoveReceipt>> UncertainPurgeReceiptsAsync(ProviderMailbox box, CancellationToken token)
        => RunRead(c =>
        {
            using var tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            string owner = Key(box.Id), prefix = Key(box.ConnectionId) + "/";
            var pending = new List<FolderMoveReceipt>();
            using var select = Command(c, tx,
                "SELECT item_key,protected_value FROM provider_items WHERE kind='folder-move-receipt-v1' AND owner=$o AND item_key>=$s AND item_key<$e;",
                ("$o", owner), ("$s", prefix), ("$e", prefix + "~"));
            using var read = select.ExecuteReader();
            while (read.Read())
            {
                var receipt = Decode<FolderMoveReceipt>((byte[])read.GetValue(1), "folder-move-receipt-v1", owner,
                    read.GetString(0));
                CheckMoveReceipt(receipt);
                if (receipt.Mailbox != box || MoveReceiptKey(receipt) != read.GetString(0))
                    throw new ProviderMailboxException("identity_conflict");
                if (!receipt.QueueOperation.HasValue && receipt.IsPurge &&
                    receipt.State is "Started" or "Uncertain")
                    pending.Add(receipt);
            }
            return (IReadOnlyList<FolderMoveReceipt>)pending;
        }, token, false);
    /// <summary>
    /// The observation must list the receipt's UIDs still present in the same folder and UID epoch,
    /// with no duplicates and no foreign UIDs. Otherwise it throws invalid_identity before any
    /// storage is touched.
    /// </summary>
    internal Task<FolderMoveReceipt> ResolveObservedPurgeAsync(FolderMoveReceipt receipt,
        PurgeBatchObservation observation, CancellationToken token) => Run(c =>
    {
        CheckMoveReceipt(receipt);
        if (!receipt.IsPurge || observation is null || observation.Folder != receipt.Folder ||
            observation.UidValidity != receipt.Epoch ||
            observation.ExistingUids is null || observation.ExistingUids.Length > receipt.Uids.Length ||
            observation.ExistingUids.Distinct().Count() != observation.ExistingUids.Length ||
            observation.ExistingUids.Any(uid => !receipt.Uids.Contains(uid)))
            throw new ProviderMailboxException("invalid_identity");
        var present = observation.ExistingUids.ToHashSet();
        uint[] absent = receipt.Uids.Where(uid => !present.Contains(uid)).ToArray();
        // When a Gmail purge is only partly or fully gone, the outcome is not settled here; it
        // stays uncertain.
        if (receipt.Mailbox.IsGmail && absent.Length > 0) throw new ProviderMailboxException("action_uncertain");
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, receipt.Mailbox);
        string owner = Key(receipt.Mailbox.Id), key = MoveReceiptKey(receipt);
        var current = Get<FolderMoveReceipt>(c, tx, "folder-move-receipt-v1", owner, key) ??
            throw new ProviderMailboxException("action_conflict");
        CheckMoveReceipt(current);
        // The stored receipt must still be an open purge identical to the caller's copy, so two
        // resolutions cannot both succeed.
        if (!current.IsPurge || current.State is not ("Started" or "Uncertain") ||
            current.Mailbox != receipt.Mailbox || current.Folder != receipt.Folder ||
            current.Epoch != receipt.Epoch || current.Ceiling != receipt.Ceiling ||
            current.TrashFolder != receipt.TrashFolder || !current.Uids.AsSpan().SequenceEqual(receipt.Uids) ||
            !EqualIds(current.GmailIds, receipt.GmailIds))
            throw new ProviderMailboxException("action_conflict");
        FolderMoveReceipt? replacement = null;
        // The three outcomes are chosen by absent.Length. If every UID is gone, the receipt
        // becomes ServerApplied with an empty UID map. If some are gone, the original is Rejected
        // and a new receipt with a fresh operation id covers only the absent UIDs. If none are
        // gone, the receipt is Rejected.
        var resolved = current with {State = "Rejected"};
        if (absent.Length == current.Uids.Length)
            resolved = current with {State = "ServerApplied", AppliedAt = DateTimeOffset.UtcNow,
                Result = new FolderMoveResult(current.Folder, null, new Dictionary<uint, uint>(), current.GmailIds)};
        else if (absent.Length > 0)
        {
            // For example, with UIDs {1,2,3} and observed {2}, absent is {1,3}. The replacement
            // holds {1,3} as ServerApplied, and the original row becomes Rejected.
            replacement = current with {Operation = Guid.NewGuid(), Uids = absent, State = "ServerApplied",
                AppliedAt = DateTimeOffset.UtcNow, Result = new FolderMoveResult(current.Folder, null,
                    new Dictionary<uint, uint>(), null), GmailIds = null};
            CheckMoveReceipt(replacement);
            Put(c, tx, "folder-move-receipt-v1", owner, MoveReceiptKey(replacement), replacement);
        }
        if (replacement is null) CheckMoveReceipt(resolved);
        Put(c, tx, "folder-move-receipt-v1", owner, key, resolved);
        token.ThrowIfCancellationRequested(); tx.Commit();
        return replacement ?? resolved;
    }, token);
    /// <summary>
    /// Throws action_uncertain when the header's folder, UID epoch and UID fall inside an
    /// unresolved receipt. In Gmail mailboxes it also throws when the message's positive Gmail id
    /// is one of the receipt's Gmail ids.
    /// </summary>
    internal Task RequireNoUncertainFolderMoveAsync(ProviderMailbox box, ProviderHeader header,
        CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), prefix = Key(box.ConnectionId) + "/";
        using var select = Command(c, tx,
            "SELECT item_key,protected_value FROM provider_items WHERE kind='folder-move-receipt-v1' AND owner=$o AND item_key>=$s AND item_key<$e;",
            ("$o", owner), ("$s", prefix), ("$e", prefix + "~"));
        using var read = select.ExecuteReader();
        while (read.Read())
        {
            // Cancellation is checked per row because this scan may decode many receipts.
            token.ThrowIfCancellationRequested();
            var receipt = Decode<FolderMoveReceipt>((byte[])read.GetValue(1), "folder-move-receipt-v1", owner,
                read.GetString(0));
            CheckMoveReceipt(receipt);
            if (receipt.Mailbox != box || MoveReceiptKey(receipt) != read.GetString(0))
                throw new ProviderMailboxException("identity_conflict");
            if (receipt.State is "Started" or "Uncertain")
            {
                bool matches = receipt.Folder == header.Folder && receipt.Epoch == header.UidValidity &&
                    receipt.Uids.Contains(header.Uid);
                if (!matches && box.IsGmail && header.GmailMessageId is > 0 &&
                    receipt.GmailIds is not null && receipt.GmailIds.Values.Contains(header.GmailMessageId.Value))
                    matches = true;
                if (matches) throw new ProviderMailboxException("action_uncertain");
            }
        }
        return true;
    }, token, false);

    /// <summary>
    /// Only a receipt still stored as ServerApplied, with a matching operation and UID list, can be
    /// completed.
    /// </summary>
    internal Task CompleteFolderMoveReceiptAsync(FolderMoveReceipt receipt, CancellationToken token) =>
        Run(c =>
        {
            CheckMoveReceipt(receipt);
            using var tx = c.BeginTransaction();
            RequireProfile(c, tx, receipt.Mailbox);
            string owner = Key(receipt.Mailbox.Id), key = MoveReceiptKey(receipt);
            var old = Get<FolderMoveReceipt>(c, tx, "folder-move-receipt-v1", owner, key);
            if (old?.State != "ServerApplied" || old.Operation != receipt.Operation ||
                old.Mailbox != receipt.Mailbox || old.Folder != receipt.Folder || old.Epoch != receipt.Epoch ||
                old.IsPurge != receipt.IsPurge || !old.Uids.AsSpan().SequenceEqual(receipt.Uids))
                throw new ProviderMailboxException("action_conflict");
            // Queued-removal bookkeeping is updated in the same transaction as the delete, so both
            // happen or neither does.
            CompleteQueuedRemovalReceipt(c, tx, old);
            using var delete = Command(c, tx,
                "DELETE FROM provider_items WHERE kind='folder-move-receipt-v1' AND owner=$o AND item_key=$k;",
                ("$o", owner), ("$k", key)); delete.ExecuteNonQuery();
            token.ThrowIfCancellationRequested(); tx.Commit();
            return true;
        }, token);
    /// <summary>
    /// Applies to Gmail headers with a positive message id that have a trash state. Nothing happens
    /// when the trash is not permanent and the header is seen in the trash destination itself, or
    /// when a folder removal is pending.
    /// </summary>
    void ApplyGmailTrashObservation(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, ProviderHeader incoming,
        DateTimeOffset? observedAt)
    {
        if (!box.IsGmail || incoming.GmailMessageId is not > 0) return;
        GmailTrashState? state = Get<GmailTrashState>(c, tx, "gmail-trash-state-v1", Key(box.Id),
            GmailKey(box, incoming.GmailMessageId.Value));
        if (state is null || !state.Permanent && incoming.Folder == state.Destination) return;
        if (PendingFolderRemoval(c, tx, box, incoming)) return;
        string owner = Key(box.Id), key = HeaderKey(box, incoming);
        var explicitState = Get<ProviderExplicitState>(c, tx, "explicit-state-v1", owner, key);
        // A lifted comparison with a null observedAt is false, so such calls fall through to
        // marking the header removed. A non-permanent trash seen later elsewhere counts as a
        // restore.
        if (!state.Permanent && observedAt > state.AppliedAt)
        {
            // Only a removal made by this same trash, and no newer than it, is undone. A later
            // explicit removal is left in place.
            if (explicitState is null)
                Put(c, tx, "explicit-state-v1", owner, key, new ProviderExplicitState(incoming,
                    null, null, false, null, observedAt.Value, true, null, null, null, null, null));
            else if (explicitState.Removed && explicitState.Destination == state.Destination &&
                explicitState.AppliedAt <= state.AppliedAt)
                Put(c, tx, "explicit-state-v1", owner, key, explicitState with
                    {Removed = false, Destination = null, AppliedAt = observedAt.Value});
            // RestoredAt is written once. The return is unconditional, so the restore path never
            // reaches the removal below.
            if (state.RestoredAt is null)
                Put(c, tx, "gmail-trash-state-v1", owner, GmailKey(box, incoming.GmailMessageId.Value),
                    state with {RestoredAt = observedAt}); return;
        }
        // A message already restored and explicitly not removed is not marked removed again by an
        // older or permanent trash record.
        if (state.RestoredAt is not null && explicitState is { Removed: false }) return;
        Put(c, tx, "explicit-state-v1", owner, key, (explicitState ?? new ProviderExplicitState(incoming,
            null, null, false, null, default, false, null, null, null, null, null)) with
            {Removed = true, Destination = state.Destination, AppliedAt = state.AppliedAt, ServerConfirmed = true});
    }
    /// <summary>
    /// Keeps the given headers that have a pending folder removal or whose explicit state says
    /// Removed, in their input order.
    /// </summary>
    internal Task<IReadOnlyList<ProviderHeader>> RemovedCaptureHeadersAsync(ProviderMailbox box,
        IReadOnlyList<ProviderHeader> headers, CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        return (IReadOnlyList<ProviderHeader>)headers.Where(header => PendingFolderRemoval(c, tx, box, header) ||
                Get<ProviderExplicitState>(c, tx, "explicit-state-v1", Key(box.Id), HeaderKey(box, header))?.Removed == true)
            .ToArray();
    }, token, false);

    /// <summary>
    /// For Gmail mailboxes with an observation time, returns the stored copies of headers whose
    /// non-permanent trash was applied before observedAt and which now appear outside the trash
    /// destination.
    /// </summary>
    internal Task<IReadOnlyList<ProviderHeader>> RestoredGmailHeadersAsync(ProviderMailbox box,
        IReadOnlyList<ProviderHeader> headers, DateTimeOffset? observedAt, CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        var restored = new List<ProviderHeader>();
        if (!box.IsGmail || observedAt is null || !HasGmailTrashStates(c, tx, box)) return restored;
        foreach (ProviderHeader header in headers)
        {
            if (PendingFolderRemoval(c, tx, box, header) || header.GmailMessageId is not > 0) continue;
            GmailTrashState? state = Get<GmailTrashState>(c, tx, "gmail-trash-state-v1", Key(box.Id),
                GmailKey(box, header.GmailMessageId.Value));
            // state?.Permanent != false skips both a missing state and a permanent one.
            if (state?.Permanent != false || header.Folder == state.Destination || observedAt <= state.AppliedAt)
                continue;
            // The stored header, not the incoming one, is returned, and headers with no stored
            // copy are skipped.
            ProviderHeader? current = Get<ProviderHeader>(c, tx, "header", Key(box.Id), HeaderKey(box, header));
            if (current is null || Get<ProviderExplicitState>(c, tx, "explicit-state-v1", Key(box.Id), HeaderKey(box, header))?.Removed == true)
                continue;
            restored.Add(current);
        }
        return (IReadOnlyList<ProviderHeader>)restored;
    }, token, false);

}

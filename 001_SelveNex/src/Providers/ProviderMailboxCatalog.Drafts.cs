/*
 * Keeps per-mailbox records in the provider_items table, keyed by kind, owner and item key, for
 * three jobs: deferred emptying of a folder that a delete job moved messages into, listing the
 * folders available for download, and storing mail drafts with their outbox index. Each write runs
 * in one transaction that commits only after a last cancellation check, so a cancelled or failed
 * call leaves nothing half written. A deferred empty starts when ClaimIncomingPurgeChunk marks
 * chunks of the parent job. RecordDeferredMoveProof adds move proof to a chunk.
 * MaterializeDeferredEmptyAsync then finishes the removal, or HoldDeferredEmptyAsync sends the job
 * to attention instead. Draft state changes keep a second outgoing-draft record in step with the
 * main draft record, which OutgoingDraftsAsync reads.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    /// <summary>
    /// Marks one chunk of a delete job's removal as claimed by an empty request for the job's
    /// destination folder, and returns how many unread messages that chunk takes out of the folder.
    /// Any mismatch between the claim and the stored job or chunk throws folder_changed, so a stale
    /// claim changes nothing.
    /// </summary>
    private int ClaimIncomingPurgeChunk(SqliteConnection c, SqliteTransaction tx,
        ProviderMailbox box, string folder, Guid request, IncomingPurgeChunk claim)
    {
        var parent = RequireRemovalJob(c, tx, box, claim.Operation);
        // && binds tighter than ||, so a DeferredEmptyFolder only rejects the claim when it is set
        // to a different folder. The index must lie in 0..Chunks-1.
        if (request == Guid.Empty || parent.Action != MailMessageAction.Delete ||
            parent.Destination != folder ||
            parent.DeferredEmptyFolder is { } deferred &&
                deferred != folder ||
            claim.Index < 0 || claim.Index >= parent.Chunks)
        {
            throw new ProviderMailboxException("folder_changed");
        }
        var current = ReadRemovalChunk(c, tx, parent, claim.Index);
        // The claim must match the stored receipt and UID count, its unread count must lie in
        // 0..Count, the chunk must not be claimed already, and a chunk the job has already passed
        // must carry a recorded move.
        if (current.Receipt != claim.Receipt ||
            current.Uids.Length != claim.Count || claim.Unread is < 0 || claim.Unread > claim.Count ||
            current.EmptyRequest is not null ||
            current.Index < parent.NextChunk && current.MovedSourceUids is null)
        {
            throw new ProviderMailboxException("folder_changed");
        }
        // The caller's unread count is trusted only when no move was recorded and the
        // destination's unread totals were already applied. Example: Unread 3 with no move and
        // applied totals gives 3, otherwise 0.
        var countUnread = current.MovedSourceUids is null && parent.DestinationUnreadApplied;
        var debited = countUnread ? claim.Unread : 0;
        // An epoch of 0 is stored as no epoch at all.
        var sourceEpoch = Get<uint>(c, tx, "folder-current-epoch", Key(box.Id), FolderKey(box, folder));
        current = current with { EmptyRequest = request, EmptyFolder = folder,
            EmptyBeforeMove = countUnread, EmptyDestinationEpoch = sourceEpoch == 0 ? null : sourceEpoch };
        // When the chunk has a confirmed move into this folder, the caller's count is dropped and
        // unread messages are counted again from the stored destination headers.
        if (CanTransfer(current))
        {
            debited = 0;
            var move = current.ConfirmedMove!;
            var epoch = Get<uint>(c, tx, "folder-current-epoch",
                Key(box.Id), FolderKey(box, folder));
            var destinationEpoch = move.DestinationValidity!.Value;
            // The destination UIDs are only valid under the UID validity the move reported. If the
            // folder's epoch has changed, they could name other messages.
            if (epoch != destinationEpoch)
            {
                throw new ProviderMailboxException("folder_changed");
            }
            // UIDs in the destination folder that already have a removal pending. Such a UID must
            // not be counted twice.
            var pendingMask = PendingRemovals(c, tx, box).Uids
                .GetValueOrDefault((folder, destinationEpoch));
            foreach (var (source, destination) in move.DestinationUids)
            {
                // Only folder, epoch and UID are filled in. This header exists only to build the
                // storage key of the moved message.
                var identity = new ProviderHeader(
                    folder, destinationEpoch, destination, "", "", "", "",
                    null, 0, false, false, null, null, null, null,
                    GmailMessageId: null, SizeIsExact: true);
                var key = HeaderKey(box, identity);
                var retained = Get<ProviderHeader>(c, tx, "header", Key(box.Id), key);
                var explicitState = Get<ProviderExplicitState>(
                    c, tx, "explicit-state-v1", Key(box.Id), key);
                // The stored header must be the same message the move produced (on Gmail also the
                // same message id), must not be explicitly removed, and must not already be
                // pending removal.
                if (retained is null || retained.Folder != folder ||
                    retained.Uid != destination || retained.UidValidity != destinationEpoch ||
                    box.IsGmail && retained.GmailMessageId !=
                        move.GmailIds?.GetValueOrDefault(source) ||
                    explicitState?.Removed == true ||
                    pendingMask?.Contains(destination) == true)
                {
                    throw new ProviderMailboxException("folder_changed");
                }
                // The unread flag comes from the explicit state first, then the read-state record,
                // then the header itself. Example: explicit null and read-state unread counts 1.
                if (explicitState?.Unread ??
                    Get<ProviderReadState>(c, tx, "read-state", Key(box.Id), key)
                        ?.Header.Unread ??
                        retained.Unread)
                {
                    debited++;
                }
            }
        }
        SaveRemovalChunk(c, tx, parent, current with { EmptyDebited = debited });
        // Attention stays set once raised. It is also raised when this chunk has moved UIDs that
        // cannot all be mapped to destination UIDs.
        var unprovenMove = parent.DeferredAttention || IncompleteMoveProof(current);
        // checked makes an overflowing DeferredCount throw, which rolls back the transaction. The
        // job becomes NeedsAttention only when attention is needed and every chunk has already
        // been processed.
        SaveDeferredParent(c, tx, parent with { DeferredEmptyFolder = folder,
            DeferredAt = DateTimeOffset.UtcNow,
            DeferredCount = checked(parent.DeferredCount + claim.Count),
            DeferredMapped = parent.DeferredMapped || CanTransfer(current),
            DeferredAttention = unprovenMove, ObservedMoveThrough = Math.Min(
                parent.ObservedMoveThrough, claim.Index),
            State = unprovenMove && parent.NextChunk == parent.Chunks
                ? nameof(FolderRemovalSyncState.NeedsAttention) : parent.State,
            Notice = unprovenMove ? MissingMoveProof : parent.Notice });
        return debited;
    }

    /// <summary>
    /// A chunk is transferable when it is claimed and not yet settled, and its confirmed move went
    /// into the claimed folder with a positive validity and at least one mapped UID. Every mapped
    /// UID must lie in 1..uint.MaxValue-1.
    /// </summary>
    private static bool CanTransfer(FolderRemovalChunk chunk) =>
        !chunk.EmptyTransferred && !chunk.EmptySatisfiedByObservation &&
        chunk.EmptyRequest is not null && chunk.ConfirmedMove is { } move &&
        move.DestinationValidity is > 0 &&
        move.Destination == chunk.EmptyFolder && move.DestinationUids.Count > 0 &&
        move.DestinationUids.Values.All(static uid => uid is > 0 and < uint.MaxValue);

    /// <summary>
    /// True only when some UIDs were recorded as moved but the move cannot be transferred, or the
    /// recorded UIDs do not cover the whole chunk. Example: 4 of 5 UIDs moved gives true.
    /// </summary>
    private static bool IncompleteMoveProof(FolderRemovalChunk chunk) => chunk.MovedSourceUids
        is { } moved && (!CanTransfer(chunk) || moved.Length != chunk.Uids.Length);

    /// <summary>
    /// Records which source UIDs of a delete chunk were moved, together with the server's mapping,
    /// at most once per chunk. Later calls for a chunk that already has proof return without doing
    /// anything.
    /// </summary>
    private void RecordDeferredMoveProof(SqliteConnection c, SqliteTransaction tx,
        FolderRemovalJob parent, FolderRemovalChunk chunk, uint[] moved,
        FolderMoveResult? result)
    {
        if (parent.Action != MailMessageAction.Delete || chunk.MovedSourceUids is not null)
        {
            return;
        }
        // The moved UIDs must be distinct and belong to the chunk. A result must go to the job's
        // destination, map only moved UIDs, and, if it maps any UIDs, map every one of them.
        // Otherwise the call throws action_conflict.
        if (moved.Any(uid => !chunk.Uids.Contains(uid)) ||
            moved.Distinct().Count() != moved.Length ||
            result is not null && (result.Destination != parent.Destination ||
                result.DestinationUids.Keys.Any(uid => !moved.Contains(uid)) ||
                result.DestinationUids.Count > 0 &&
                    result.DestinationUids.Count != moved.Length))
        {
            throw new ProviderMailboxException("action_conflict");
        }
        var recorded = chunk with { ConfirmedMove = result, MovedSourceUids = moved };
        SaveRemovalChunk(c, tx, parent, recorded);
        // A chunk that is already claimed by an empty request updates the parent's mapped and
        // attention flags. An unclaimed chunk only bumps the mailbox's removal index.
        if (recorded.EmptyRequest is not null)
        {
            SaveDeferredParent(c, tx, parent with { DeferredMapped =
                    parent.DeferredMapped || CanTransfer(recorded),
                DeferredAttention = parent.DeferredAttention || IncompleteMoveProof(recorded) });
        }
        else
        {
            BumpRemovalIndex(c, tx, parent.Mailbox);
        }
    }

    /// <summary>
    /// Finishes the deferred removal of the empty folder, using the folder move that was taken for
    /// the job. Returns false without writing anything when the job needs attention. Throws
    /// folder_changed when no taken move exists.
    /// </summary>
    internal Task<bool> MaterializeDeferredEmptyAsync(FolderRemovalJob source, CancellationToken token) =>
        Run(c =>
        {
            using var tx = c.BeginTransaction();
            var parent = RequireRemovalJob(c, tx, source.Mailbox, source.Operation);
            if (parent.DeferredAttention)
            {
                return false;
            }
            var result = TakenFolderMove(c, tx, parent.Mailbox, Key(parent.Mailbox.Id), parent.DeferredEmptyFolder);
            var transferred = FinishMailboxRemoval(
                c, tx, result ?? throw new ProviderMailboxException("folder_changed"),
                ref parent, parent.DeferredCount, mapLocationLoss: false);
            // Pending Empty and MoveMessages operations on the folder are completed only when the
            // transfer succeeded, and only up to the job's deferred revision.
            if (transferred)
            {
                CompletePendingFolderOperation(c, tx, parent.Mailbox, parent.DeferredEmptyFolder,
                    [FolderPendingOperations.Empty, FolderPendingOperations.MoveMessages],
                    parent.DeferredRevision);
            }
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return transferred;
        }, token);

    /// <summary>
    /// Withdraws the transfer of a mapped deferred empty and marks the job for attention. It acts
    /// only if the job is still mapped and still at the caller's revision, so a job that changed
    /// since it was read is left as it is.
    /// </summary>
    internal Task HoldDeferredEmptyAsync(FolderRemovalJob source, CancellationToken token) =>
        Run(c =>
        {
            using var tx = c.BeginTransaction();
            var parent = RequireRemovalJob(c, tx, source.Mailbox, source.Operation);
            if (!parent.DeferredMapped || parent.DeferredRevision != source.DeferredRevision)
            {
                return false;
            }
            SaveDeferredParent(c, tx, parent with { DeferredMapped = false, DeferredAttention = true,
                State = parent.NextChunk == parent.Chunks
                    ? nameof(FolderRemovalSyncState.NeedsAttention) : parent.State,
                Notice = MissingMoveProof });
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);

    /// <summary>
    /// Builds the list of folders that can be downloaded, plus the folders that are ready to open
    /// despite an error, and a signature over both.
    /// </summary>
    internal Task<CatalogDownloadInventory> DownloadInventoryAsync(
        ProviderMailbox box, CancellationToken token) =>
        RunRead(c =>
        {
            // The read uses a deferred transaction, so every folder record it reads comes from one
            // view of the store.
            using var tx = c.BeginTransaction(deferred: true);
            RequireProfile(c, tx, box);
            var owner = Key(box.Id);
            var inventory = Get<DownloadFolderInventory>(
                c, tx, "folder-inventory-v1", owner, Key(box.ConnectionId));
            var items = new List<ProviderFolder>();
            if (inventory is not null)
            {
                // A saved inventory may name at most 5000 folders, each only once. Each one must
                // resolve to a stored folder whose path gives back the same key.
                if (inventory.FolderKeys.Length > 5000 ||
                    inventory.FolderKeys.Distinct(StringComparer.Ordinal).Count() !=
                    inventory.FolderKeys.Length)
                {
                    throw new ProviderMailboxException("invalid_folders");
                }
                foreach (var key in inventory.FolderKeys)
                {
                    token.ThrowIfCancellationRequested();
                    var folder = Get<ProviderFolder>(c, tx, "folder", owner, key);
                    if (folder is null || FolderKey(box, folder.Path) != key)
                    {
                        throw new ProviderMailboxException("identity_conflict");
                    }
                    items.Add(folder);
                }
            }
            else
            {
                // One provider envelope item is one Folder; scan only the
                // mailbox prefix.
                using var command = Command(c, tx,
                    "SELECT item_key,protected_value FROM provider_items " +
                    "WHERE kind='folder' AND owner=$o AND item_key>=$s AND item_key<$e " +
                    "LIMIT 5001;",
                    ("$o", owner), ("$s", Key(box.ConnectionId) + "/"),
                    ("$e", Key(box.ConnectionId) + "/~"));
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    var key = reader.GetString(0);
                    var folder = Decode<ProviderFolder>(
                        (byte[])reader.GetValue(1), "folder", owner, key);
                    // The query reads up to 5001 rows, so reaching the 5001st row trips the
                    // items.Count == 5000 test and throws invalid_folders.
                    if (FolderKey(box, folder.Path) != key ||
                        items.Count == 5000)
                    {
                        throw new ProviderMailboxException("invalid_folders");
                    }
                    items.Add(folder);
                }
            }
            // OrderByDescending on a bool puts the root inbox first. The other folders follow in
            // ordinal path order.
            var folders = items
                .OrderByDescending(MailFolderPresentation.IsRootInbox)
                .ThenBy(f => f.Path, StringComparer.Ordinal)
                .ToArray();
            var ready = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            // Only entries the mailbox job has already reached (index below NextIndex) are
            // considered. An openable entry in one of the three error states marks its folder as
            // ready, stamped with the job's last update time.
            if (MailboxJob(c, tx, box) is { } job)
            {
                for (var i = 0; i < job.NextIndex; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var entry = MailboxEntry(c, tx, box, job, i);
                    if (entry.CanOpen && entry.State is "folder_missing"
                        or "unsupported_folder" or "identity_changed")
                    {
                        ready[entry.Folder] = job.UpdatedAt;
                    }
                }
            }
            // Without a recorded change time, the last check time is used.
            var changed = inventory?.ChangedAt ?? inventory?.CheckedAt;
            // Serializing the change time, the folder list and the ready map means the SHA-256 hex
            // signature changes whenever any of them changes.
            var signature = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                new { changedAt = changed, folders, ready })));
            return new CatalogDownloadInventory(folders, inventory?.CheckedAt,
                signature, ready, changed);
        }, token);

    internal Task<CatalogFolderDownloadStatus> DownloadFolderStatusAsync(
        ProviderMailbox box, string folder, CancellationToken token) =>
        RunRead(c => ReadFolderDownloadStatus(c, box, folder, token), token);

    /// <summary>
    /// Returns the stored draft metadata, or null when no draft with this id is stored.
    /// </summary>
    internal Task<MailDraftInfo?> DraftInfoAsync(ProviderMailbox box, string id,
        CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(deferred: true);
        RequireProfile(c, tx, box);
        return Get<MailDraftInfo>(c, tx, DraftInfoKind, Key(box.Id), PayloadKey(box, id));
    }, token);

    /// <summary>
    /// A missing payload is rejected as draft_corrupt before any store work starts.
    /// </summary>
    internal Task<MailDraftInfo> SaveDraftAsync(ProviderMailbox box, MailDraftInfo draft,
        long? expectedRevision, byte[]? payload, CancellationToken token) =>
        Run(c => StoreDraft(c, box, draft, expectedRevision,
            payload ?? throw new ProviderMailboxException("draft_corrupt"), token), token);

    /// <summary>
    /// Moves a draft from the expected state to the next one, optionally writing the outgoing
    /// payload, and returns the saved record with a fresh receipt. If the stored state or
    /// fingerprint differs from what the caller expects, it throws draft_conflict.
    /// </summary>
    internal Task<MailDraftInfo> ChangeDraftStateAsync(ProviderMailbox box, string id,
        string expected, string next, byte[]? outgoing, string? notice,
        CancellationToken token, string? expectedFingerprint = null) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, box);
        var key = PayloadKey(box, id);
        var owner = Key(box.Id);
        var current = Get<MailDraftInfo>(c, tx, DraftInfoKind, owner, key) ??
            throw new ProviderMailboxException("draft_missing");
        // Queued is reachable only from Draft or SendFailed, or from Sending when the notice is
        // the retry notice. Automatic replies may never be Queued or SendFailed.
        if (current.State != expected ||
            next is not ("Draft" or "Queued" or "Sending" or "SendFailed" or "Sent" or
                "Uncertain" or "Discarded") ||
            current.IsAutomaticReply && next is ("Queued" or "SendFailed") ||
            next == "Queued" && expected is not ("Draft" or "SendFailed") &&
                (expected != "Sending" || notice != OutgoingRetryNotice))
        {
            throw new ProviderMailboxException("draft_conflict");
        }
        if (expectedFingerprint is not null && current.Fingerprint != expectedFingerprint)
        {
            throw new ProviderMailboxException("draft_conflict");
        }
        // Queuing, and starting to send a queued draft, both require an active profile.
        if (next == "Queued" || expected == "Queued" && next == "Sending")
        {
            RequireActiveProfile(c, tx, box);
        }
        // Before an automatic reply is sent, its source message must still be stored with the same
        // message id and no source issue, in the folder's current epoch, and must not be removed
        // or pending folder removal.
        if (expected == "Draft" && next == "Sending" && current.IsAutomaticReply)
        {
            RequireActiveProfile(c, tx, box);
            var source = current.AutomaticSource ??
                throw new ProviderMailboxException("responder_source_changed");
            var headerKey = HeaderKey(box, source);
            var header = Get<ProviderHeader>(c, tx, "header", owner, headerKey);
            if (source.StoredMessageId is null || header is null ||
                header.StoredMessageId != source.StoredMessageId ||
                header.SourceIssue is not null ||
                Get<uint>(c, tx, "folder-current-epoch", owner,
                    FolderKey(box, header.Folder)) != header.UidValidity ||
                Get<ProviderExplicitState>(c, tx, "explicit-state-v1", owner,
                    headerKey)?.Removed == true ||
                PendingFolderRemoval(c, tx, box, header))
            {
                throw new ProviderMailboxException("responder_source_changed");
            }
        }
        if (outgoing is not null)
        {
            WritePayload(c, tx, box, "outgoing", id, outgoing, token);
        }
        // Every change gets a new receipt, so a caller holding an older receipt can tell the
        // record has changed.
        var saved = current with
        {
            State = next,
            UpdatedAt = DateTimeOffset.UtcNow,
            Receipt = Guid.NewGuid().ToString("N"),
            Notice = notice,
        };
        Put(c, tx, DraftInfoKind, owner, key, saved);
        // The outgoing copy is written on entering any outbox state, overwritten when moving
        // between outbox states, and deleted on leaving them. Automatic replies never get an
        // outgoing copy.
        if (!saved.IsAutomaticReply)
        {
            if (IsOutboxState(next))
            {
                Put(c, tx, OutgoingDraftKind, owner, key, saved);
            }
            else if (IsOutboxState(expected))
            {
                DeleteOutgoingDraft(c, tx, owner, key);
            }
        }
        // Sent and Discarded are final, so the draft's notes are deleted.
        if (next is "Sent" or "Discarded")
        {
            DeleteDraftNotes(c, tx, owner, key);
        }
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return saved;
    }, token);

    /// <summary>
    /// Lists the user's drafts with the newest first. Discarded drafts and automatic replies are
    /// left out. At most 1000 stored rows in the connection's key range are read.
    /// </summary>
    internal Task<IReadOnlyList<MailDraftInfo>> DraftsAsync(ProviderMailbox box, CancellationToken token) =>
        RunRead<IReadOnlyList<MailDraftInfo>>(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireProfile(c, tx, box);
            var owner = Key(box.Id);
            var connection = Key(box.ConnectionId) + '/';
            const int maximum = 1000;
            using var cmd = Command(c, tx,
                "SELECT item_key,protected_value FROM provider_items " +
                "WHERE kind='draft-info-v1' AND owner=$o AND item_key>=$s AND item_key<$e " +
                $"LIMIT {maximum};", ("$o", owner), ("$s", connection), ("$e", connection + '~'));
            using var reader = cmd.ExecuteReader();
            var drafts = new List<MailDraftInfo>();
            while (reader.Read())
            {
                var storedKey = reader.GetString(0);
                var draft = Decode<MailDraftInfo>((byte[])reader.GetValue(1), DraftInfoKind, owner, storedKey);
                // A record stored under a key that does not match its own id is treated as
                // corruption.
                if (PayloadKey(box, draft.Id) != storedKey)
                {
                    throw new ProviderMailboxException("draft_corrupt");
                }
                if (draft.State != "Discarded" && !draft.IsAutomaticReply)
                {
                    drafts.Add(draft);
                }
            }
            return drafts.OrderByDescending(d => d.UpdatedAt).ToArray();
        }, token);

    /// <summary>
    /// Returns the outbox drafts from the outgoing index. On first use it builds that index from
    /// the main draft records and then reads the index again.
    /// </summary>
    internal async Task<IReadOnlyList<MailDraftInfo>> OutgoingDraftsAsync(ProviderMailbox box, CancellationToken token)
    {
        var owner = Key(box.Id);
        var connection = Key(box.ConnectionId);
        var indexed = await ReadOutgoingDraftIndexAsync(box, owner, connection, token).ConfigureAwait(false);
        if (indexed is not null)
        {
            return indexed;
        }
        // The keys of outbox drafts are collected in a read transaction. They are checked again
        // when the index is written.
        var legacy = await RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireProfile(c, tx, box);
            return ReadDraftRange(c, tx, box, owner, connection, DraftInfoKind, token)
                .Where(draft => !draft.IsAutomaticReply && IsOutboxState(draft.State))
                .Select(draft => PayloadKey(box, draft.Id))
                .ToArray();
        }, token).ConfigureAwait(false);
        await Run(c =>
        {
            using var tx = c.BeginTransaction();
            RequireProfile(c, tx, box);
            // Another call may have built the index since the read, so the index flag is checked
            // again. Each draft is reloaded so that only drafts still in an outbox state are
            // copied.
            if (!Get<bool>(c, tx, OutgoingDraftIndexKind, owner, connection))
            {
                foreach (var key in legacy)
                {
                    token.ThrowIfCancellationRequested();
                    var legacyDraft = Get<MailDraftInfo>(
                        c, tx, DraftInfoKind, owner, key);
                    if (legacyDraft is not null && !legacyDraft.IsAutomaticReply &&
                        IsOutboxState(legacyDraft.State))
                    {
                        Put(c, tx, OutgoingDraftKind, owner, key, legacyDraft);
                    }
                }
                Put(c, tx, OutgoingDraftIndexKind, owner, connection, true);
            }
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token).ConfigureAwait(false);
        // After the build the index flag is set, so a null here means the index could not be read
        // back, and the call throws draft_corrupt.
        return await ReadOutgoingDraftIndexAsync(box, owner, connection, token).ConfigureAwait(false) ??
            throw new ProviderMailboxException("draft_corrupt");
    }

    /// <summary>
    /// Returns null when the index flag has not been set for this connection. Otherwise returns the
    /// indexed outbox drafts, oldest first with ties broken by id.
    /// </summary>
    private Task<IReadOnlyList<MailDraftInfo>?> ReadOutgoingDraftIndexAsync(
        ProviderMailbox box, string owner, string connection, CancellationToken token) =>
        RunRead<IReadOnlyList<MailDraftInfo>?>(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireProfile(c, tx, box);
            return Get<bool>(c, tx, OutgoingDraftIndexKind, owner, connection)
                ? ReadDraftRange(c, tx, box, owner, connection,
                        OutgoingDraftKind, token).OrderBy(draft => draft.UpdatedAt)
                    .ThenBy(draft => draft.Id, StringComparer.Ordinal).ToArray()
                : null;
        }, token);

    /// <summary>
    /// A lazy iterator that reads its rows inside the caller's transaction. The caller must finish
    /// enumerating (both callers use ToArray) before the transaction and reader close.
    /// </summary>
    private IEnumerable<MailDraftInfo> ReadDraftRange(SqliteConnection c,
        SqliteTransaction tx, ProviderMailbox box, string owner,
        string connection, string kind, CancellationToken token)
    {
        const int maximum = 1000;
        using var cmd = Command(c, tx,
            "SELECT item_key,protected_value FROM provider_items " +
            "WHERE kind=$k AND owner=$o AND item_key>=$s AND item_key<$e " +
            $"LIMIT {maximum + 1};", ("$k", kind), ("$o", owner),
            ("$s", connection + '/'), ("$e", connection + "/~"));
        using var reader = cmd.ExecuteReader();
        var count = 0;
        while (reader.Read())
        {
            token.ThrowIfCancellationRequested();
            var storedKey = reader.GetString(0);
            var draft = Decode<MailDraftInfo>(
                (byte[])reader.GetValue(1), kind, owner, storedKey);
            if (PayloadKey(box, draft.Id) != storedKey)
            {
                throw new ProviderMailboxException("draft_corrupt");
            }
            // The count includes rows that are filtered out. The 1001st row throws draft_limit,
            // and its key is checked before the count.
            if (count++ == maximum)
            {
                throw new ProviderMailboxException("draft_limit");
            }
            if (!draft.IsAutomaticReply && IsOutboxState(draft.State))
            {
                yield return draft;
            }
        }
    }

    private static bool IsOutboxState(string? state) => state is
        "Queued" or "Sending" or "SendFailed" or "Uncertain";

    /// <summary>
    /// Deletes only the outgoing copy of one draft. If no copy exists, the delete affects no rows.
    /// </summary>
    private static void DeleteOutgoingDraft(SqliteConnection c, SqliteTransaction tx,
        string owner, string key)
    {
        using var cmd = Command(c, tx,
            "DELETE FROM provider_items WHERE kind=$kind AND owner=$owner AND item_key=$key;",
            ("$kind", OutgoingDraftKind), ("$owner", owner), ("$key", key));
        cmd.ExecuteNonQuery();
    }
}

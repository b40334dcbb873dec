/*
 * Keeps the catalog's record of folder-removal jobs and the header pages they act on, all stored
 * as rows in the provider_items table keyed by owner and a zero-padded item key so that string
 * order matches numeric order. Jobs are read and checked through ReadRemovalJobs and
 * ValidateRemovalJob, and their chunks through ReadRemovalChunk. PendingRemovals folds every
 * unfinished job into an index of folders, epochs, UIDs and Gmail ids. That index is cached per
 * transaction and shared across transactions while the stored index version is unchanged, so
 * writers must call BumpRemovalIndex after changing jobs. The Has… and Pending… queries all answer
 * from that index.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    internal Task<IReadOnlyList<ProviderHeader>> FolderReadPageAsync(
        ProviderMailbox box, string folder, uint epoch, uint after, uint ceiling, CancellationToken token)
        => RunRead(c =>
        {
            // Only the open range between after and ceiling is read, so after must be below
            // ceiling; zero epoch or ceiling is rejected as an identity error.
            if (epoch == 0 || ceiling == 0 || after >= ceiling) throw new ProviderMailboxException("invalid_identity");
            using var tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            // Epoch and UIDs are padded to ten digits, so for epoch 7, after 0 and ceiling 100 the
            // range runs from ".../0000000007/0000000000" to ".../0000000007/0000000100" and
            // string comparison matches numeric order.
            string owner = Key(box.Id), prefix = FolderKey(box, folder) + "/" + epoch.ToString("D10", CultureInfo.InvariantCulture) + "/";
            using var cmd = Command(c, tx,
                "SELECT item_key,protected_value FROM provider_items WHERE kind='header' AND owner=$o AND item_key>$s AND item_key<$e ORDER BY item_key LIMIT 500;",
                ("$o", owner), ("$s", prefix + after.ToString("D10", CultureInfo.InvariantCulture)), ("$e", prefix + ceiling.ToString("D10", CultureInfo.InvariantCulture)));
            using var reader = cmd.ExecuteReader();
            var headers = new List<ProviderHeader>();
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                string itemKey = reader.GetString(0);
                var header = Decode<ProviderHeader>((byte[])reader.GetValue(1), "header", owner, itemKey);
                // Each decoded header must agree with the key it was stored under and fall
                // strictly inside the requested range; any mismatch aborts the whole page rather
                // than skipping the row.
                if (HeaderKey(box, header) != itemKey || header.Folder != folder || header.UidValidity != epoch || header.Uid <= after || header.Uid >= ceiling)
                    throw new ProviderMailboxException("identity_conflict");
                headers.Add(header);
            }
            return (IReadOnlyList<ProviderHeader>)headers;
        }, token, false);
    private static string RemovalKey(ProviderMailbox box, Guid operation) => Key(box.ConnectionId) + "/" + Key(operation);
    private static string RemovalChunkKey(ProviderMailbox box, Guid operation, int index)
        => RemovalKey(box, operation) + "/" + index.ToString("D6", CultureInfo.InvariantCulture);
    private PendingRemovalIndex PendingRemovals(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box)
    {
        // The first cache lives only as long as this transaction, so repeated lookups inside one
        // transaction reuse one index.
        var indexes = _pendingRemovalIndexes.GetOrCreateValue(tx);
        var mailbox = (box.Id, box.ConnectionId);
        if (indexes.TryGetValue(mailbox, out var exact)) return exact;
        long version = Get<long>(c, tx, RemovalIndexVersion, Key(box.Id), Key(box.ConnectionId));
        // A shared index is reused only when this transaction has not been marked dirty and the
        // shared copy was built at the same stored version.
        if (!_pendingRemovalDirty.TryGetValue(tx, out _) &&
            _sharedRemovalIndexes.TryGetValue(mailbox, out var shared) && shared.Version == version)
        {
            indexes.Add(mailbox, shared.Index);
            return shared.Index;
        }
        var index = new PendingRemovalIndex();
        foreach (var job in ReadRemovalJobs(c, tx, box))
        {
            // Chunks of a deferred, mapped job contribute their confirmed destination UIDs, keyed
            // by destination folder and validity, even when the job is otherwise finished.
            if (job.DeferredMapped)
                for (int i = 0; i < job.Chunks; i++)
                {
                    var chunk = ReadRemovalChunk(c, tx, job, i);
                    if (!CanTransfer(chunk)) continue;
                    var move = chunk.ConfirmedMove!;
                    var key = (move.Destination, move.DestinationValidity!.Value);
                    if (!index.Uids.TryGetValue(key, out var uids)) index.Uids[key] = uids = [];
                    uids.UnionWith(move.DestinationUids.Values);
                    index.DestinationKeys.Add(FolderKey(box, move.Destination));
                    if (box.IsGmail && move.GmailIds is not null) index.GmailIds.UnionWith(move.GmailIds.Values);
                }
            // Jobs with no chunks left, or marked Completed, add nothing beyond the deferred
            // destinations above.
            if (job.NextChunk == job.Chunks || job.State == "Completed") continue;
            foreach (string folder in (job.AffectedFolders ?? []).Append(job.Folder)) index.FolderKeys.Add(FolderKey(box, folder));
            if (job.DestinationUnreadApplied && job.Destination is { } destination)
            {
                string destinationKey = FolderKey(box, destination);
                index.DestinationKeys.Add(destinationKey);
                // A destination counts as holding unspent unread credit only when the job carried
                // unread messages and either the mailbox is Gmail or some chunk still has credit
                // left.
                if (job.DestinationUnreadCount > 0 && (box.IsGmail || HasUnspentMoveCredit(c, tx, job, destination)))
                    index.UnspentDestinationKeys.Add(destinationKey);
            }
            string folderKey = FolderKey(box, job.Folder);
            if (!index.FolderEpochs.TryGetValue(folderKey, out var epochs)) index.FolderEpochs[folderKey] = epochs = [];
            epochs.Add(job.Epoch);
            var itemsKey = (job.Folder, job.Epoch);
            if (!index.Uids.TryGetValue(itemsKey, out var items)) index.Uids[itemsKey] = items = [];
            // Only chunks from NextChunk onward are pending; earlier chunks are treated as already
            // handled.
            for (int i = job.NextChunk; i < job.Chunks; i++)
            {
                var chunk = ReadRemovalChunk(c, tx, job, i);
                items.UnionWith(chunk.Uids);
                if (chunk.GmailIds is not null) index.GmailIds.UnionWith(chunk.GmailIds.Values);
            }
        }
        indexes.Add(mailbox, index);
        // A dirty transaction keeps its index private. When publishing, a newer version already
        // stored by another caller wins over this one.
        if (!_pendingRemovalDirty.TryGetValue(tx, out _))
            _sharedRemovalIndexes.AddOrUpdate(mailbox, new SharedRemovalIndex(version, index),
                (_, old) => old.Version > version ? old : new(version, index));
        return index;
    }
    private void BumpRemovalIndex(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box)
        => Put(c, tx, RemovalIndexVersion, Key(box.Id), Key(box.ConnectionId),
            checked(Get<long>(c, tx, RemovalIndexVersion, Key(box.Id), Key(box.ConnectionId)) + 1));
    private bool PendingFolderRemoval(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, ProviderHeader header)
    {
        var index = PendingRemovals(c, tx, box);
        // A header is pending when its UID is listed under its folder and epoch, or, for Gmail,
        // when its message id is listed.
        return index.Uids.TryGetValue((header.Folder, header.UidValidity), out var uids) && uids.Contains(header.Uid) ||
            box.IsGmail && header.GmailMessageId is { } id && index.GmailIds.Contains(id);
    }
    private bool HasPendingFolderRemoval(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, string folderKey)
    {
        var index = PendingRemovals(c, tx, box);
        // Destinations of moves answer true at once; folders not touched by any unfinished job
        // answer false.
        if (index.DestinationKeys.Contains(folderKey)) return true;
        if (!index.FolderKeys.Contains(folderKey)) return false;
        // For Gmail any pending message id makes the folder count as pending, since removals there
        // are not tied to one epoch.
        if (box.IsGmail && index.GmailIds.Count != 0) return true;
        var epochs = _pendingRemovalEpochs.GetOrCreateValue(tx);
        string key = Key(box.Id) + "/" + folderKey;
        // The folder's current epoch is fetched once per transaction and folder. A missing epoch
        // reads as 0 and is treated as pending.
        if (!epochs.TryGetValue(key, out uint epoch)) epochs[key] = epoch = Get<uint>(c, tx, "folder-current-epoch", Key(box.Id), folderKey);
        return epoch == 0 || index.FolderEpochs.TryGetValue(folderKey, out var current) && current.Contains(epoch);
    }
    private bool HasPendingDestinationUnread(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, string folderKey)
        => PendingRemovals(c, tx, box).DestinationKeys.Contains(folderKey);
    private bool HasUnspentMoveCredit(SqliteConnection c, SqliteTransaction tx, FolderRemovalJob job, string destination)
    {
        // Jobs with no deferred revision keep all their credit.
        if (job.DeferredRevision == 0)
            return true;
        for (int i = 0; i < job.Chunks; i++)
        {
            var chunk = ReadRemovalChunk(c, tx, job, i);
            // Credit remains when a chunk had unread messages at admission and either it is not an
            // empty request, its empty targets another folder, or the empty came after the move
            // without debiting the full unread count. A null admission count also passes the first
            // test.
            if (chunk.UnreadAtAdmission != 0 && (chunk.EmptyRequest is null || chunk.EmptyFolder != destination || !chunk.EmptyBeforeMove && !(chunk.UnreadAtAdmission is { } unread && chunk.EmptyDebited >= unread)))
                return true;
        }
        return false;
    }
    private bool HasUnspentDestinationUnread(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, string folderKey)
        => box.IsGmail ? HasPendingDestinationUnread(c, tx, box, folderKey)
            : PendingRemovals(c, tx, box).UnspentDestinationKeys.Contains(folderKey);
    private FolderRemovalJob RequireRemovalJob(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, Guid operation)
    {
        RequireProfile(c, tx, box);
        // A missing job and a job that fails validation raise different errors: plan invalid
        // versus catalog corrupt.
        return ValidateRemovalJob(Get<FolderRemovalJob>(c, tx, RemovalJobs, Key(box.Id), RemovalKey(box, operation)) ??
            throw new ProviderMailboxException("folder_action_plan_invalid"), box, operation);
    }
    private static FolderRemovalJob ValidateRemovalJob(FolderRemovalJob job, ProviderMailbox box, Guid operation)
    {
        // Invariants: non-zero epoch and ceiling, 1 to 1,000,000 messages, NextChunk within
        // 0..Chunks, observed moves not past NextChunk, unread and deferred counts within Count.
        // Deferred counts and applied unread both require a Delete. Only Delete or EmptyFolder
        // actions and the four listed states are accepted.
        bool invalid = job.Mailbox != box || job.Operation != operation || job.Epoch == 0 || job.Ceiling == 0 ||
            job.Count is < 1 or > 1_000_000 || job.Chunks < 1 || job.NextChunk < 0 || job.NextChunk > job.Chunks ||
            job.DestinationUnreadCount < 0 || job.DestinationUnreadCount > job.Count || job.DeferredCount < 0 || job.DeferredCount > job.Count ||
            job.DeferredRevision < 0 || job.ObservedMoveThrough < 0 || job.ObservedMoveThrough > job.NextChunk ||
            (job.DeferredCount > 0 && (job.Action != MailMessageAction.Delete || string.IsNullOrEmpty(job.DeferredEmptyFolder) || job.DeferredAt is null)) ||
            (job.DestinationUnreadApplied && (job.Action != MailMessageAction.Delete || string.IsNullOrWhiteSpace(job.Destination))) ||
            job.Action is not (MailMessageAction.Delete or MailMessageAction.EmptyFolder) ||
            job.State is not ("Queued" or "Working" or "NeedsAttention" or "Completed");
        if (invalid) throw new ProviderMailboxException("catalog_corrupt");
        return job;
    }
    private FolderRemovalChunk ReadRemovalChunk(SqliteConnection c, SqliteTransaction tx, FolderRemovalJob job, int index)
    {
        var chunk = Get<FolderRemovalChunk>(c, tx, RemovalChunks, Key(job.Mailbox.Id), RemovalChunkKey(job.Mailbox, job.Operation, index))
            ?? throw new ProviderMailboxException("catalog_corrupt");
        // A chunk must carry its own index and a receipt, hold 1 to 500 strictly ascending
        // distinct UIDs between 1 and ceiling minus 1, and map Gmail ids only from its own UIDs to
        // non-zero values.
        bool invalid = chunk.Index != index || chunk.Receipt == Guid.Empty || chunk.Uids.Length is < 1 or > 500 ||
            !chunk.Uids.SequenceEqual(chunk.Uids.Distinct().Order()) || chunk.Uids.Any(u => u == 0 || u >= job.Ceiling) ||
            chunk.GmailIds is not null && chunk.GmailIds.Any(p => !chunk.Uids.Contains(p.Key) || p.Value == 0);
        if (invalid) throw new ProviderMailboxException("catalog_corrupt");
        return chunk;
    }
    internal async Task<FolderRemovalJob> AdmitFolderRemovalAsync(FolderRemovalReview review, LocalFolderHeaderSnapshot snapshot, string destination, CancellationToken token, int commandBatch = 500, bool singleMessage = false)
        => (await AdmitRemovalScopeAsync(review, snapshot, destination, token, commandBatch, singleMessage, []).ConfigureAwait(false)).Single();
    internal Task<IReadOnlyList<FolderRemovalJob>> AdmitRemovalScopeAsync(FolderRemovalReview review, LocalFolderHeaderSnapshot snapshot, string? destination, CancellationToken token, int commandBatch, bool singleMessage, IncomingPurgeChunk[] incoming)
        => AdmitRemovalScopeAsync(review, RemovalIdentityScope.From(snapshot), destination, token, commandBatch, singleMessage, incoming);
    private List<FolderRemovalJob> ReadRemovalJobs(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box)
    {
        var values = new List<FolderRemovalJob>();
        string owner = Key(box.Id), prefix = Key(box.ConnectionId) + "/";
        // The range runs from the connection prefix up to prefix plus "~", which sorts after the
        // letters and digits of the operation part. Reading 129 rows lets a 129th job be detected.
        using (var command = Command(c, tx, "SELECT item_key,protected_value FROM provider_items WHERE kind=$kind AND owner=$o AND item_key>=$s AND item_key<$e LIMIT 129;",
            ("$kind", RemovalJobs), ("$o", owner), ("$s", prefix), ("$e", prefix + "~")))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                if (values.Count == 128) throw new ProviderMailboxException("folder_action_limit");
                string key = reader.GetString(0);
                // The key tail must parse as an "N" Guid that re-encodes to the same key, which
                // rejects stray or differently formatted keys.
                if (!Guid.TryParseExact(key[prefix.Length..], "N", out var operation) || key != RemovalKey(box, operation))
                    throw new ProviderMailboxException("catalog_corrupt");
                values.Add(ValidateRemovalJob(Decode<FolderRemovalJob>((byte[])reader.GetValue(1), RemovalJobs, owner, key), box, operation));
            }
        // The profile is checked only when jobs exist, so an empty list needs no profile.
        if (values.Count != 0) RequireProfile(c, tx, box);
        return [.. values.OrderBy(j => j.CreatedAt)];
    }
    private static void BalanceCredits(int[] credits, int[] capacity, int total)
    {
        // Shifts credits, front to back, so they sum to total while each stays within 0..capacity.
        // For credits [3,1], capacity [4,2] and total 6, the difference 2 moves 1 into slot 0 and
        // 1 into slot 1, giving [4,2]; a total of 8 would leave a difference and throw.
        int difference = total - credits.Sum();
        for (int i = 0; i < credits.Length && difference != 0; i++)
        {
            int move = Math.Clamp(difference, -credits[i], capacity[i] - credits[i]);
            credits[i] += move;
            difference -= move;
        }
        if (difference != 0) throw new ProviderMailboxException("catalog_corrupt");
    }
    private IncomingPurgeChunk[] ReviewIncomingPurgeChunks(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, string folder, uint trashEpoch, IReadOnlyList<FolderRemovalJob> jobs, HashSet<uint> overlappingDestinationUids, CancellationToken token, IReadOnlySet<(Guid Operation, int Index, Guid Receipt)>? approvedClaims = null)
    {
        var result = new List<IncomingPurgeChunk>();
        int contentUids = 0;
        // Only jobs moving messages into this folder are examined, and only chunks not yet done.
        foreach (var job in jobs.Where(job => job.IsMovingInto(folder)))
        {
            int[]? legacyCredits = null;
            for (int i = job.NextChunk; i < job.Chunks; i++)
            {
                    token.ThrowIfCancellationRequested();
                    var chunk = ReadRemovalChunk(c, tx, job, i);
                    // Empty requests and chunks whose source UIDs were already moved are skipped;
                    // when approvedClaims is given, only chunks matching its operation, index and
                    // receipt are kept.
                    if (chunk.EmptyRequest is null && chunk.MovedSourceUids is null && (approvedClaims is null || approvedClaims.Contains((job.Operation, i, chunk.Receipt)))){
                    if ((contentUids += chunk.Uids.Length) > 1_000_000) throw new ProviderMailboxException("folder_action_limit");
                    // Only the next chunk can have a server-applied move in flight. Its
                    // destination UIDs are added to the caller's set when that move landed in this
                    // folder at this epoch.
                    if (i == job.NextChunk)
                    {
                        var receipt = Get<FolderMoveReceipt>(c, tx, "folder-move-receipt-v1", Key(box.Id), RemovalKey(box, chunk.Receipt));
                        if (receipt is { State: "ServerApplied", Result.Destination: { } movedDestination } && movedDestination == folder &&
                            receipt.Result.DestinationValidity == trashEpoch)
                            overlappingDestinationUids.UnionWith(receipt.Result.DestinationUids.Values);
                    }
                    int unread = 0;
                    // Unread credit comes from the chunk's admission count if stored, from the job
                    // total if there is one chunk, and otherwise from a count rebuilt once per job
                    // and shared by its chunks.
                    if (job.DestinationUnreadApplied)
                        if (chunk.UnreadAtAdmission is { } unreadHere) unread = unreadHere;
                        else if (job.Chunks == 1) unread = job.DestinationUnreadCount;
                        else
                        {
                            legacyCredits ??= LegacyIncomingCredits(c, tx, box, job, token);
                            unread = legacyCredits[chunk.Index];
                        }
                    result.Add(new(job.Operation, chunk.Index, chunk.Receipt, chunk.Uids.Length, unread));
                    }
            }
        }
        return [.. result];
    }
    private int[] LegacyIncomingCredits(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, FolderRemovalJob job, CancellationToken token)
    {
        var unread = new int[job.Chunks];
        var capacity = new int[job.Chunks];
        for (int i = 0; i < job.Chunks; i++)
        {
            token.ThrowIfCancellationRequested();
            var chunk = ReadRemovalChunk(c, tx, job, i);
            // Moved source UIDs take priority over the chunk's UIDs, and capacity is their count,
            // so no chunk is credited more unread messages than it holds.
            var uids = chunk.MovedSourceUids ?? chunk.Uids;
            capacity[i] = uids.Length;
            foreach (uint uid in uids)
            {
                string key = FolderKey(box, job.Folder) + "/" + job.Epoch.ToString("D10", CultureInfo.InvariantCulture) + "/" + uid.ToString("D10", CultureInfo.InvariantCulture);
                // Unread is counted from the stored source headers at the job's folder and epoch;
                // missing headers count as read.
                if (Get<ProviderHeader>(c, tx, "header", Key(box.Id), key) is { Unread: true }) unread[i]++;
            }
        }
        // The rebuilt counts are then adjusted so they sum exactly to the job's recorded unread
        // total.
        BalanceCredits(unread, capacity, job.DestinationUnreadCount);
        return unread;
    }
    internal Task<IReadOnlyList<FolderRemovalJob>> FolderRemovalsAsync(ProviderMailbox box, CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true); return (IReadOnlyList<FolderRemovalJob>)ReadRemovalJobs(c, tx, box);
    }, token, false);
    internal Task RequeueUnstartedFolderRemovalsAsync(ProviderMailbox box, CancellationToken token)
        => Run(c =>
        {
            using var tx = c.BeginTransaction();
            // Only jobs needing attention with chunks left are candidates. A next chunk whose
            // receipt is Started or Uncertain leaves its job untouched.
            foreach (var job in ReadRemovalJobs(c, tx, box).Where(j => j.State == "NeedsAttention" && j.NextChunk < j.Chunks))
            {
                var chunk = ReadRemovalChunk(c, tx, job, job.NextChunk);
                var receipt = Get<FolderMoveReceipt>(c, tx, "folder-move-receipt-v1", Key(box.Id), RemovalKey(box, chunk.Receipt));
                if (receipt?.State is not ("Started" or "Uncertain"))
                {
                    // A rejected receipt is deleted so that the requeued chunk no longer finds it.
                    if (receipt?.State == "Rejected")
                    {
                        using var delete = Command(c, tx, "DELETE FROM provider_items WHERE kind='folder-move-receipt-v1' AND owner=$o AND item_key=$k;",
                            ("$o", Key(box.Id)), ("$k", RemovalKey(box, chunk.Receipt)));
                        delete.ExecuteNonQuery();
                    }
                    Put(c, tx, RemovalJobs, Key(box.Id), RemovalKey(box, job.Operation),
                        job with { State = "Queued", Notice = "Mailbox connected · Resuming the saved folder change." });
                }
            }
            // Cancellation is checked before commit, so a cancelled call leaves no requeued jobs
            // behind.
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);
    internal Task<FolderRemovalChunk> FolderRemovalChunkAsync(FolderRemovalJob job, int index, CancellationToken token) => RunRead(c =>
    {
        // The stored job is re-read and validated first, so a chunk is returned only while its job
        // still exists; the chunk is then checked against the caller's job, including its ceiling.
        using var tx = c.BeginTransaction(true); RequireRemovalJob(c, tx, job.Mailbox, job.Operation); return ReadRemovalChunk(c, tx, job, index);
    }, token, false);
}

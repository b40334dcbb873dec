/*
 * Reviews what emptying a mailbox folder may remove, and runs a bounded, cursor-paged search over
 * that folder's stored headers. Both read inside one deferred SQLite transaction. The removal
 * review picks an epoch, then builds the removal scope from the first source that applies: a
 * transferred plan's UID lists, the catalog's manifest review, or a reconciled resident snapshot.
 * It drops UIDs already claimed, pending or settled, and reports sync state and change flags. The
 * small nested classes carry that shared state (overlap set, snapshot time, filters) into
 * predicate methods used during review and filtering.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MimeKit;
using Microsoft.Data.Sqlite;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    private sealed partial class TrashScopeReview
    {
        /// <summary>
        /// Returns the scope to act on, the incoming purge chunks already claimed, the folder's
        /// action state (null when nothing is active) and whether the destination changed. It reads
        /// the fields box, folder, resident, wire, previousClaims and token, and may replace
        /// resident with an empty snapshot when it is null.
        /// </summary>
        internal (RemovalIdentityScope Scope, IncomingPurgeChunk[] Batches, FolderRemovalSyncState? FolderState, bool DestinationChanged) ReviewFolderRemoval(SqliteConnection c)
        {
            // Shares the overlap set and the capture time with the predicates IsOutsideOverlap and
            // IsNewerDestinationDelete passed into LINQ below.
            RemovalReviewScope reviewScope = new RemovalReviewScope();
            reviewScope.review = this;
            // A deferred transaction keeps every lookup below on one consistent view of the
            // catalog.
            using (SqliteTransaction tx = c.BeginTransaction(true))
            {
                catalog.RequireActiveProfile(c, tx, box);
                string owner = Key(box.Id);
                string folderKey = FolderKey(box, folder);
                ProviderFolder current = catalog.Get<ProviderFolder>(c, tx, "folder", owner, folderKey);
                // The folder must be stored, openable, and stored under exactly this path, or the
                // review stops.
                if (current is null || !current.CanOpen || current.Path != folder)
                    throw new ProviderMailboxException("unsupported_folder");
                if (resident is null)
                {
                    uint epoch = catalog.Get<uint>(c, tx, "folder-current-epoch", owner, folderKey);
                    // Epoch falls back from the stored current epoch to the snapshot manifest's
                    // epoch, then to the newest stored header.
                    if (epoch == 0)
                        epoch = catalog.Get<HeaderSnapshotManifest>(c, tx, SnapshotKind, owner, folderKey)?.Epoch ?? 0;
                    // The key range folderKey/ up to folderKey/~ covers this folder's header keys;
                    // descending with LIMIT 1 yields the highest key.
                    if (epoch == 0)
                        using (SqliteCommand lookup = Command(c, tx, "SELECT item_key,protected_value FROM provider_items WHERE kind='header' AND owner=$o AND item_key >= $s AND item_key < $e ORDER BY item_key DESC LIMIT 1;", ("$o", owner), ("$s", folderKey + "/"), ("$e", folderKey + "/~")))
                        using (SqliteDataReader reader = lookup.ExecuteReader())
                            if (reader.Read())
                            {
                                string itemKey = reader.GetString(0);
                                ProviderHeader last = catalog.Decode<ProviderHeader>((byte[])reader.GetValue(1), "header", owner, itemKey);
                                // The decoded header must rebuild the same key, name this folder
                                // and carry a non-zero UidValidity, or the stored identity is
                                // inconsistent.
                                if (HeaderKey(box, last) != itemKey || last.Folder != folder || last.UidValidity == 0) throw new ProviderMailboxException("identity_conflict");
                                epoch = last.UidValidity;
                            }
                    // With no epoch found anywhere, 1 is used, so the empty placeholder snapshot
                    // (UidNext 1, no headers) never carries epoch 0.
                    resident = new LocalFolderHeaderSnapshot(box, folder, epoch is 0 ? 1 : epoch, 1, DateTimeOffset.UtcNow, Array.Empty<ProviderHeader>(), false);
                }
                List<FolderRemovalJob> jobs = catalog.ReadRemovalJobs(c, tx, box);
                reviewScope.overlap = new HashSet<uint>();
                HashSet<(Guid Operation, int Index, Guid Receipt)> keys = previousClaims?.Select(x => (x.Operation, x.Index, x.Receipt)).ToHashSet();
                // Claims are matched against the plan's epoch when a plan exists, else the
                // resident epoch; later steps subtract the UIDs gathered in reviewScope.overlap.
                IncomingPurgeChunk[] claims = catalog.ReviewIncomingPurgeChunks(c, tx, box, folder, wire?.UidValidity ?? resident.UidValidity, jobs, reviewScope.overlap, token, keys);
                HeaderSnapshotManifest capture = catalog.Get<HeaderSnapshotManifest>(c, tx, SnapshotKind, owner, folderKey);
                // Verified needs all of these: no plan, not Gmail, a manifest for the current
                // epoch captured after the last unread observation, and pending but no unspent
                // destination-unread records.
                bool verified = wire is null && !box.IsGmail && capture is not null && capture.Epoch == resident.UidValidity &&
                    (current.UnreadObservedAt is null || current.UnreadObservedAt < capture.CapturedAt) &&
                    catalog.HasPendingDestinationUnread(c, tx, box, folderKey) && !catalog.HasUnspentDestinationUnread(c, tx, box, folderKey);
                ProviderFolder listOnlyFolder = current;
                // The manifest review runs only when there is neither a plan nor a verified
                // capture, and may still leave scope null.
                RemovalIdentityScope? scope = wire is not null || verified ? null : catalog.TryReviewManifestIds(c, tx, box, folder, resident.UidValidity, current.UnreadCount, claims, reviewScope.overlap, token);
                bool destinationUncertain = false;
                uint[]? planned = wire?.UnreadUids;
                if (planned is not null)
                {
                    // A plan must name this folder as both source and trash, with non-zero
                    // UidValidity and UidNext.
                    if (box.IsGmail || wire!.Folder != folder || wire.TrashFolder != folder || wire.UidValidity == 0 || wire.UidNext == 0)
                        throw new ProviderMailboxException("folder_action_plan_invalid");
                    uint storedEpoch = catalog.Get<uint>(c, tx, "folder-current-epoch", owner, folderKey);
                    if (storedEpoch > 0 && storedEpoch != wire.UidValidity)
                        throw new ProviderMailboxException("identity_changed");
                    HashSet<uint> promised = wire.Uids.ToHashSet();
                    HashSet<uint> unread = planned.ToHashSet();
                    // Duplicates show as a size mismatch: Uids [5,5,7] gives a set of 2 against
                    // length 3. Unread UIDs must also be among the promised ones.
                    if (promised.Count != wire.Uids.Length || unread.Count != planned.Length || !unread.IsSubsetOf(promised))
                        throw new ProviderMailboxException("headers_incomplete");
                    // A transferred plan is not proof that the source action
                    // did not complete after Ixberex acknowledged its request.
                    // Only a destination-FETCH absence proof is authoritative.
                    promised.ExceptWith(catalog.ReadExplicitRemovalUids(c, tx, box, folder, wire.UidValidity, promised, token));
                    // UIDs already pending removal for this folder and epoch, or claimed by
                    // incoming purge chunks, are not promised again.
                    if (catalog.PendingRemovals(c, tx, box).Uids.TryGetValue((folder, wire.UidValidity), out HashSet<uint> pendingPlan))
                        promised.ExceptWith(pendingPlan);
                    promised.ExceptWith(reviewScope.overlap);
                    // The call returns whether any trash receipt is unsettled; that makes the
                    // scope incomplete and later forces NeedsAttention.
                    destinationUncertain = catalog.ExcludeUnsettledTrashReceipts(c, tx, box, folder, wire.UidValidity, promised, token);
                    // Members keep the plan's UID order and are marked unread only when the plan
                    // listed them as unread.
                    RemovalMember[] members = wire.Uids.Where(promised.Contains).Select(uid => new RemovalMember(uid, unread.Contains(uid), null)).ToArray();
                    scope = new RemovalIdentityScope(box, folder, wire.UidValidity, wire.UidNext, !destinationUncertain,
                        members, members.Count(x => x.UnreadAtReview == true));
                }
                // Fallback: build the scope from the resident snapshot reconciled with the
                // catalog.
                if (scope is null)
                {
                    LocalFolderHeaderSnapshot reconciled = catalog.ReconcileRemovalSnapshot(c, tx, resident, token);
                    if (wire is not null)
                    {
                        // With a plan that has no unread list, only UIDs present in the resident
                        // headers survive, minus unsettled trash receipts.
                        HashSet<uint> verifiedIds = resident.Headers.Select(h => h.Uid).ToHashSet();
                        destinationUncertain = catalog.ExcludeUnsettledTrashReceipts(c, tx, box, folder, resident.UidValidity, verifiedIds, token);
                        ProviderHeader[] retained = reconciled.Headers.Where(h => verifiedIds.Contains(h.Uid)).ToArray();
                        // Complete turns false when any reconciled header was dropped; e.g. 10
                        // reconciled, 8 retained makes it incomplete.
                        reconciled = reconciled with { Headers = Array.AsReadOnly(retained), UidNext = resident.UidNext,
                            Complete = reconciled.Complete && reconciled.Headers.Count == retained.Length };
                    }
                    // Headers whose UID an incoming purge chunk already claims are removed from
                    // the scope.
                    if (reviewScope.overlap.Count > 0)
                        reconciled = reconciled with { Headers = Array.AsReadOnly(reconciled.Headers.Where(reviewScope.IsOutsideOverlap).ToArray()) };
                    scope = RemovalIdentityScope.From(reconciled);
                    // Only a complete, overlap-free, all-unread verified capture may update the
                    // folder's unread count from the listing.
                    if (verified && reconciled.Complete && reviewScope.overlap.Count is 0 && reconciled.Headers.All(h => h.Unread))
                        listOnlyFolder = current with { UnreadCount = scope.ListedUnread, UnreadObservedAt = capture!.CapturedAt };
                }
                // Members plus claimed chunk counts are summed as long; over one million rejects
                // the action.
                if (scope.Members.Length + claims.Sum(x => (long)x.Count) > 1_000_000L)
                    throw new ProviderMailboxException("folder_action_limit");
                FolderRemovalJob[] activeActions = jobs.Where(IsActiveFolderAction).ToArray();
                // Unsettled receipts give NeedsAttention. Otherwise an active EmptyFolder job
                // gives Working. A deferred empty with only non-EmptyFolder jobs gives
                // NeedsAttention, and no active job gives null.
                FolderRemovalSyncState? actionState = destinationUncertain ? FolderRemovalSyncState.NeedsAttention
                    : activeActions.Length > 0 ? activeActions.Any(j => j.Action == MailMessageAction.EmptyFolder) ? FolderRemovalSyncState.Working : FolderRemovalSyncState.NeedsAttention : null;
                DateTimeOffset? unmapped = catalog.Get<DateTimeOffset?>(c, tx, UnmappedTrashObservationKind, owner, folderKey);
                // lastSnapshot must be set here, before IsNewerDestinationDelete runs on the
                // destinationChanged line.
                DateTimeOffset? lastSnapshot = reviewScope.lastSnapshot = capture?.CapturedAt;
                // The destination counts as changed on any of these: an incomplete scope, claims,
                // an action needing attention, an unmapped-trash observation newer than the
                // capture, an unread count above what the scope covers, or a newer delete into
                // this folder.
                bool destinationChanged = !scope.Complete || claims.Length > 0 || actionState == FolderRemovalSyncState.NeedsAttention ||
                    unmapped is not null && (lastSnapshot is null || unmapped > lastSnapshot) ||
                    current.UnreadCount > scope.Members.Length + claims.Sum(x => (long)x.Count) ||
                    jobs.Any(reviewScope.IsNewerDestinationDelete);
                // Unlike destinationChanged, this ignores claims, action state and delete jobs,
                // but also counts an empty scope with no claims as changed.
                bool changedSinceCapture = !scope.Complete || scope.Members.Length == 0 && claims.Length == 0 ||
                    unmapped is not null && (lastSnapshot is null || unmapped > lastSnapshot) ||
                    current.UnreadCount > scope.Members.Length + claims.Sum(x => (long)x.Count);
                // A plan's capture time replaces the unread observation only when it is certain,
                // overlap-free and not older than the stored observation, with no unspent
                // destination unread or pending folder read.
                if (wire is not null && !destinationUncertain && reviewScope.overlap.Count is 0 && (current.UnreadObservedAt is null || current.UnreadObservedAt <= wire.CapturedAt) &&
                    !catalog.HasUnspentDestinationUnread(c, tx, box, folderKey) && !catalog.HasPendingFolderRead(c, tx, box, folderKey))
                    listOnlyFolder = current with { UnreadCount = scope.ListedUnread, UnreadObservedAt = wire.CapturedAt };
                // Membership time prefers the plan's capture, then the manifest's, then the
                // resident snapshot's.
                return (scope with { UnreadObservation = listOnlyFolder, DestinationChangedSinceCapture = changedSinceCapture,
                    MembershipAsOf = wire?.CapturedAt ?? capture?.CapturedAt ?? resident.CapturedAt }, claims, actionState, destinationChanged);
            }
        }

        /// <summary>
        /// Active means an unfinished EmptyFolder job on this folder, or any job holding a non-zero
        /// deferred empty of it.
        /// </summary>
        internal bool IsActiveFolderAction(FolderRemovalJob j) =>
            j.Action == MailMessageAction.EmptyFolder && j.Folder == folder && j.State != "Completed" ||
            j.DeferredEmptyFolder == folder && j.DeferredCount > 0;
    }

    /// <summary>
    /// Carries review state into instance-method predicates so LINQ calls can reference it.
    /// </summary>
    private sealed class RemovalReviewScope
    {
        public HashSet<uint> overlap;
        public DateTimeOffset? lastSnapshot;
        public TrashScopeReview review;

        internal bool IsOutsideOverlap(ProviderHeader h) => !overlap.Contains(h.Uid);
        /// <summary>
        /// A delete into this folder counts while unfinished, when no capture exists, or when
        /// created at or after the capture time.
        /// </summary>
        internal bool IsNewerDestinationDelete(FolderRemovalJob job) =>
            job.Action == MailMessageAction.Delete && job.Destination == review.folder &&
            (job.State != "Completed" || lastSnapshot is null || job.CreatedAt >= lastSnapshot);
    }

    /// <summary>
    /// Maps a UID to a member whose unread flag comes from the planned unread set.
    /// </summary>
    private sealed class PlannedUnreadLookup
    {
        public HashSet<uint> unreadIds;

        internal RemovalMember ToMember(uint uid) => new(uid, unreadIds.Contains(uid), null);
    }

    /// <summary>
    /// Keeps headers whose UID is in verifiedIds.
    /// </summary>
    private sealed class VerifiedUidFilter
    {
        public HashSet<uint> verifiedIds;

        internal bool IsVerified(ProviderHeader h) => verifiedIds.Contains(h.Uid);
    }

    /// <summary>
    /// Bundles the connection, transaction and snapshot so header filters can run as instance
    /// methods.
    /// </summary>
    private sealed class ResidentHeaderFilter
    {
        public string folder;
        public LocalFolderHeaderSnapshot resident;
        public ProviderMailboxCatalog catalog;
        public SqliteConnection c;
        public SqliteTransaction tx;
        public ProviderMailbox box;

        /// <summary>
        /// Outside means another folder or epoch, UID 0, or UID at or above UidNext; with UidNext
        /// 100, UID 100 is outside.
        /// </summary>
        internal bool IsOutsideResident(ProviderHeader h) =>
            h.Folder != folder || h.UidValidity != resident.UidValidity || h.Uid == 0 || h.Uid >= resident.UidNext;
        internal bool IsNotPendingRemoval(ProviderHeader header) => !catalog.PendingFolderRemoval(c, tx, box, header);
    }

    /// <summary>
    /// Holds one search request's parameters: folder, exclusive cursor key, optional index scope
    /// and page window.
    /// </summary>
    private sealed class HeaderSearchPass
    {
        public SelveNex.Intelligence.RetainedSearchRequest request;
        public ProviderMailboxCatalog catalog;
        public ProviderMailbox box;
        public string folder;
        public string beforeKey;
        public SelveNex.LocalStore.IndexSearchScope indexed;
        public int window;
        public System.Threading.CancellationToken token;

        /// <summary>
        /// Returns one page of matching headers, newest key first, with a cursor for the next page,
        /// the count scanned and an epoch/run watermark.
        /// </summary>
        internal HeaderSearchBatch Search(SqliteConnection c)
        {
            SelveNex.Intelligence.LocalSearchQuery query = SelveNex.Intelligence.LocalSearchQuery.Parse(request);
            using (var pragma = c.CreateCommand())
            {
                // Keeps SQLite temporary tables and indexes, such as those the json_each UNION may
                // need, in memory.
                pragma.CommandText = "PRAGMA temp_store=MEMORY;";
                pragma.ExecuteNonQuery();
            }
            using var tx = c.BeginTransaction(true);
            catalog.RequireProfile(c, tx, box);
            string owner = ProviderMailboxCatalog.Key(box.Id);
            string folderKey = ProviderMailboxCatalog.FolderKey(box, folder);
            // A cursor from another folder means the result set no longer matches the caller's
            // paging.
            if (beforeKey is not null && !beforeKey.StartsWith(folderKey + "/", StringComparison.Ordinal))
                throw new SelveNex.Intelligence.SearchChangedException();
            // Trash folders are searched only when deleted items are included or the query targets
            // trash.
            if (!query.IncludesFolder(folder) || !request.IncludeDeleted && !query.TargetsTrash && SelveNex.Intelligence.LocalSearchQuery.IsTrash(folder))
                return new([], null, 0, null);
            uint epoch = catalog.Get<uint>(c, tx, "folder-current-epoch", owner, folderKey);
            uint? liveFloor = catalog.LiveFolderUidFloor(c, tx, box, folderKey, epoch);
            // Without a live UID floor there is nothing searchable; the floor later becomes the
            // lower key bound.
            if (liveFloor is null) return new([], null, 0, null);
            uint floor = liveFloor.GetValueOrDefault();
            HeaderSnapshotManifest capture = catalog.Get<HeaderSnapshotManifest>(c, tx, ProviderMailboxCatalog.SnapshotKind, owner, folderKey);
            if (epoch == 0) epoch = capture?.Epoch ?? 0;
            if (epoch is 0)
                using (SqliteCommand lookup = ProviderMailboxCatalog.Command(c, tx, "SELECT item_key,protected_value FROM provider_items WHERE kind='header' AND owner=$o AND item_key>=$s AND item_key<$e ORDER BY item_key DESC LIMIT 1;", ("$o", owner), ("$s", folderKey + "/"), ("$e", folderKey + "/~")))
                using (SqliteDataReader reader = lookup.ExecuteReader())
                    if (reader.Read())
                    {
                        string itemKey = reader.GetString(0);
                        ProviderHeader last = catalog.Decode<ProviderHeader>((byte[])reader.GetValue(1), "header", owner, itemKey);
                        if (ProviderMailboxCatalog.HeaderKey(box, last) != itemKey || last.Folder != folder)
                            throw new ProviderMailboxException("identity_conflict");
                        epoch = last.UidValidity;
                    }
            // A cursor with no resolvable epoch signals a change; a first page simply returns
            // empty.
            if (epoch is 0)
            {
                if (beforeKey is not null) throw new SelveNex.Intelligence.SearchChangedException();
                return new([], null, 0, null);
            }

            string watermark = epoch.ToString(CultureInfo.InvariantCulture) + "/" + capture?.Run;
            // Epoch is zero-padded to ten digits so keys sort numerically; epoch 42 gives
            // folderKey/0000000042/.
            string prefix = folderKey + "/" + epoch.ToString("D10", CultureInfo.InvariantCulture) + "/";
            if (beforeKey is not null && !beforeKey.StartsWith(prefix, StringComparison.Ordinal)) throw new SelveNex.Intelligence.SearchChangedException();
            // With an index scope, rows are limited to indexed keys plus headers changed after the
            // watermark sequence, and rows at or below UncoveredThrough when it is positive.
            string afterIndexed = indexed is null ? "" : indexed.UncoveredThrough > 0 ? " AND (item_key IN (SELECT value FROM json_each($keys) UNION ALL SELECT item_key FROM search_header_changes INDEXED BY search_header_changes_owner_sequence WHERE owner=$owner AND sequence>$watermark) OR rowid<=$uncovered)" : " AND item_key IN (SELECT value FROM json_each($keys) UNION ALL SELECT item_key FROM search_header_changes INDEXED BY search_header_changes_owner_sequence WHERE owner=$owner AND sequence>$watermark)";
            // An indexed first page fetches at most four rows (fewer if window is smaller); other
            // pages clamp window to 1..500.
            int windowLimit = indexed is not null && beforeKey is null ? Math.Min(4, window) : Math.Clamp(window, 1, 500);
            using SqliteCommand command = ProviderMailboxCatalog.Command(c, tx, "SELECT item_key,length(protected_value),protected_value FROM provider_items\r\nWHERE kind='header' AND owner=$owner AND item_key>=$start AND item_key<$end" + afterIndexed + " ORDER BY item_key DESC LIMIT $limit;",
                ("$limit", windowLimit + 1), ("$owner", owner), ("$start", prefix + floor.ToString("D10", CultureInfo.InvariantCulture)), ("$end", beforeKey ?? prefix + "~"));
            if (indexed is not null)
            {
                command.Parameters.AddWithValue("$keys", indexed.KeysJson);
                command.Parameters.AddWithValue("$watermark", indexed.Watermark);
                if (indexed.UncoveredThrough > 0) command.Parameters.AddWithValue("$uncovered", indexed.UncoveredThrough);
            }

            var ciphertext = new List<(string Id, byte[] Value)>();
            long stored = 0;
            bool hasMore = false;
            using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    token.ThrowIfCancellationRequested();
                    long length = reader.GetInt64(1);
                    // Each stored value must be 1 byte to 2 MiB.
                    if (length is < 1 or > 2L * 1024 * 1024) throw new ProviderMailboxException("metadata_limit");
                    // The page stops at the window or when the next row would pass 8 MiB in total.
                    // The first row is always taken, so a page is never empty while rows remain.
                    if (ciphertext.Count == windowLimit || ciphertext.Count > 0 && stored + length > 8L * 1024 * 1024) { hasMore = true; break; }
                    stored += length;
                    ciphertext.Add((reader.GetString(0), (byte[])reader.GetValue(2)));
                }
            if (ciphertext.Count == 0)
                return new([], null, 0, watermark);
            (ProviderHeader Header, int Length)[] decoded = catalog.DecodeSnapshotHeaderBatch(box, folder, epoch, 0, owner, ciphertext, token, true);
            // Decoded headers are paired with their keys by position, so the decode must keep the
            // row order.
            var values = decoded.Select((value, i) => (KeyValue: ciphertext[i].Id, value.Header)).ToArray();
            // A manifest for this epoch gives membership; BinarySearch below treats the list as
            // sorted.
            List<uint>? manifestUids = capture is not null && capture.Epoch == epoch
                ? catalog.SearchMembershipUids(c, tx, owner, folderKey, folder, capture, token) : null;
            Dictionary<uint, ProviderExplicitState> explicitState = catalog.ReadExplicitStates(c, tx, box, folder, epoch, values.Select(v => v.Header.Uid).ToHashSet());
            var matches = new List<HeaderSearchMatch>();
            foreach ((string keyValue, ProviderHeader indexedValue) in values)
            {
                token.ThrowIfCancellationRequested();
                explicitState.TryGetValue(indexedValue.Uid, out ProviderExplicitState? explicitValue);
                // Headers removed explicitly, pending removal, or below the capture's UidNext yet
                // absent from the manifest are skipped. UIDs at or above UidNext arrived after the
                // capture and are kept.
                if (explicitValue?.Removed == true || catalog.PendingFolderRemoval(c, tx, box, indexedValue) || manifestUids is not null &&
                    indexedValue.Uid < capture!.UidNext && manifestUids.BinarySearch(indexedValue.Uid) < 0) continue;
                // Explicit unread and flagged states override the stored header values when set.
                ProviderHeader value = explicitValue is null ? indexedValue : indexedValue with
                {
                    Unread = explicitValue.Unread ?? indexedValue.Unread,
                    Flagged = explicitValue.Flagged ?? indexedValue.Flagged
                };
                string? evidence = query.Match(SelveNex.Intelligence.LocalSearchDocument.FromHeader(value, box));
                if (evidence is not null) matches.Add(new(keyValue, value, evidence));
            }
            token.ThrowIfCancellationRequested();
            tx.Commit();
            // The last scanned key becomes the next exclusive cursor, even when that header did
            // not match.
            return new(matches, hasMore ? values[^1].Item1 : null, values.Length, watermark);
        }
    }

    private sealed partial class EncryptedHeaderRows
    {
        /// <summary>
        /// Holds encrypted header rows as key and value pairs.
        /// </summary>
        public List<(string Id, byte[] Value)> ciphertext;
    }
}

using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    internal Task<StartupInboxFlagSnapshot> ResolveStartupInboxFlagsAsync(
        ProviderMailbox box,
        RemoteMailFolder folder,
        IReadOnlyDictionary<string, bool> flags,
        CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireActiveProfile(c, tx, box);
            var owner = Key(box.Id);
            var identity = Get<RemoteFolderIdentity>(
                c,
                tx,
                "remote-folder-v1",
                owner,
                RemoteRoot(box, folder.Path));
            // The folder's native id must still match. A recreated folder would map ids to a
            // different epoch.
            if (identity == null || identity.Id != folder.Id)
                throw new ProviderMailboxException("identity_changed");

            var prefix = RemotePrefix(box, folder.Path, identity.Epoch);
            var result = new List<RuleMessageFlag>();
            var unresolved = 0;
            foreach (var (nativeId, unread) in flags)
            {
                token.ThrowIfCancellationRequested();
                var entry = Get<RemoteIdEntry>(
                    c,
                    tx,
                    "remote-id-v1",
                    owner,
                    RemoteNativeKey(prefix, nativeId));
                if (entry == null)
                {
                    // Unread messages with no catalog entry are counted instead of dropped, so the
                    // caller can see that the snapshot is incomplete.
                    if (unread) unresolved++;
                    continue;
                }
                // Each entry must agree with the folder, epoch and UID it is filed under, or the
                // catalog is inconsistent.
                if (entry.Id != nativeId ||
                    entry.Header.Uid != entry.Uid ||
                    entry.Header.UidValidity != identity.Epoch ||
                    entry.Header.Folder != folder.Path)
                    throw new ProviderMailboxException("identity_conflict");
                // Hidden entries are left out of the flag snapshot.
                if (!entry.Hidden)
                    result.Add(new RuleMessageFlag(entry.Uid, unread));
            }
            return new StartupInboxFlagSnapshot(
                folder.Path,
                identity.Epoch,
                identity.NextUid,
                result,
                unresolved);
        }, token, true);

    internal Task<RemoteFolderIdentity> RemoteFolderAsync(
        ProviderMailbox box,
        string folder,
        string nativeId,
        CancellationToken token) =>
        Run(c =>
        {
            using var tx = c.BeginTransaction();
            var owner = Key(box.Id);
            var root = RemoteRoot(box, folder);
            var current = Get<RemoteFolderIdentity>(c, tx, "remote-folder-v1", owner, root);
            if (current == null || current.Id != nativeId)
            {
                uint epoch;
                do
                {
                    // Four random bytes give a new epoch. Zero is reserved, and the previous epoch
                    // is never reused, so items keyed under the old epoch cannot be mistaken for
                    // new ones.
                    epoch = BitConverter.ToUInt32(
                        RandomNumberGenerator.GetBytes(4));
                } while (epoch == 0 || epoch == current?.Epoch);
                // A new or replaced folder identity starts numbering at UID 1 and is not yet
                // initialized.
                current = new RemoteFolderIdentity(nativeId, epoch, 1);
                Put(c, tx, "remote-folder-v1", owner, root, current);
            }
            tx.Commit();
            return current;
        }, token);

    internal Task<IReadOnlyList<ProviderHeader>> MapRemoteItemsAsync(
        ProviderMailbox box,
        string folder,
        RemoteFolderIdentity identity,
        IReadOnlyList<RemoteMailItem> items,
        CancellationToken token) =>
        Run(c =>
        {
            using var tx = c.BeginTransaction();
            var owner = Key(box.Id);
            var root = RemoteRoot(box, folder);
            var current = Get<RemoteFolderIdentity>(c, tx, "remote-folder-v1", owner, root);
            if (current == null || current.Epoch != identity.Epoch || current.Id != identity.Id)
                throw new ProviderMailboxException("identity_changed");
            // Pages are limited to 500 items so that a single transaction stays bounded.
            if (items.Count > 500) throw new ProviderMailboxException("invalid_page");

            var visible = new List<ProviderHeader>();
            var prefix = RemotePrefix(box, folder, current.Epoch);
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                // Native ids must be 1 to 4096 characters long with no control characters, because
                // they become part of storage keys.
                if (item.Id.Length is < 1 or > 4096 ||
                    item.Id.Any(char.IsControl))
                    throw new ProviderMailboxException("identity_unavailable");
                var nativeKey = RemoteNativeKey(prefix, item.Id);
                var existing = Get<RemoteIdEntry>(c, tx, "remote-id-v1", owner, nativeKey);
                if (existing != null && existing.Id != item.Id)
                    throw new ProviderMailboxException("identity_conflict");
                var uid = existing?.Uid ?? current.NextUid;
                if (existing == null)
                {
                    // Before the first inventory completes, a server-suggested UID is kept if it
                    // is in range and not already taken. After that, new items always take
                    // NextUid.
                    if (!current.Initialized &&
                        item.InitialUid is { } initial &&
                        initial > 0 &&
                        initial < uint.MaxValue &&
                        Get<RemoteIdEntry>(
                            c,
                            tx,
                            "remote-uid-v1",
                            owner,
                            prefix + "u/" + initial.ToString("D10")) == null)
                        uid = initial;
                    // uint.MaxValue is never assigned, so NextUid = uid + 1 cannot wrap to zero.
                    if (uid == uint.MaxValue)
                        throw new ProviderMailboxException("header_snapshot_limit");
                    // NextUid only moves forward. Example: with NextUid 5 and an adopted initial
                    // UID of 9, NextUid becomes 10.
                    current = current with
                    {
                        NextUid = Math.Max(current.NextUid, uid + 1),
                    };
                }
                var header = item.Header with { Folder = folder, UidValidity = current.Epoch, Uid = uid };
                // For POP3, folder, read and flag state are local, so a re-listed message keeps
                // what was stored instead of taking what the server reports.
                if (box.IsPop3 && existing != null)
                {
                    header = header with
                    {
                        Folder = existing.Header.Folder,
                        Unread = existing.Header.Unread,
                        Flagged = existing.Header.Flagged,
                    };
                }
                var entry = new RemoteIdEntry(
                    item.Id,
                    uid,
                    item.ChangeKey,
                    header,
                    existing?.Hidden ?? false);
                Put(c, tx, "remote-id-v1", owner, nativeKey, entry);
                // The native-id and UID indexes are written with the same entry, so either lookup
                // returns identical state.
                Put(c, tx, "remote-uid-v1", owner, prefix + "u/" + uid.ToString("D10"), entry);
                if (box.IsPop3)
                    Put(
                        c,
                        tx,
                        "pop3-location-v1",
                        owner,
                        FolderKey(box, header.Folder) + "/" + uid.ToString("D10"),
                        entry);
                if (!entry.Hidden && header.Folder == folder)
                    visible.Add(header);
            }
            // The advanced NextUid is saved once after the whole page, inside the same transaction
            // as its entries.
            Put(c, tx, "remote-folder-v1", owner, root, current);
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return (IReadOnlyList<ProviderHeader>)visible;
        }, token);

    internal Task FinishRemoteInventoryAsync(
        ProviderMailbox box,
        string folder,
        uint epoch,
        CancellationToken token) =>
        Run(c =>
        {
            using var tx = c.BeginTransaction();
            var owner = Key(box.Id);
            var rootKey = RemoteRoot(box, folder);
            var identity = Get<RemoteFolderIdentity>(c, tx, "remote-folder-v1", owner, rootKey);
            if (identity == null || identity.Epoch != epoch)
                throw new ProviderMailboxException("identity_changed");
            // Finishing is idempotent. Once the folder is initialized, later calls return without
            // rescanning.
            if (identity.Initialized)
                return true;
            var prefix = RemotePrefix(box, folder, epoch);
            using var command = Command(
                c,
                tx,
                "SELECT item_key,protected_value FROM provider_items WHERE kind='remote-id-v1' AND owner=$o AND item_key >= $s AND item_key < $e ORDER BY item_key;",
                ("$o", owner),
                ("$s", prefix),
                ("$e", prefix + "~"));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var entry = Decode<RemoteIdEntry>(
                    (byte[])reader.GetValue(1),
                    "remote-id-v1",
                    owner,
                    reader.GetString(0));
                var native = RemoteNativeKey(prefix, entry.Id);
                // Every stored entry must round-trip to its key and agree with this folder, epoch
                // and UID before the folder is marked initialized.
                if (entry.Id != native[prefix.Length..] ||
                    entry.Header.Folder != folder ||
                    entry.Header.UidValidity != epoch ||
                    entry.Header.Uid != entry.Uid)
                    throw new ProviderMailboxException("catalog_corrupt");
                if (entry.Uid <= 0)
                    throw new ProviderMailboxException("identity_unavailable");
            }
            Put(
                c,
                tx,
                "remote-folder-v1",
                owner,
                rootKey,
                identity with { Initialized = true });
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);

    internal Task<RemoteIdEntry> RemoteItemAsync(
        ProviderMailbox box,
        ProviderHeader header,
        CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            var owner = Key(box.Id);
            var identity = Get<RemoteFolderIdentity>(
                c,
                tx,
                "remote-folder-v1",
                owner,
                RemoteRoot(box, header.Folder));
            // A missing identity also fails here, because a null epoch never equals the header's
            // epoch.
            if (identity?.Epoch != header.UidValidity)
                throw new ProviderMailboxException("identity_changed");
            var entry = Get<RemoteIdEntry>(
                c,
                tx,
                "remote-uid-v1",
                owner,
                RemotePrefix(box, header.Folder, identity.Epoch) + "u/" + header.Uid.ToString("D10"));
            if (entry == null || entry.Hidden || entry.Header.Folder != header.Folder)
                throw new ProviderMailboxException("original_missing");
            return entry;
        }, token, false);

    internal Task<IReadOnlyList<ProviderHeader>> Pop3FolderHeadersAsync(
        ProviderMailbox box,
        string folder,
        CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            var owner = Key(box.Id);
            var prefix = FolderKey(box, folder) + "/";
            using var command = Command(
                c,
                tx,
                "SELECT item_key,protected_value FROM provider_items WHERE kind='pop3-location-v1' AND owner=$o AND item_key>=$s AND item_key<$e ORDER BY item_key;",
                ("$o", owner),
                ("$s", prefix),
                ("$e", prefix + "~"));
            using var reader = command.ExecuteReader();
            var result = new List<ProviderHeader>();
            long encodedBytes = 0;
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                var entry = Decode<RemoteIdEntry>(
                    (byte[])reader.GetValue(1),
                    "pop3-location-v1",
                    owner,
                    reader.GetString(0));
                if (entry.Hidden || entry.Header.Folder != folder)
                    continue;
                result.Add(entry.Header);
                encodedBytes += FolderHeaderSnapshotLimits.EncodedBytes(entry.Header);
                // The snapshot is limited to one million headers or 512 MiB of encoded header
                // bytes.
                if (result.Count > 1_000_000 ||
                    encodedBytes > 536_870_912L)
                    throw new ProviderMailboxException("header_snapshot_limit");
            }
            return (IReadOnlyList<ProviderHeader>)result;
        }, token, false);

    internal Task<ProviderHeader> SetPop3StateAsync(
        ProviderMailbox box,
        ProviderHeader header,
        bool? unread,
        bool? flagged,
        string destination,
        bool hidden,
        CancellationToken token) =>
        Run(c =>
        {
            using var tx = c.BeginTransaction();
            var owner = Key(box.Id);
            var locationKey = FolderKey(box, header.Folder) + "/" + header.Uid.ToString("D10");
            var entry = Get<RemoteIdEntry>(c, tx, "pop3-location-v1", owner, locationKey);
            // The caller's header must match the stored one except for folder. A stale view is
            // rejected rather than overwriting newer state.
            if (entry == null ||
                entry.Hidden ||
                entry.Header != header with { Folder = entry.Header.Folder })
                throw new ProviderMailboxException("identity_changed");
            var updated = entry.Header with
            {
                Folder = destination ?? entry.Header.Folder,
                Unread = unread ?? entry.Header.Unread,
                Flagged = flagged ?? entry.Header.Flagged,
            };
            var revised = entry with { Header = updated, Hidden = hidden };
            Put(c, tx, "pop3-location-v1", owner, locationKey, revised);
            // The UID index is keyed by the header's original folder and epoch, because that is
            // where MapRemoteItemsAsync wrote it.
            Put(c, tx, "remote-uid-v1", owner, RemotePrefix(box, header.Folder, header.UidValidity) + "u/" + header.Uid.ToString("D10"), revised);
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return updated;
        }, token);

    internal Task SetPop3ReadBatchAsync(
        ProviderMailbox box,
        FolderActionMembership membership,
        IReadOnlyList<uint> ids,
        bool unread,
        CancellationToken token) =>
        ChangePop3BatchAsync(box, membership, ids, unread, null, false, token);

    internal Task ChangePop3BatchAsync(
        ProviderMailbox box,
        FolderActionMembership membership,
        IReadOnlyList<uint> ids,
        bool? unread,
        string destination,
        bool hidden,
        CancellationToken token) =>
        Run(c =>
        {
            using var tx = c.BeginTransaction();
            var owner = Key(box.Id);
            var snapshot = Get<IReadOnlyList<ProviderHeader>>(
                c,
                tx,
                "folder-committed-snapshot",
                owner,
                Key(membership.Folder)) ??
                throw new ProviderMailboxException("stale_membership");
            foreach (var id in ids)
            {
                token.ThrowIfCancellationRequested();
                // Single throws if an id is absent from the committed snapshot or appears more
                // than once.
                var header = snapshot.Single(value => value.Uid == id);
                var key = FolderKey(box, header.Folder) + "/" + id.ToString("D10");
                var entry = Get<RemoteIdEntry>(c, tx, "pop3-location-v1", owner, key);
                // Snapshot headers carry the membership's folder name, so the stored header is
                // compared after taking that name.
                if (entry == null || header != entry.Header with { Folder = membership.Folder })
                    throw new ProviderMailboxException("identity_changed");
                var folder = destination ?? entry.Header.Folder;
                var updated = entry with
                {
                    Header = entry.Header with
                    {
                        Folder = folder,
                        Unread = unread ?? entry.Header.Unread,
                    },
                    Hidden = hidden,
                };
                Put(c, tx, "pop3-location-v1", owner, key, updated);
                Put(
                    c,
                    tx,
                    "remote-uid-v1",
                    owner,
                    RemotePrefix(box, membership.Folder, membership.UidValidity) +
                        "u/" + id.ToString("D10"),
                    updated);
            }
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);

    private RemovedMailboxProfile? Removal(
        SqliteConnection c,
        SqliteTransaction tx,
        ProviderMailbox box)
    {
        var removed = Get<RemovedMailboxProfile>(
            c,
            tx,
            RemovedMailboxKind,
            Key(box.Id),
            Key(box.ConnectionId));
        // A removal record must be version 1, describe exactly this mailbox and have a removal
        // time, or the catalog is treated as corrupt.
        if (removed != null &&
            (removed.Version != 1 ||
             removed.Mailbox != box ||
             removed.RemovedAt == default))
            throw new ProviderMailboxException("catalog_corrupt");
        return removed;
    }

    private void RequireActiveProfile(
        SqliteConnection c,
        SqliteTransaction tx,
        ProviderMailbox box)
    {
        RequireProfile(c, tx, box);
        if (Removal(c, tx, box) != null)
            throw new ProviderMailboxException("mailbox_removed");
    }

    internal Task RequireActiveMailboxAsync(ProviderMailbox box, CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireActiveProfile(c, tx, box);
            return true;
        }, token, false);

    internal Task<bool> IsRemovedAsync(ProviderMailbox box, CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireProfile(c, tx, box);
            return Removal(c, tx, box) != null;
        }, token, false);

    internal Task<IReadOnlyList<ProviderMailbox>> RemovedMailboxesAsync(CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            using var command = Command(
                c,
                tx,
                "SELECT owner,item_key,protected_value FROM provider_items WHERE kind=$k ORDER BY rowid LIMIT 10001;",
                ("$k", RemovedMailboxKind));
            using var reader = command.ExecuteReader();
            var result = new List<ProviderMailbox>();
            var ids = new HashSet<Guid>();
            while (reader.Read())
            {
                var row = Decode<RemovedMailboxProfile>(
                    (byte[])reader.GetValue(2),
                    RemovedMailboxKind,
                    reader.GetString(0),
                    reader.GetString(1));
                if (row.Version != 1 ||
                    row.RemovedAt == default ||
                    Key(row.Mailbox.Id) != reader.GetString(0) ||
                    Key(row.Mailbox.ConnectionId) != reader.GetString(1) ||
                    !ids.Add(row.Mailbox.Id))
                    throw new ProviderMailboxException("catalog_corrupt");
                result.Add(row.Mailbox);
            }
            // The reader is closed before RequireProfile runs further commands on the same
            // connection.
            reader.Close();
            if (result.Count > 10_000)
                throw new ProviderMailboxException("retained_mailbox_limit");
            foreach (var box in result)
                RequireProfile(c, tx, box);
            return (IReadOnlyList<ProviderMailbox>)result;
        }, token, false);

    internal Task<IReadOnlyList<ProviderMailbox>> RetainedMailboxesAsync(
        CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            var profiles = ReadMailboxProfiles(c, tx, includeRemoved: false);
            var active = profiles.Where(box => Removal(c, tx, box) == null).ToArray();
            MailboxPresentationPreferences? presentation;
            try
            {
                presentation = ReadMailboxPresentation(c, tx, active);
            }
            catch (ProviderMailboxException e) when (
                e.Code == "mailbox_presentation_corrupt")
            {
                // A corrupt presentation record falls back to the legacy ordering instead of
                // failing the listing.
                presentation = LegacyMailboxPresentation(active);
            }
            // Active mailboxes come first in presentation order, and removed mailboxes follow in
            // profile order.
            return (IReadOnlyList<ProviderMailbox>)OrderMailboxes(active, presentation)
                .Concat(profiles.Where(box => Removal(c, tx, box) != null))
                .ToArray();
        }, token, false);

    internal Task<bool> RemoveMailboxAsync(
        ProviderMailbox box,
        CancellationToken token) =>
        Run(c =>
        {
            using var tx = c.BeginTransaction();
            RequireProfile(c, tx, box);
            // Removing a mailbox twice returns false and changes nothing.
            if (Removal(c, tx, box) != null)
                return false;
            var mailboxes = ReadMailboxProfiles(c, tx, includeRemoved: true);
            MailboxPresentationPreferences? presentation = null;
            try
            {
                presentation = ReadMailboxPresentation(c, tx, mailboxes);
            }
            catch (ProviderMailboxException e) when (
                e.Code == "mailbox_presentation_corrupt")
            {
            }
            // The presentation revision is incremented below, so long.MaxValue would overflow.
            if (presentation?.Revision == long.MaxValue)
                throw new ProviderMailboxException("invalid_mailbox_presentation");
            Put(
                c,
                tx,
                RemovedMailboxKind,
                Key(box.Id),
                Key(box.ConnectionId),
                new RemovedMailboxProfile(1, box, DateTimeOffset.UtcNow));
            var selection = Get<MailboxDatabaseSelection>(
                c,
                tx,
                "database-selection-v1",
                Key(box.Id),
                Key(box.ConnectionId));
            if (selection != null)
                Put(
                    c,
                    tx,
                    "database-selection-v1",
                    Key(box.Id),
                    Key(box.ConnectionId),
                    selection with { Enabled = false, WithdrawalPending = false });
            Put(
                c,
                tx,
                "automatic-paused",
                Key(box.Id),
                Key(box.ConnectionId),
                true);
            // If the presentation record is corrupt, it is left unchanged rather than rewritten.
            if (presentation != null)
            {
                Put(
                    c,
                    tx,
                    MailboxPresentationKind,
                    MailboxPresentationOwner,
                    MailboxPresentationKey,
                    new MailboxPresentationPreferences(
                        presentation.Revision + 1,
                        presentation.MailboxOrder.Where(id => id != box.Id).ToArray(),
                        presentation.MainMailboxId == box.Id ? null : presentation.MainMailboxId));
            }
            token.ThrowIfCancellationRequested();
            tx.Commit();
            // Startup flag fences are cleared only after commit, so a failed removal leaves them
            // in place.
            _startupFlagFences.Remove((box.Id, box.ConnectionId));
            return true;
        }, token);

    internal Task<LocalFolderHeaderSnapshot> ReconcileRemovalSnapshotAsync(
        LocalFolderHeaderSnapshot resident,
        CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            return ReconcileRemovalSnapshot(c, tx, resident, token);
        }, token, true);

    internal Task<(
            RemovalIdentityScope Scope,
            IncomingPurgeChunk[] Claims,
            FolderRemovalSyncState? State,
            bool Synchronized)> PrepareTrashScopeAsync(
        ProviderMailbox box,
        string folder,
        LocalFolderHeaderSnapshot resident,
        CancellationToken token,
        FolderActionMembership? wire = null,
        IncomingPurgeChunk[] previousClaims = null) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            var reconciled = ReconcileRemovalSnapshot(c, tx, resident, token);
            // When neither the wire membership nor the reconciled snapshot supplies an epoch, a
            // fixed nonzero value stands in so that later key lookups still use a well-formed
            // epoch.
            var epoch = wire?.Identity.Epoch ??
                reconciled.Epoch ??
                (uint)0x4000_0001;
            var (incoming, count, overflow, state, claim, stale, _, _) = ReadIncomingPurgeClaims(
                c,
                tx,
                box,
                folder,
                epoch,
                wire,
                previousClaims,
                token);
            if (stale)
                return (null!, Array.Empty<IncomingPurgeChunk>(), state, false);

            var identityId = wire?.Identity.Id;
            var reviewUnread = wire?.UnreadCount;
            var overlap = new HashSet<uint>();
            var listing = wire?.Items ?? Array.Empty<(uint Uid, bool Unread)>();
            var claimed = claim == null ?
                listing :
                listing.Skip(claim.CompletedUidCount).ToArray();
            // The already completed part of the listing must match the claim's exact UIDs, each
            // paired with unread=false, and in the same order. Any difference means the listing
            // was replayed against another claim.
            if (claim != null && listing.Take(claim.CompletedUidCount).ToArray() is { Length: > 0 } replayed &&
                !replayed.SequenceEqual(claim.ExactUids.Select(uid => (uid, false))))
                throw new ProviderMailboxException("trash_listing_replay_conflict");
            // An ordinary move counts as listed only for non-Gmail POP3 mailboxes whose claimed
            // items include at least one unread item and overlap UIDs that are already confirmed
            // as moved.
            var ordinaryMoveListed = box.IsPop3 &&
                !box.IsGmail &&
                claimed.Any(item => item.Unread) &&
                ConfirmedMoveUids(c, tx, box, folder)
                    .Overlaps(claimed.Select(item => item.Uid));
            var reviewManifest = TryReviewManifestIds(
                c,
                tx,
                box,
                folder,
                epoch,
                ordinaryMoveListed ? null : wire?.UnreadCount,
                incoming,
                claim == null && wire != null && !ordinaryMoveListed ?
                    movedDraftWitness(c, tx, box, folder, epoch, wire.Identity.NextUid) :
                    overlap,
                token);
            // A usable review manifest takes the place of the member computation below. Incoming
            // chunks are passed on only while a sequence is indeterminate or chunks are counted.
            if (reviewManifest != null)
                return (
                    reviewManifest,
                    claim is { IndeterminateSequence.HasValue: true } || count > 0 ? incoming : Array.Empty<IncomingPurgeChunk>(),
                    state,
                    state?.Initialized == true);

            // If a repair-pending UID appears in the claimed listing, the predictive remote count
            // is taken as zero and is not read.
            long predictive = claim == null && mutationRepairUids(c, tx).Overlaps(claimed.Select(item => item.Uid)) ?
                0 :
                predictiveRemote(c, tx, box, folder, epoch);
            // Catalog members are read without a wire listing only when the projected total stays
            // within the one-million-item ceiling; otherwise the pair (false, null) leaves Members
            // null.
            var members = ordinaryMoveListed ?
                null :
                wire == null ?
                    predictive / FolderActionMembershipReader.ItemBytes + (long)count <= 1_000_000 ?
                        ReadOnlyCatalogTrashMembers(c, tx, box, folder, epoch) :
                        (false, null) :
                    listed(c, tx, box, folder, epoch, wire.Items.Count > 0 ? wire.Items : incoming);
            long complete;
            // The sum is checked, so an overflow throws instead of wrapping below the limit test.
            checked
            {
                // Worked example: a predictive count of 10, 5 members and 3 incoming chunks give
                // 18, which is then compared with 1,000,000.
                complete = predictive + (members.Members?.Length ?? 0) + count;
            }
            if (complete > 1_000_000 || members.Unbounded)
                throw new ProviderMailboxException("selection_exceeds_limit", null);

            if (ordinaryMoveListed)
            {
                IReadOnlyList<RemovalMember> listed;
                if (claim == null && wire != null && client(box) == null)
                    throw new ProviderMailboxException("unauthenticated", null);
                if (claim != null || claimed.Count > 0)
                    listed = claimed.Select(item => new RemovalMember(item.Uid, item.Unread))
                        .OrderBy(item => item.Uid)
                        .ToArray();
                else if (!box.IsPop3 && client(box) != null)
                {
                    RemovalMember[] orderedListed;
                    using (var publication = client(box).AcquirePublicationOwnership(folder))
                    {
                        var refresh = publication.Client.BeginRefresh(identityId);
                        var class_ = refresh.TranscriptClass;
                        var summary = class_ is RemoteTranscriptClass.InitializingIdentity or RemoteTranscriptClass.SelectOnly ?
                            publication.Client.SelectIdentity(folder, identityId) :
                            class_ is RemoteTranscriptClass.SearchClamped ?
                                throw new InvalidOperationException() :
                                publication.Client.ListHeaders(folder, false, identityId);
                        orderedListed = publication.Client.HeadersSince(summary.Folder, summary.Epoch, summary.UidNextBeforeListing, honorWindow: false)
                            .Where(header => !header.Flagged &&
                                header.Unread && !header.Folder.StartsWith("drafts/", StringComparison.OrdinalIgnoreCase))
                            .Select(header => new RemovalMember(header.Uid, true))
                            .OrderBy(item => item.Uid)
                            .ToArray();
                        orderedListed = confirmedOrdinaryUnreadMoveLocations(c, tx, box, folder, orderedListed, token)
                            .Select(item => new RemovalMember(item.Uid, true))
                            .OrderBy(item => item.Uid)
                            .ToArray();
                        publication.Advance();
                    }
                    listed = orderedListed;
                }
                else
                {
                    // Pending removals narrow the catalog members. UID 0 is added to the pending
                    // set so that membership also accepts it.
                    var pending = PendingRemovals(c, tx, box).Uids.TryGetValue((folder, epoch), out var ids) ?
                        ids : new HashSet<uint>();
                    pending.Add(0);
                    var readOnlyMembers = ReadOnlyCatalogTrashMembers(c, tx, box, folder, epoch);
                    var confirmedMembers = confirmedOrdinaryUnreadMoveLocations(c, tx, box, folder, readOnlyMembers.Members, token);
                    listed = readOnlyMembers.Members
                        .Except(confirmedMembers)
                        .Where(member => pending.Contains(member.Uid))
                        .OrderBy(item => item.Uid)
                        .ToArray();
                }
                // Without a wire identity, the next-UID bound is taken as the first listed UID
                // plus 1000. This indexes listing[0], so an empty listing on this path throws.
                var scope = new RemovalIdentityScope(
                    box,
                    folder,
                    epoch,
                    wire?.Identity.NextUid ?? listing[0].Uid + (uint)1000,
                    false,
                    listed,
                    listed.Sum(member => member.Unread == true ? 1 : 0));
                return (scope, count > 0 ? incoming : Array.Empty<IncomingPurgeChunk>(), state, state?.Initialized == true);
            }
            // Members is non-null here because the ordinary-move branch, the only one that sets it
            // to null, has already returned.
            var scoped = members.Members!.Select(member => member.Uid).ToHashSet();
            ExcludeUnsettledTrashReceipts(
                c,
                tx,
                box,
                folder,
                epoch,
                scoped,
                token);
            // receiptScoped keeps the catalog order of members but drops the UIDs that an
            // unsettled purge receipt removed from the scope.
            var receiptScoped = members.Members.Where(member => scoped.Contains(member.Uid)).ToArray();
            var metadata = client(box);
            // Unread state that the catalog does not know is filled in from a live header listing.
            // This requires an authenticated client, so without one the call fails.
            if (wire == null && members.HasUnknownUnread)
            {
                if (metadata == null)
                    throw new ProviderMailboxException("unauthenticated");
                using var publication = metadata.AcquirePublicationOwnership(folder);
                var refresh = publication.Client.BeginRefresh();
                var summary = refresh.TranscriptClass is RemoteTranscriptClass.InitializingIdentity or RemoteTranscriptClass.SelectOnly ?
                    publication.Client.SelectIdentity(folder) :
                    publication.Client.ListHeaders(folder, false);
                var current = publication.Client.HeadersSince(
                    summary.Folder,
                    summary.Epoch,
                    summary.UidNextBeforeListing,
                    honorWindow: false)
                    .ToDictionary(header => header.Uid, header => header.Unread);
                foreach (var member in members.Members.Where(member => member.Unread == null))
                    publication.CancellationToken.ThrowIfCancellationRequested();
                members = members with
                {
                    Members = members.Members.Select(member =>
                        member.Unread == null && current.TryGetValue(member.Uid, out var unread) ?
                            member with { Unread = unread } :
                            member)
                        .ToArray(),
                    HasUnknownUnread = members.Members.Any(member => member.Unread == null),
                };
                receiptScoped = members.Members.Where(member => scoped.Contains(member.Uid)).ToArray();
                publication.Advance();
            }
            // Any unread value still unknown after the refresh leaves the scope incomplete, so the
            // call throws instead of returning it.
            if (members.HasUnknownUnread) throw new InvalidOperationException();
            var returned = receiptScoped.Select(member =>
                member with
                {
                    SizeOctets = RemovalSizeOctets.Read(
                        c,
                        tx,
                        box,
                        folder,
                        epoch,
                        (uint)member.Uid,
                        member.SizeOctets),
                })
                .ToArray();
            var identity = new RemovalIdentityScope(
                box,
                folder,
                epoch,
                wire?.Identity.NextUid ?? (uint)((identityId == null ? 1 : 2) * 1000),
                wire != null,
                returned,
                wire != null ?
                    Math.Clamp(reviewUnread!.Value - incoming.Sum(chunk => chunk.Unread), 0, returned.Length) :
                    receiptScoped.Count(member => member.Unread == true));
            return (identity, count > 0 ? incoming : Array.Empty<IncomingPurgeChunk>(), state, state?.Initialized == true);
        }, token, true);

    private bool ExcludeUnsettledTrashReceipts(
        SqliteConnection c,
        SqliteTransaction tx,
        ProviderMailbox box,
        string folder,
        uint epoch,
        HashSet<uint> verifiedIds,
        CancellationToken token)
    {
        var owner = Key(box.Id);
        var prefix = Key(box.ConnectionId) + "/";
        var before = verifiedIds.Count;
        using var command = Command(
            c,
            tx,
            "SELECT item_key,protected_value FROM provider_items\r\nWHERE kind='folder-move-receipt-v1' AND owner=$o AND item_key >= $s AND item_key < $e;",
            ("$o", owner),
            ("$s", prefix),
            ("$e", prefix + "~"));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            token.ThrowIfCancellationRequested();
            var key = reader.GetString(0);
            var receipt = Decode<FolderMoveReceipt>(
                (byte[])reader[1],
                "folder-move-receipt-v1",
                owner,
                key);
            CheckMoveReceipt(receipt);
            if (receipt.Mailbox != box || MoveReceiptKey(receipt) != key)
                throw new ProviderMailboxException("identity_conflict");
            // Receipts still in progress, uncertain, or applied on the server but not yet settled
            // for this folder and epoch remove their UIDs from the verified set.
            if (receipt.IsPurge &&
                receipt.Folder == folder &&
                receipt.Epoch == epoch &&
                receipt.State is "Started" or "Uncertain" or "ServerApplied")
                verifiedIds.ExceptWith(receipt.Uids);
        }
        // The return value tells whether any UID was excluded.
        return verifiedIds.Count != before;
    }

    private RemovalIdentityScope? TryReviewManifestIds(
        SqliteConnection c,
        SqliteTransaction tx,
        ProviderMailbox box,
        string folder,
        uint epoch,
        int? unreadCount,
        IncomingPurgeChunk[] incoming,
        HashSet<uint> overlap,
        CancellationToken token)
    {
        if (box.IsGmail || unreadCount == null)
            return null;
        var owner = Key(box.Id);
        var folderKey = FolderKey(box, folder);
        var manifest = Get<HeaderSnapshotManifest>(c, tx, SnapshotKind, owner, folderKey);
        if (manifest == null || manifest.Epoch != epoch)
            return null;
        var currentEpoch = Get<uint>(c, tx, "folder-current-epoch", owner, folderKey);
        // A stored epoch of zero is read as "no current epoch recorded" and does not conflict.
        if (currentEpoch != 0 && currentEpoch != epoch)
            throw new ProviderMailboxException("identity_changed");
        var scopePrefix = ExplicitScopePrefix(box, folder, epoch);
        // If any header is stored at or above the manifest's UidNext, messages arrived after the
        // manifest was written, so the manifest no longer covers the folder.
        using (var command = Command(
            c,
            tx,
            "SELECT 1 FROM provider_items WHERE kind='header' AND owner=$o AND item_key >= $s AND item_key < $e LIMIT 1;",
            ("$o", owner),
            ("$s", scopePrefix + manifest.UidNext.ToString("D10", CultureInfo.InvariantCulture)),
            ("$e", scopePrefix + "~")))
        {
            if (command.ExecuteScalar() != null)
                return null;
        }
        var uids = VerifiedManifestUids(c, tx, owner, folderKey, folder, manifest, token);
        // UIDs are left out when they were removed explicitly, are pending removal, or overlap the
        // supplied witness set.
        var removed = ReadExplicitRemovalUids(c, tx, box, folder, epoch, uids.ToHashSet(), token);
        if (PendingRemovals(c, tx, box).Uids.TryGetValue((folder, epoch), out var pending))
            removed.UnionWith(pending);
        removed.UnionWith(overlap);
        var members = uids
            .Where(uid => !removed.Contains(uid))
            .Select(uid => new RemovalMember(uid, null, null))
            .ToArray();
        return new RemovalIdentityScope(
            box,
            folder,
            epoch,
            manifest.UidNext,
            true,
            members,
            Math.Clamp(unreadCount.Value - incoming.Sum(chunk => chunk.Unread), 0, members.Length));
    }
}

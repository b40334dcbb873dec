/*
 * Keeps a per-mailbox catalog of remote message identities in the SQLite table provider_items,
 * where each row is addressed by kind, owner and item key and read or written through Get, Put and
 * Decode. RemoteFolderAsync fixes a folder identity with a random nonzero epoch.
 * MapRemoteItemsAsync then gives each native item id a stable uid under that epoch and stores it
 * under id, uid and, for POP3, local-location keys. FinishRemoteInventoryAsync checks those
 * entries and marks the identity initialized. The read paths re-check the epoch before trusting an
 * entry. Removing a mailbox writes a removal record that the activity checks consult, and the
 * trash-scope helpers narrow uid sets using stored manifests and purge receipts.
 */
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
    /// <summary>
    /// Translates a map of native id to unread flag into catalogued uids. Ids with no entry are
    /// skipped, and only the unread ones are counted as unresolved. For example, {a: unread, b:
    /// read, c: unread} with only a catalogued gives one flag for a's uid and unresolved 1. Hidden
    /// entries are dropped without being counted.
    /// </summary>
    internal Task<StartupInboxFlagSnapshot> ResolveStartupInboxFlagsAsync(
        ProviderMailbox box,
        RemoteMailFolder folder,
        IReadOnlyDictionary<string, bool> flags,
        CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            // Throws mailbox_removed if a removal record exists for this mailbox.
            RequireActiveProfile(c, tx, box);
            var owner = Key(box.Id);
            var identity = Get<RemoteFolderIdentity>(
                c,
                tx,
                "remote-folder-v1",
                owner,
                RemoteRoot(box, folder.Path));
            // A stored identity with another native id means the caller's folder object no longer
            // describes what the catalog holds, so nothing under the old epoch may be used.
            if (identity == null || identity.Id != folder.Id)
                throw new ProviderMailboxException("identity_changed");

            // Entry keys embed the epoch, so ids recorded under an earlier epoch are not found
            // through this prefix.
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
                    if (unread) unresolved++;
                    continue;
                }
                // The entry found under this key must agree with the id, uid, epoch and folder it
                // was looked up by. Any disagreement is reported as a conflict rather than
                // returned.
                if (entry.Id != nativeId ||
                    entry.Header.Uid != entry.Uid ||
                    entry.Header.UidValidity != identity.Epoch ||
                    entry.Header.Folder != folder.Path)
                    throw new ProviderMailboxException("identity_conflict");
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

    /// <summary>
    /// Returns the stored identity unchanged while the native id matches. Otherwise it creates and
    /// persists a new identity with a fresh epoch and NextUid 1, so every uid under the old epoch
    /// stops resolving.
    /// </summary>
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
                // Draws random epochs until one is nonzero and differs from the replaced epoch.
                // Zero is excluded because TryReviewManifestIds treats a zero folder-current-epoch
                // as not recorded.
                do
                {
                    epoch = BitConverter.ToUInt32(
                        RandomNumberGenerator.GetBytes(4));
                } while (epoch == 0 || epoch == current?.Epoch);
                current = new RemoteFolderIdentity(nativeId, epoch, 1);
                Put(c, tx, "remote-folder-v1", owner, root, current);
            }
            tx.Commit();
            return current;
        }, token);

    /// <summary>
    /// Assigns uids to one page of at most 500 remote items and returns the headers that belong
    /// visibly to this folder. The caller must pass the identity returned by RemoteFolderAsync; a
    /// changed epoch or id aborts the whole page.
    /// </summary>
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
            if (items.Count > 500) throw new ProviderMailboxException("invalid_page");

            var visible = new List<ProviderHeader>();
            var prefix = RemotePrefix(box, folder, current.Epoch);
            foreach (var item in items)
            {
                token.ThrowIfCancellationRequested();
                // Item ids must be 1 to 4096 characters with no control characters before they are
                // used in keys.
                if (item.Id.Length is < 1 or > 4096 ||
                    item.Id.Any(char.IsControl))
                    throw new ProviderMailboxException("identity_unavailable");
                var nativeKey = RemoteNativeKey(prefix, item.Id);
                var existing = Get<RemoteIdEntry>(c, tx, "remote-id-v1", owner, nativeKey);
                if (existing != null && existing.Id != item.Id)
                    throw new ProviderMailboxException("identity_conflict");
                // A known id keeps its uid; a new one takes NextUid unless the branch below adopts
                // a server-suggested value.
                var uid = existing?.Uid ?? current.NextUid;
                if (existing == null)
                {
                    // Until the inventory is initialized, a new item's InitialUid is adopted if it
                    // lies in 1..MaxValue-1 and no entry occupies that uid. For example, with
                    // NextUid 1 and InitialUid 40 free, the item gets 40 and NextUid becomes 41.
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
                    // uid + 1 below would wrap at uint.MaxValue, so the catalog refuses to hand
                    // out that uid.
                    if (uid == uint.MaxValue)
                        throw new ProviderMailboxException("header_snapshot_limit");
                    // Math.Max keeps NextUid from moving backwards when an adopted uid is lower.
                    // With NextUid 41 and an adopted 7, NextUid stays 41.
                    current = current with
                    {
                        NextUid = Math.Max(current.NextUid, uid + 1),
                    };
                }
                var header = item.Header with { Folder = folder, UidValidity = current.Epoch, Uid = uid };
                // For POP3 the local folder and the read and flag state are kept from the stored
                // entry, so refetching does not overwrite the local state.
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
                // Each entry is stored under its native-id key and under its uid key. D10
                // zero-padding makes uid keys sort in numeric order as strings.
                Put(c, tx, "remote-id-v1", owner, nativeKey, entry);
                Put(c, tx, "remote-uid-v1", owner, prefix + "u/" + uid.ToString("D10"), entry);
                // The POP3 location index is keyed by local folder and uid and is scanned by
                // Pop3FolderHeadersAsync.
                if (box.IsPop3)
                    Put(
                        c,
                        tx,
                        "pop3-location-v1",
                        owner,
                        FolderKey(box, header.Folder) + "/" + uid.ToString("D10"),
                        entry);
                // Hidden items and POP3 items filed in another local folder are still stored but
                // are not returned for this folder.
                if (!entry.Hidden && header.Folder == folder)
                    visible.Add(header);
            }
            // The advanced NextUid is written once for the page. A cancellation before Commit
            // leaves none of the page's writes in place.
            Put(c, tx, "remote-folder-v1", owner, root, current);
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return (IReadOnlyList<ProviderHeader>)visible;
        }, token);

    /// <summary>
    /// Validates every remote-id entry under this folder and epoch, then sets Initialized. After
    /// that, MapRemoteItemsAsync no longer adopts InitialUid values. Repeat calls return at once.
    /// </summary>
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
            if (identity.Initialized)
                return true;
            var prefix = RemotePrefix(box, folder, epoch);
            // The range from prefix to prefix + "~" selects keys that begin with the prefix and
            // continue with characters ordering below '~'.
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
                // The row key must be the key recomputed from the decoded id, and the header must
                // name this folder, epoch and uid. Otherwise the catalog is treated as corrupt.
                if (reader.GetString(0) != native ||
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

    /// <summary>
    /// Looks up a header's catalog entry through the uid index under the header's own folder and
    /// epoch.
    /// </summary>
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
            // A missing identity also fails here, because a null Epoch never equals the header's
            // UidValidity.
            if (identity?.Epoch != header.UidValidity)
                throw new ProviderMailboxException("identity_changed");
            var entry = Get<RemoteIdEntry>(
                c,
                tx,
                "remote-uid-v1",
                owner,
                RemotePrefix(box, header.Folder, identity.Epoch) + "u/" + header.Uid.ToString("D10"));
            // Hidden entries, and entries now filed in another folder, are reported as missing
            // originals.
            if (entry == null || entry.Hidden || entry.Header.Folder != header.Folder)
                throw new ProviderMailboxException("original_missing");
            return entry;
        }, token, false);

    /// <summary>
    /// Lists the POP3 headers filed in a local folder by scanning the location index in uid order.
    /// </summary>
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
                // Entries that are hidden or whose header names another folder are skipped, so
                // only the header's own folder counts.
                if (entry.Hidden || entry.Header.Folder != folder)
                    continue;
                result.Add(entry.Header);
                encodedBytes += FolderHeaderSnapshotLimits.EncodedBytes(entry.Header);
                // Caps the snapshot at 1,000,000 headers or 536,870,912 encoded bytes (512 × 1024
                // × 1024).
                if (result.Count > 1_000_000 ||
                    encodedBytes > 536_870_912L)
                    throw new ProviderMailboxException("header_snapshot_limit");
            }
            return (IReadOnlyList<ProviderHeader>)result;
        }, token, false);

    /// <summary>
    /// Wraps the arguments in a HeaderStateWriter and runs its Write under Run.
    /// </summary>
    internal Task<ProviderHeader> SetPop3StateAsync(
        ProviderMailbox box,
        ProviderHeader header,
        bool? unread,
        bool? flagged,
        string destination,
        bool hidden,
        CancellationToken token) =>
        Run(new HeaderStateWriter
        {
            box = box, header = header, catalog = this, destination = destination, unread = unread,
            flagged = flagged, hidden = hidden, token = token
        }.Write, token);

    /// <summary>
    /// A read-state change is a batch change with no destination and hidden false.
    /// </summary>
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
        Run(new MembershipStateWriter
        {
            box = box, membership = membership, catalog = this, ids = ids, token = token, unread = unread,
            destination = destination, hidden = hidden
        }.Write, token);

    /// <summary>
    /// Returns the removal record for this mailbox and connection, or null. A record that exists
    /// must have version 1, describe this exact mailbox and carry a removal time, or the catalog is
    /// treated as corrupt.
    /// </summary>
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

    /// <summary>
    /// Unlike RequireActiveProfile, this reports removal as a result instead of throwing, but still
    /// throws if the profile itself is missing.
    /// </summary>
    internal Task<bool> IsRemovedAsync(ProviderMailbox box, CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            RequireProfile(c, tx, box);
            return Removal(c, tx, box) != null;
        }, token, false);

    /// <summary>
    /// Reads up to 10,001 rows so that more than 10,000 can be detected. Each row's owner and key
    /// must match the mailbox it holds, and mailbox ids must be unique.
    /// </summary>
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
            // The reader is closed before RequireProfile runs further commands in the same
            // transaction.
            reader.Close();
            if (result.Count > 10_000)
                throw new ProviderMailboxException("retained_mailbox_limit");
            foreach (var box in result)
                RequireProfile(c, tx, box);
            return (IReadOnlyList<ProviderMailbox>)result;
        }, token, false);

    /// <summary>
    /// Returns the active mailboxes in presentation order, followed by the removed ones in profile
    /// order. If the stored presentation is corrupt, the legacy ordering is used.
    /// </summary>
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
                presentation = LegacyMailboxPresentation(active);
            }
            return (IReadOnlyList<ProviderMailbox>)OrderMailboxes(active, presentation)
                .Concat(profiles.Where(box => Removal(c, tx, box) != null))
                .ToArray();
        }, token, false);

    /// <summary>
    /// Returns false if the mailbox is already removed. Otherwise, in one transaction, it records
    /// the removal, disables any database selection, pauses automatic processing and drops the
    /// mailbox from the presentation order.
    /// </summary>
    internal Task<bool> RemoveMailboxAsync(
        ProviderMailbox box,
        CancellationToken token) =>
        Run(c =>
        {
            using var tx = c.BeginTransaction();
            RequireProfile(c, tx, box);
            if (Removal(c, tx, box) != null)
                return false;
            // The stored order holds the active mailboxes, this one among them.
            var mailboxes = ReadMailboxProfiles(c, tx);
            // A corrupt presentation is tolerated here and stays null, so it is left unrewritten.
            MailboxPresentationPreferences? presentation = null;
            try
            {
                presentation = ReadMailboxPresentation(c, tx, mailboxes);
            }
            catch (ProviderMailboxException e) when (
                e.Code == "mailbox_presentation_corrupt")
            {
            }
            // The revision is incremented below, so long.MaxValue cannot be stored.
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
            // The startup flag fence is dropped only after the removal has committed.
            _startupFlagFences.TryRemove((box.Id, box.ConnectionId), out _);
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

    /// <summary>
    /// Delegates the review to a TrashScopeReview that carries these arguments.
    /// </summary>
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
        RunRead(c => new TrashScopeReview
        {
            catalog = this, box = box, folder = folder, resident = resident, token = token, wire = wire,
            previousClaims = previousClaims
        }.ReviewFolderRemoval(c), token, true);

    /// <summary>
    /// Removes from verifiedIds the uids named in purge receipts for this folder and epoch whose
    /// state is Started, Uncertain or ServerApplied, and returns whether any were removed. For
    /// example, verified {1,2,3} and receipt uids {2,9} leave {1,3} and return true.
    /// </summary>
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
            // Every receipt under this connection must belong to this mailbox and be stored under
            // its own key, even when it concerns another folder.
            if (receipt.Mailbox != box || MoveReceiptKey(receipt) != key)
                throw new ProviderMailboxException("identity_conflict");
            if (receipt.IsPurge &&
                receipt.Folder == folder &&
                receipt.Epoch == epoch &&
                receipt.State is "Started" or "Uncertain" or "ServerApplied")
                verifiedIds.ExceptWith(receipt.Uids);
        }
        return verifiedIds.Count != before;
    }

    /// <summary>
    /// Builds a removal scope from the stored header manifest, or returns null when the manifest
    /// cannot be relied on. That happens for Gmail, for an unknown unread count, or for a manifest
    /// from another epoch.
    /// </summary>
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
        // A zero stored epoch is treated as not recorded; any other value must equal the
        // manifest's epoch.
        var currentEpoch = Get<uint>(c, tx, "folder-current-epoch", owner, folderKey);
        if (currentEpoch != 0 && currentEpoch != epoch)
            throw new ProviderMailboxException("identity_changed");
        var scopePrefix = ExplicitScopePrefix(box, folder, epoch);
        // Any header stored at or above the manifest's UidNext arrived after the manifest, so the
        // manifest is incomplete and no scope is returned.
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
        // Removed uids are the union of explicit removals, pending removals for this folder and
        // epoch, and the caller's overlap. Members are the manifest uids outside that set.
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

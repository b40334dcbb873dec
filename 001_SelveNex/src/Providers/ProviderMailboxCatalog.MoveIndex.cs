/*
 * Keeps a SQLite-backed index of provider mailbox items that supports folder deletion, folder-flag
 * receipt completion and Gmail message moves. Folder deletion runs in two steps:
 * ValidateFolderDeletionAsync checks the folder in a read transaction, then
 * ConfirmFolderDeletionAsync writes a deletion record that LiveFolderUidFloor later consults. For
 * Gmail, EnsureGmailMoveIndexAsync fills an occurrence index in batches. KnownMoveHeaders reads
 * that index to find every stored copy of a moved message, and MoveReceiptKeys turns those copies
 * into the item keys that the overlap check and read-intent cleanup operate on. CheckMoveReceipt
 * checks a receipt's shape without touching the database.
 */
using MailKit;
using Microsoft.Data.Sqlite;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    internal Task CompleteFolderFlagReceiptAsync(FolderFlagReceipt receipt, CancellationToken token)
        => Run(c =>
        {
            // The stored receipt must be in ServerApplied and match the incoming one field by
            // field, with UIDs compared in order, before its row is deleted; any mismatch throws
            // action_conflict and nothing is written.
            using var tx = c.BeginTransaction(); RequireProfile(c, tx, receipt.Mailbox);
            var current = Get<FolderFlagReceipt>(c, tx, "folder-flag-receipt-v1", Key(receipt.Mailbox.Id), FolderReceiptKey(receipt));
            if (current?.State != "ServerApplied" || current.Operation != receipt.Operation || current.Mailbox != receipt.Mailbox ||
                current.Folder != receipt.Folder || current.Epoch != receipt.Epoch || current.Unread != receipt.Unread ||
                !current.Uids.AsSpan().SequenceEqual(receipt.Uids) || !EqualIds(current.GmailIds, receipt.GmailIds)) throw new ProviderMailboxException("action_conflict");
            // Cancellation is checked after the delete but before Commit, so a cancelled call
            // leaves the uncommitted transaction to be disposed and the receipt stays stored.
            using var d = Command(c, tx, "DELETE FROM provider_items WHERE kind='folder-flag-receipt-v1' AND owner=$o AND item_key=$k;",
                ("$o", Key(receipt.Mailbox.Id)), ("$k", FolderReceiptKey(receipt))); d.ExecuteNonQuery(); token.ThrowIfCancellationRequested(); tx.Commit(); return true;
        }, token);


    internal Task ValidateFolderDeletionAsync(ProviderMailbox box, string folder, CancellationToken token)
        => RunRead(c =>
        {
            using var tx = c.BeginTransaction(true); RequireActiveProfile(c, tx, box);
            var key = FolderKey(box, folder); var ownerText = Key(box.Id);
            var current = Get<ProviderFolder>(c, tx, "folder", ownerText, key);
            // The stored path must equal the requested path exactly, so a name that maps to the
            // same folder key but differs in spelling is reported as missing.
            if (current is null || !current.CanOpen || current.Path != folder) throw new ProviderMailboxException("folder_missing");
            // Deletion is refused while any saved folder lists this one as its parent, or while a
            // read or removal is still pending for it.
            if (ReadSavedFolders(c, tx, box).Any(f => f.ParentPath == folder)) throw new ProviderMailboxException("folder_delete_has_children");
            if (HasPendingFolderRead(c, tx, box, key) || HasPendingFolderRemoval(c, tx, box, key))
                throw new ProviderMailboxException("folder_delete_pending");
            return true;
        }, token, true);

    internal Task ConfirmFolderDeletionAsync(ProviderMailbox box, FolderDeletionTarget target, CancellationToken token)
        => Run(c =>
        {
            using var tx = c.BeginTransaction(); RequireActiveProfile(c, tx, box);
            var owner = Key(box.Id); var folderKey = FolderKey(box, target.Path);
            var currentEpoch = Get<uint>(c, tx, "folder-current-epoch", owner, folderKey);
            var snapshot = Get<HeaderSnapshotManifest>(c, tx, SnapshotKind, owner, folderKey);
            var now = DateTimeOffset.UtcNow;
            // The epoch comes from the first available of: the target's IMAP epoch, a nonzero
            // current epoch, the header snapshot's epoch, or 0. For example, with no target epoch,
            // a current epoch of 0 and a snapshot at epoch 7, the deletion record stores 7.
            var epoch = target.ImapEpoch ?? (currentEpoch == 0 ? snapshot?.Epoch ?? 0 : currentEpoch);
            Put(c, tx, DeletedFolderKind, owner, folderKey, new DeletedFolder(now, epoch, target.ImapUidNext ?? 0));
            // The folder row, its current epoch and its header snapshot are removed together, so
            // only the DeletedFolder record remains for this key.
            using (var d = Command(c, tx, "DELETE FROM provider_items WHERE owner=$o AND item_key=$k AND kind IN ('folder', 'folder-current-epoch', $snapshot);",
                ("$o", owner), ("$k", folderKey), ("$snapshot", SnapshotKind))) d.ExecuteNonQuery();
            var inventory = Get<DownloadFolderInventory>(c, tx, "folder-inventory-v1", owner, Key(box.ConnectionId));
            // The folder key is also dropped from the connection's download inventory, and
            // ChangedAt is stamped with the same time as the deletion record.
            if (inventory is not null)
                Put(c, tx, "folder-inventory-v1", owner, Key(box.ConnectionId), inventory with
                {
                    FolderKeys = inventory.FolderKeys.Where(key => key != folderKey).ToArray(),
                    ChangedAt = now
                });
            tx.Commit(); return true;
        }, token);

    /// <summary>
    /// Returns 0 when the folder has no deletion record. It returns null when the epoch is 0, when
    /// the observation is not later than the deletion, or when no folder row exists under the key.
    /// Otherwise a matching epoch returns the recorded UidNext. For example, a folder deleted at
    /// epoch 5 with UidNext 120 and seen again at epoch 5 gives 120, seen at epoch 6 gives 0, and a
    /// recorded UidNext of 0 gives null.
    /// </summary>
    private uint? LiveFolderUidFloor(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box,
        string folderKey, uint epoch, DateTimeOffset? observedAt = null)
    {
        var owner = Key(box.Id);
        var deleted = Get<DeletedFolder>(c, tx, DeletedFolderKind, owner, folderKey);
        if (deleted is null) return 0;
        // Because && binds tighter than ||, the observedAt test only applies when observedAt is
        // given; a missing observedAt does not force null.
        if (epoch == 0 || observedAt is not null && observedAt.Value <= deleted.DeletedAt ||
            Get<ProviderFolder>(c, tx, "folder", owner, folderKey) is null)
            return null;
        return epoch == deleted.PreviousEpoch
            ? deleted.UidNext == 0 ? null : deleted.UidNext
            : 0;
    }

    private static string MoveReceiptKey(FolderMoveReceipt receipt)
        => Key(receipt.Mailbox.ConnectionId) + "/" + Key(receipt.Operation);

    /// <summary>
    /// The id is written in invariant-culture decimal and hashed with SHA-256 to a fixed
    /// 64-character lowercase hex segment. With the trailing slash, a range scan from the prefix up
    /// to prefix + "~" therefore matches only occurrences of this one id.
    /// </summary>
    private static string GmailOccurrencePrefix(string connection, ulong id)
        => connection + "/" +
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                id.ToString(System.Globalization.CultureInfo.InvariantCulture)))) + "/";

    private void IndexGmailHeader(SqliteConnection c, SqliteTransaction tx, string owner,
        string key, ProviderHeader header)
    {
        // The header key is assumed to start with a 32-character connection part followed by a
        // one-character separator. The occurrence id reuses everything after that separator, so
        // each folder copy of the same Gmail message gets its own entry.
        var connection = key[..32];
        var prefix = GmailOccurrencePrefix(connection, header.GmailMessageId!.Value);
        var id = prefix + key[33..];
        using var existing = Command(c, tx,
            "SELECT 1 FROM provider_items WHERE kind='gmail-occurrence-v1' AND owner=$o AND item_key=$k;",
            ("$o", owner), ("$k", id));
        // An existing entry is kept as it is, which makes repeated indexing of the same header a
        // no-op.
        if (existing.ExecuteScalar() is not null) return;
        Put(c, tx, "gmail-occurrence-v1", owner, id, key);
    }

    private static bool HasGmailTrashStates(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box)
    {
        if (!box.IsGmail) return false;
        var prefix = Key(box.ConnectionId) + "/";
        using var cmd = Command(c, tx,
            "SELECT 1 FROM provider_items WHERE kind='gmail-trash-state-v1' AND owner=$o AND item_key>=$s AND item_key<$e LIMIT 1;",
            ("$o", Key(box.Id)), ("$s", prefix), ("$e", prefix + "~"));
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Walks the connection's headers in key order, 500 per transaction, and resumes after the last
    /// key of the previous batch. A batch shorter than 500 sets the completion flag, and once that
    /// flag is set the method returns at once. Because each batch commits on its own, an
    /// interrupted run keeps its progress, and rescanning headers that are already indexed adds
    /// nothing.
    /// </summary>
    internal async Task EnsureGmailMoveIndexAsync(ProviderMailbox box, CancellationToken token)
    {
        if (!box.IsGmail) return;
        string? after = null;
        while (true)
        {
            var done = await Run(c =>
            {
                using var tx = c.BeginTransaction();
                RequireProfile(c, tx, box);
                var owner = Key(box.Id);
                var connection = Key(box.ConnectionId);
                if (Get<bool>(c, tx, "gmail-occurrence-index-v1", owner, connection))
                    return (true, (string?)null);
                var scanPrefix = connection + "/";
                var headers = new List<(string Key, ProviderHeader Header)>();
                using (var cmd = Command(c, tx,
                    "SELECT item_key,protected_value FROM provider_items WHERE kind='header' AND owner=$o AND item_key>$s AND item_key<$e ORDER BY item_key LIMIT 500;",
                    ("$o", owner), ("$s", after ?? scanPrefix), ("$e", scanPrefix + "~")))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        token.ThrowIfCancellationRequested();
                        var key = reader.GetString(0);
                        var header = Decode<ProviderHeader>((byte[])reader.GetValue(1), "header", owner, key);
                        // A stored header whose recomputed key differs from its row key throws
                        // identity_conflict, so rows that do not match their key are never
                        // indexed.
                        if (HeaderKey(box, header) != key) throw new ProviderMailboxException("identity_conflict");
                        headers.Add((key, header));
                    }
                foreach (var item in headers)
                    if (item.Header.GmailMessageId is > 0)
                        IndexGmailHeader(c, tx, owner, item.Key, item.Header);
                // A full batch of 500 does not set the flag, even if it happens to be the last
                // one. The next pass then reads an empty batch, sets the flag and stops with a
                // null resume key.
                if (headers.Count < 500) Put(c, tx, "gmail-occurrence-index-v1", owner, connection, true);
                token.ThrowIfCancellationRequested();
                tx.Commit();
                return (headers.Count < 500, headers.LastOrDefault().Key);
            }, token).ConfigureAwait(false);
            if (done.Item1) return;
            after = done.Item2;
            // Yielding between batches lets other queued work run between transactions.
            await Task.Yield();
        }
    }

    private List<ProviderHeader> KnownMoveHeaders(SqliteConnection c, SqliteTransaction tx, FolderMoveReceipt receipt)
    {
        var box = receipt.Mailbox;
        var owner = Key(box.Id);
        var headers = new Dictionary<string, ProviderHeader>(StringComparer.Ordinal);
        foreach (var uid in receipt.Uids)
        {
            // The probe carries only the folder, epoch and UID, and serves just to compute the
            // header key for a lookup. UIDs with no stored header are skipped.
            var probe = new ProviderHeader(receipt.Folder, receipt.Epoch, uid, "", "", "", "",
                null, 0, false, false, null, null, null, null, null, true);
            var key = HeaderKey(box, probe); var header = Get<ProviderHeader>(c, tx, "header", owner, key);
            if (header is not null) { if (HeaderKey(box, header) != key) throw new ProviderMailboxException("identity_conflict"); headers[key] = header; }
        }
        // For Gmail, every indexed copy of each distinct Gmail id is added, including copies in
        // other folders. Each copy must resolve to a stored header under the same connection with
        // the same Gmail id, or identity_conflict is thrown.
        if (box.IsGmail && receipt.GmailIds is not null)
            foreach (var original in receipt.GmailIds.Values.Distinct())
            {
                var prefix = GmailOccurrencePrefix(Key(box.ConnectionId), original);
                var indexed = new List<string>();
                using (var cmd = Command(c, tx,
                    "SELECT item_key,protected_value FROM provider_items WHERE kind='gmail-occurrence-v1' AND owner=$o AND item_key>=$s AND item_key<$e;",
                    ("$o", owner), ("$s", prefix), ("$e", prefix + "~")))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        // The cap counts indexed entries and headers already collected, and is
                        // checked before each new entry is read. The query therefore fails with
                        // folder_action_limit before a list reaches 50000.
                        if (indexed.Count + headers.Count >= 50000)
                            throw new ProviderMailboxException("folder_action_limit");
                        indexed.Add(Decode<string>((byte[])reader.GetValue(1), "gmail-occurrence-v1",
                            owner, reader.GetString(0)));
                    }
                foreach (var key in indexed)
                {
                    if (!key.StartsWith(Key(box.ConnectionId) + "/", StringComparison.Ordinal))
                        throw new ProviderMailboxException("identity_conflict");
                    if (!headers.TryGetValue(key, out var header))
                        header = Get<ProviderHeader>(c, tx, "header", owner, key);
                    if (header is null || HeaderKey(box, header) != key || header.GmailMessageId != original)
                        throw new ProviderMailboxException("identity_conflict");
                    // In a non-purge move, a copy that already sits in the destination folder is
                    // left out.
                    if (!receipt.IsPurge && receipt.Result?.Destination == header.Folder) continue;
                    headers[key] = header;
                }
            }
        // After the move was applied, a copy is dropped when its Gmail trash state shows a restore
        // later than AppliedAt and its explicit state is not removed. Iterating over a ToArray
        // snapshot allows the removal during the loop.
        if (box.IsGmail && receipt.AppliedAt is { } appliedAt)
            foreach (var item in headers.ToArray())
            {
                var header = item.Value;
                if (header.GmailMessageId is > 0 &&
                    Get<GmailTrashState>(c, tx, "gmail-trash-state-v1", owner,
                        GmailKey(box, header.GmailMessageId.Value)) is { RestoredAt: { } restoredAt } &&
                    restoredAt > appliedAt &&
                    Get<ProviderExplicitState>(c, tx, "explicit-state-v1", owner, item.Key) is { Removed: false })
                    headers.Remove(item.Key);
            }
        return headers.Values.ToList();
    }

    private string[] MoveReceiptKeys(SqliteConnection c, SqliteTransaction tx, FolderMoveReceipt receipt)
    {
        var prefix = ExplicitScopePrefix(receipt.Mailbox, receipt.Folder, receipt.Epoch);
        // UIDs are zero-padded to 10 digits, which fits any uint, so ordinal key order follows
        // numeric order; for example, UID 42 becomes "0000000042".
        var keys = receipt.Uids.Select(uid => prefix + uid.ToString("D10", System.Globalization.CultureInfo.InvariantCulture));
        if (!receipt.Mailbox.IsGmail) return keys.ToArray();
        // For Gmail, the keys of every known copy are appended, and ordinal Distinct drops any key
        // that appears twice.
        return keys.Concat(KnownMoveHeaders(c, tx, receipt)
            .Select(h => HeaderKey(receipt.Mailbox, h))).Distinct(StringComparer.Ordinal).ToArray();
    }

    private void RequireNoIndividualMoveOverlap(SqliteConnection c, SqliteTransaction tx, string owner, string[] keys)
    {
        // Keys are sent 500 at a time as a JSON array expanded by json_each, so each statement
        // needs only two parameters.
        foreach (var batch in keys.Chunk(500))
        {
            using var cmd = Command(c, tx,
                "SELECT item_key, protected_value FROM provider_items WHERE kind='action-attempt-v1'\r\n" +
                "    AND owner=$o AND item_key IN (SELECT value FROM json_each($keys));",
                ("$o", owner), ("$keys", JsonSerializer.Serialize(batch)));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var attempt = Decode<ProviderActionAttempt>((byte[])reader.GetValue(1), "action-attempt-v1",
                    owner, reader.GetString(0));
                // Only attempts that are Started, ServerApplied or Uncertain, and only for
                // Archive, Spam, Trash or PermanentDelete, block the move. ServerApplied gives
                // local_update_pending; the other two states give action_uncertain.
                if (attempt is { State: "Started" or "ServerApplied" or "Uncertain", Action: MailMessageAction.Archive or MailMessageAction.Spam or MailMessageAction.Trash or MailMessageAction.PermanentDelete })
                    throw new ProviderMailboxException(attempt.State == "ServerApplied" ? "local_update_pending" : "action_uncertain");
            }
        }
    }

    private static void ClearMoveReadIntents(SqliteConnection c, SqliteTransaction tx, string owner, IEnumerable<string> keys)
    {
        foreach (var batch in keys.Chunk(500))
        {
            using var cmd = Command(c, tx,
                "DELETE FROM provider_items WHERE kind IN ('read-state','read-pending','read-failed')\r\n" +
                "    AND owner=$o AND item_key IN (SELECT value FROM json_each($keys));",
                ("$o", owner), ("$keys", JsonSerializer.Serialize(batch)));
            cmd.ExecuteNonQuery();
        }
    }


    internal Task<IReadOnlyList<ProviderHeader>> KnownFolderMoveHeadersAsync(FolderMoveReceipt receipt, CancellationToken token)
        => RunRead<IReadOnlyList<ProviderHeader>>(c =>
        {
            using var tx = c.BeginTransaction(true); RequireProfile(c, tx, receipt.Mailbox);
            return KnownMoveHeaders(c, tx, receipt);
        }, token, false);

    /// <summary>
    /// Two nulls count as equal, and exactly one null does not. Otherwise the counts must match and
    /// every pair must be found in the other dictionary, which together means equal contents
    /// regardless of order.
    /// </summary>
    private static bool EqualIds(Dictionary<uint, ulong>? a, Dictionary<uint, ulong>? b)
        => (a is null && b is null) || (a is not null && b is not null && a.Count == b.Count &&
            a.All(p => b.TryGetValue(p.Key, out var id) && id == p.Value));

    private static void CheckMoveReceipt(FolderMoveReceipt receipt)
    {
        // The queue operation and the queue chunk must be either both present or both absent, with
        // a non-empty operation id and a chunk that is not negative.
        if (receipt.QueueOperation is null != receipt.QueueChunk is null || receipt.QueueOperation == Guid.Empty || receipt.QueueChunk is < 0)
            throw new ProviderMailboxException("invalid_identity");
        // A receipt is a purge exactly when the trash folder is the source folder. It needs 1 to
        // 500 distinct UIDs, or up to 2000 for a purge, each nonzero and below Ceiling. For
        // example, with Ceiling 10 the UIDs [5, 9] pass but 10 fails.
        if (receipt.Operation == Guid.Empty || string.IsNullOrEmpty(receipt.Folder) || receipt.Folder.Length > 512 ||
            receipt.Folder.Any(char.IsControl) || receipt.Epoch == 0 || receipt.Ceiling == 0 ||
            string.IsNullOrEmpty(receipt.TrashFolder) || receipt.IsPurge != (receipt.TrashFolder == receipt.Folder) ||
            receipt.TrashFolder.Length > 512 || receipt.TrashFolder.Any(char.IsControl) || receipt.Uids.Length < 1 ||
            receipt.Uids.Length > (receipt.IsPurge ? 2000 : 500) ||
            receipt.Uids.Any(id => id == 0 || id >= receipt.Ceiling) ||
            receipt.Uids.Distinct().Count() != receipt.Uids.Length ||
            receipt.State is not ("Started" or "ServerApplied" or "Rejected" or "Uncertain"))
            throw new ProviderMailboxException("invalid_identity");
        if (receipt.Mailbox.IsGmail)
        {
            // Equal counts, together with every key being one of the distinct UIDs, mean there is
            // exactly one nonzero Gmail id for each UID.
            if (receipt.GmailIds is null || receipt.GmailIds.Count != receipt.Uids.Length ||
                receipt.GmailIds.Any(p => p.Value == 0 || !receipt.Uids.Contains(p.Key)))
                throw new ProviderMailboxException("gmail_identity_unavailable");
        }
        if (receipt.State == "ServerApplied")
        {
            var result = receipt.Result;
            // A ServerApplied receipt must name the trash folder as its destination and carry
            // AppliedAt. A purge reports no destination UIDs and no validity. A non-empty UID map
            // needs a nonzero validity and exactly one distinct nonzero destination UID per source
            // UID, and Gmail ids must equal those in the result.
            if (receipt.AppliedAt is null || result is null || result.Destination != receipt.TrashFolder ||
                result.DestinationUids is null ||
                (receipt.IsPurge && (result.DestinationUids.Count != 0 || result.DestinationValidity is not null)) ||
                (result.DestinationUids.Count != 0 &&
                    (result.DestinationValidity is null or 0 ||
                     result.DestinationUids.Count != receipt.Uids.Length ||
                     result.DestinationUids.Any(p => !receipt.Uids.Contains(p.Key) || p.Value == 0) ||
                      result.DestinationUids.Values.Distinct().Count() != result.DestinationUids.Count)) ||
                (receipt.Mailbox.IsGmail && !EqualIds(receipt.GmailIds, result.GmailIds)))
                throw new ProviderMailboxException("action_uncertain");
        }
    }
}

using Microsoft.Data.Sqlite;
using System.Globalization;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    private static void RemoveFollowUp(SqliteConnection c, SqliteTransaction tx, string kind, string owner, string key)
    {
        using var delete = Command(c, tx, "DELETE FROM provider_items WHERE owner=$o AND item_key=$id AND kind=$k;",
            ("$o", owner), ("$id", key), ("$k", kind));
        delete.ExecuteNonQuery();
    }

    /// <summary>
    /// The key joins the connection key with the Gmail id, so the same id under another connection
    /// does not collide.
    /// </summary>
    private static string GmailKey(ProviderMailbox box, ulong id) =>
        Key(box.ConnectionId) + "/" + id.ToString(CultureInfo.InvariantCulture);

    private void LinkGmailOriginal(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, ProviderHeader header, Guid id)
    {
        if (!box.IsGmail || header.GmailMessageId is not > 0) return;
        var key = GmailKey(box, header.GmailMessageId.Value);
        var existing = Get<ProviderHeader>(c, tx, "gmail-original-v1", Key(box.Id), key);
        // The first stored original for a Gmail id is kept. A later header with a different size
        // is treated as a different message and rejected.
        if (existing is not null && existing.Size != header.Size)
            throw new ProviderMailboxException("original_mismatch");
        if (existing is null)
            Put(c, tx, "gmail-original-v1", Key(box.Id), key, header with { StoredMessageId = id });
    }

    internal Task<ProviderHeader?> GmailOriginalAsync(
        ProviderMailbox box, ProviderHeader header, CancellationToken token)
        => RunRead(c =>
        {
            if (!box.IsGmail || header.GmailMessageId is not > 0) return null;
            using var tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            var entry = Get<ProviderHeader>(c, tx, "gmail-original-v1", Key(box.Id),
                GmailKey(box, header.GmailMessageId.Value));
            // A stored entry must point at a stored message and match both the Gmail id and the
            // size. Otherwise it throws rather than returning a possibly wrong original.
            if (entry is not null && (!entry.StoredMessageId.HasValue ||
                entry.GmailMessageId != header.GmailMessageId ||
                entry.Size != header.Size))
                throw new ProviderMailboxException("original_mismatch");
            return entry;
        }, token, true);

    private static void CheckFlagGmailIds(FolderFlagReceipt receipt)
    {
        // Gmail ids must map one-to-one onto the given UIDs, with no zero id and no key outside
        // them, and they are allowed only for Gmail mailboxes.
        if (receipt.GmailIds is { } ids && (!receipt.Mailbox.IsGmail ||
            ids.Count != receipt.Uids.Length || ids.Any(p => p.Value == 0 ||
                !receipt.Uids.Contains(p.Key))))
            throw new ProviderMailboxException("invalid_identity");
    }

    private List<ProviderHeader> KnownFlagHeaders(SqliteConnection c, SqliteTransaction tx,
        ProviderMailbox box, string folder, uint epoch, uint[] uids,
        Dictionary<uint, ulong>? gmailIds)
    {
        var headers = KnownMoveHeaders(c, tx, new FolderMoveReceipt(Guid.Empty, box,
            folder, epoch, uint.MaxValue, uids, "Started", null, null, gmailIds,
            null, false, null, null));
        // Keys already covered by the move lookup are skipped, so each header appears once.
        // Remaining UIDs get placeholder headers whose unread bit comes only from an explicit
        // Unread choice.
        var seen = headers.Select(h => HeaderKey(box, h))
            .ToHashSet(StringComparer.Ordinal);
        foreach (var uid in uids)
        {
            var header = new ProviderHeader(folder, epoch, uid, "", "", "", "",
                null, 0, false, false, null, null,
                null, null, gmailIds?.GetValueOrDefault(uid), true);
            var key = HeaderKey(box, header);
            if (!seen.Add(key)) continue;
            var state = Get<ProviderExplicitState>(c, tx, "explicit-state-v1",
                Key(box.Id), key);
            headers.Add(header with { Unread = state?.Unread == true });
        }
        return headers;
    }

    internal Task<IReadOnlyList<ProviderHeader>> KnownFolderFlagHeadersAsync(
        ProviderMailbox box, string folder, uint epoch, uint[] uids,
        Dictionary<uint, ulong>? gmailIds, CancellationToken token) =>
        RunRead<IReadOnlyList<ProviderHeader>>(c =>
        {
            // Pages hold between 1 and 2000 UIDs.
            if (uids.Length is < 1 or > 2000)
                throw new ProviderMailboxException("invalid_page");
            using var tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            return KnownFlagHeaders(c, tx, box, folder, epoch, uids, gmailIds);
        }, token);

    private ProviderHeader ApplyGmailFlagObservation(
        SqliteConnection c, SqliteTransaction tx, ProviderMailbox box,
        ProviderHeader incoming, DateTimeOffset? observedAt)
    {
        if (!box.IsGmail || incoming.GmailMessageId is not > 0) return incoming;
        var capture = Get<GmailFlagState>(c, tx, "gmail-flag-state-v1", Key(box.Id),
            GmailKey(box, incoming.GmailMessageId.Value));
        if (capture is null) return incoming;
        var state = Get<ProviderExplicitState>(c, tx, "explicit-state-v1",
            Key(box.Id), HeaderKey(box, incoming));
        // The explicit Unread choice wins over the last observed value. Its time falls back to
        // AppliedAt only when an explicit choice exists.
        var localUnread = state?.Unread ?? state?.LastObservedUnread;
        var localAt = state?.LastReadObservedAt ??
            (state?.Unread is not null ? state.AppliedAt : null);
        // A server observation newer than the capture replaces the capture. It keeps the local
        // time if the local state is even newer, so a later local read is not overtaken.
        if (observedAt is not null && observedAt > capture.AppliedAt)
        {
            var appliedAt = localUnread is not null && localAt > observedAt
                ? localAt!.Value : observedAt.Value;
            Put(c, tx, "gmail-flag-state-v1", Key(box.Id), GmailKey(box,
                incoming.GmailMessageId.Value),
                new GmailFlagState(incoming.Unread, appliedAt));
            return incoming;
        }
        // Without a newer observation, local state is used only when it postdates the capture.
        // Otherwise the captured Gmail value overrides the incoming flag.
        if (localUnread is not null &&
            localAt > capture.AppliedAt) return incoming with { Unread = localUnread.Value };
        return incoming with { Unread = capture.Unread };
    }

    internal async Task<Dictionary<string, bool>> CapturedFlagOverridesAsync(ProviderMailbox box,
        IReadOnlyList<ProviderHeader> headers, CancellationToken token) =>
        (await CapturedMessageBitsAsync(box, headers, token).ConfigureAwait(false)).Unread;

    internal Task<(Dictionary<string, bool> Unread, Dictionary<string, bool> Flagged)>
        CapturedMessageBitsAsync(ProviderMailbox box,
            IReadOnlyList<ProviderHeader> headers, CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            var unread = new Dictionary<string, bool>(StringComparer.Ordinal);
            var flagged = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var header in headers)
            {
                var source = WorkMailEndpoint.SourceId(header);
                var state = Get<ProviderExplicitState>(c, tx, "explicit-state-v1",
                    Key(box.Id), HeaderKey(box, header));
                // Flagged is reported independently of the unread checks below.
                if ((state?.Flagged ?? state?.LastObservedFlagged) is { } capturedFlag)
                    flagged[source] = capturedFlag;
                // A read-state record always reports the message as read and skips all other
                // unread sources.
                if (Get<ProviderReadState>(c, tx, "read-state",
                        Key(box.Id), HeaderKey(box, header)) is not null)
                {
                    unread[source] = false;
                    continue;
                }
                var gmailState = box.IsGmail && header.GmailMessageId is > 0
                    ? Get<GmailFlagState>(c, tx, "gmail-flag-state-v1",
                        Key(box.Id), GmailKey(box, header.GmailMessageId.Value))
                    : null;
                var capturedUnread = state?.Unread ?? state?.LastObservedUnread;
                var capturedAt = state?.LastReadObservedAt ?? state?.AppliedAt;
                // Local unread state counts only if it was confirmed by the server or observed. It
                // must also be newer than any Gmail capture; otherwise the Gmail capture is used
                // if present.
                if (capturedUnread is not null &&
                    (state?.ServerConfirmed == true || state?.LastReadObservedAt is not null) &&
                    (gmailState is null || capturedAt > gmailState.AppliedAt))
                {
                    unread[source] = capturedUnread.Value;
                    continue;
                }
                if (gmailState is not null) unread[source] = gmailState.Unread;
            }
            return (unread, flagged);
        }, token);

    internal Task<LocalFolderHeaderSnapshot> SaveHeaderSnapshotAsync(
        LocalFolderHeaderSnapshot snapshot, CancellationToken token) =>
        Run(c =>
        {
            var box = snapshot.Mailbox;
            var owner = Key(box.Id);
            var folderKey = FolderKey(box, snapshot.Folder);
            var headers = snapshot.Headers.OrderBy(h => h.Uid).ToArray();
            // Headers are sorted by UID first. Duplicate UIDs, or a zero UidValidity or UidNext,
            // reject the whole snapshot before anything is written.
            if (headers.Length > 1000000 ||
                snapshot.UidValidity == 0 || snapshot.UidNext == 0 ||
                headers.Select(h => h.Uid).Distinct().Count() != headers.Length)
                throw new ProviderMailboxException("headers_incomplete");
            long bytes = 0;
            foreach (var header in headers)
            {
                FolderHeaderSnapshotLimits.CheckHeader(header, snapshot.Folder,
                    snapshot.UidValidity, snapshot.UidNext);
                if (box.IsGmail && header.SourceIssue is null &&
                    header.GmailMessageId is not > 0)
                    throw new ProviderMailboxException("gmail_identity_unavailable");
                // The encoded size is summed across all headers and capped at 512 MiB in total,
                // not per header.
                bytes += FolderHeaderSnapshotLimits.EncodedBytes(header);
                if (bytes > 536870912L)
                    throw new ProviderMailboxException("header_snapshot_limit");
            }
            using var tx = c.BeginTransaction();
            if (Get<ProviderMailbox>(c, tx, "mailbox", owner,
                Key(box.ConnectionId)) != box) throw new ProviderMailboxException("connection_changed");
            var floor = LiveFolderUidFloor(c, tx, box, folderKey,
                snapshot.UidValidity, snapshot.CapturedAt);
            // A missing fence means the folder is not live for this epoch. Because headers are
            // sorted, checking the first UID is enough to know none fall below the fence.
            if (floor is not { } fence || snapshot.UidNext < fence ||
                headers.Length > 0 && headers[0].Uid < fence)
                throw new ProviderMailboxException("folder_missing");
            int unread = 0;
            bool trashStates = HasGmailTrashStates(c, tx, box);
            var replaced = new List<ProviderHeader>(headers.Length);
            // The set of removed UIDs starts from the stored explicit states and is adjusted per
            // header only when Gmail trash states exist.
            var removed = ReadExplicitStates(c, tx, box, snapshot.Folder,
                snapshot.UidValidity, null).Where(pair => pair.Value.Removed)
                .Select(pair => pair.Key).ToHashSet();
            foreach (var header in headers)
            {
                token.ThrowIfCancellationRequested();
                var key = HeaderKey(box, header);
                var prior = Get<ProviderHeader>(c, tx, "header", owner, key);
                var stored = FenceStartupFlags(box,
                    PreserveUnavailableHeader(header, prior), prior,
                    snapshot.CapturedAt);
                if (prior is not null && (prior.Folder != header.Folder ||
                    prior.Uid != header.Uid || prior.UidValidity != header.UidValidity))
                    throw new ProviderMailboxException("identity_conflict");
                if (prior?.GmailMessageId is > 0 &&
                    stored.GmailMessageId != prior.GmailMessageId)
                    throw new ProviderMailboxException("identity_conflict");
                if (prior?.StoredMessageId is not null &&
                    prior.Size != stored.Size)
                    throw new ProviderMailboxException("original_mismatch");
                stored = ApplyReadState(c, tx, box, stored with
                {
                    StoredMessageId = prior?.StoredMessageId
                }, snapshot.CapturedAt, trashStates);
                if (trashStates)
                {
                    var currentState = Get<ProviderExplicitState>(c, tx,
                        "explicit-state-v1", owner, key);
                    if (currentState?.Removed == true)
                        removed.Add(stored.Uid);
                    else
                        removed.Remove(stored.Uid);
                }
                // Only messages that are unread, not marked removed and not pending removal count
                // toward the folder's unread total.
                if (stored.Unread && !removed.Contains(stored.Uid) &&
                    !PendingFolderRemoval(c, tx, box, stored)) unread++;
                Put(c, tx, "header", owner, key, stored);
                replaced.Add(stored);
            }
            var runPrefix = folderKey + "/";
            // Every UID chunk under this folder is removed before the new run is written. Keys
            // sort by byte order, and "~" sorts after the hex run ids, digits and "/", so the
            // range covers all older runs.
            using (var delete = Command(c, tx,
                "DELETE FROM provider_items WHERE kind=$kind AND owner=$owner AND item_key>=$start AND item_key<$end;",
                ("$kind", SnapshotUidsKind), ("$owner", owner),
                ("$start", runPrefix), ("$end", runPrefix + "~")))
                delete.ExecuteNonQuery();
            // A fresh run id keeps the new chunk keys apart from any that were previously written.
            var run = Guid.NewGuid().ToString("N");
            int chunks = 0;
            foreach (var chunk in headers.Select(h => h.Uid).Chunk(
                UidsPerSnapshotChunk))
                Put(c, tx, SnapshotUidsKind, owner,
                    runPrefix + run + "/" +
                    chunks++.ToString("D6", CultureInfo.InvariantCulture), chunk);
            // The manifest is written in the same transaction as its chunks, so a reader never
            // sees a manifest without its chunks.
            Put(c, tx, SnapshotKind, owner, folderKey, new HeaderSnapshotManifest(
                1,
                snapshot.Folder, snapshot.UidValidity, snapshot.UidNext,
                snapshot.CapturedAt, headers.Length, chunks, run,
                FolderHeaderSnapshotLimits.UidHash(headers.Select(h => h.Uid))));
            Put(c, tx, "folder-current-epoch", owner, folderKey, snapshot.UidValidity);
            // The unread count is replaced only when every header came through without a source
            // issue and no newer unread observation exists. It also requires that no unspent
            // destination unread is pending, unless this is not Gmail and the count rose.
            if (headers.All(h => h.SourceIssue is null) &&
                Get<ProviderFolder>(c, tx, "folder", owner, folderKey) is { } folder &&
                !(folder.UnreadObservedAt is { } observed &&
                    observed > snapshot.CapturedAt) &&
                (!HasUnspentDestinationUnread(c, tx, box, folderKey) ||
                    !box.IsGmail && unread > folder.UnreadCount.GetValueOrDefault()))
                Put(c, tx, "folder", owner, folderKey, folder with
                {
                    UnreadCount = unread, UnreadObservedAt = DateTimeOffset.UtcNow
                });
            var stamped = ApplyExplicitStates(c, tx, box, snapshot.Folder,
                snapshot.UidValidity, replaced);
            // Cancellation is checked once more before commit, so a cancelled save leaves the
            // store unchanged.
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return snapshot with { Headers = Array.AsReadOnly(stamped.ToArray()) };
        }, token);

    internal Task<LocalFolderHeaderSnapshot?> HeaderSnapshotAsync(
        ProviderMailbox box, string folder, CancellationToken token) =>
        RunRead(c =>
        {
            using var tx = c.BeginTransaction(true);
            var owner = Key(box.Id); var folderKey = FolderKey(box, folder);
            if (Get<ProviderMailbox>(c, tx, "mailbox", owner,
                Key(box.ConnectionId)) != box) throw new ProviderMailboxException("connection_changed");
            var manifest = Get<HeaderSnapshotManifest>(c, tx, SnapshotKind, owner, folderKey);
            if (manifest is null) return null;
            var uids = VerifiedManifestUids(c, tx, owner, folderKey, folder,
                manifest, token);
            var headers = ReadSnapshotHeaders(c, tx, box, folder,
                manifest.Epoch, manifest.UidNext, uids, 0, token);
            var stamped = ApplyExplicitStates(c, tx, box, folder, manifest.Epoch,
                headers.OrderBy(h => h.Uid).ToArray());
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return new LocalFolderHeaderSnapshot(box, folder, manifest.Epoch,
                manifest.UidNext, manifest.CapturedAt, stamped, true);
        }, token);

    private List<uint> VerifiedManifestUids(SqliteConnection c, SqliteTransaction tx,
        string owner, string folderKey, string folder, HeaderSnapshotManifest manifest,
        CancellationToken token)
    {
        // A manifest is rejected unless every field is coherent: the chunk count must equal the
        // ceiling of Count over the chunk size, so an empty folder has zero chunks and one extra
        // UID past a full chunk needs one more chunk. Any inconsistency is reported as
        // headers_incomplete rather than returning a partial list.
        if (manifest.Version != 1 || manifest.Folder != folder ||
            manifest.Epoch == 0 || manifest.UidNext == 0 ||
            manifest.Count is < 0 or > 1000000 ||
            manifest.Chunks != (manifest.Count + UidsPerSnapshotChunk - 1) / UidsPerSnapshotChunk ||
            !Guid.TryParseExact(manifest.Run, "N", out _) ||
            manifest.UidHash?.Length != 64) throw new ProviderMailboxException("headers_incomplete");
        var result = new List<uint>(manifest.Count);
        uint previous = 0;
        for (int chunk = 0; chunk < manifest.Chunks; chunk++)
        {
            token.ThrowIfCancellationRequested();
            var values = Get<uint[]>(c, tx, SnapshotUidsKind, owner,
                folderKey + "/" + manifest.Run + "/" +
                chunk.ToString("D6", CultureInfo.InvariantCulture)) ??
                throw new ProviderMailboxException("headers_incomplete");
            // A stored chunk is never empty, because the writer only emits chunks that hold at
            // least one UID.
            if (values.Length is < 1 or > UidsPerSnapshotChunk)
                throw new ProviderMailboxException("headers_incomplete");
            foreach (var uid in values)
            {
                // UIDs must rise strictly across all chunks, stay below UidNext and never exceed
                // Count. This rejects duplicates, reordering and stray chunks from another run.
                if (uid <= previous || uid >= manifest.UidNext || result.Count == manifest.Count)
                    throw new ProviderMailboxException("headers_incomplete");
                result.Add(uid); previous = uid;
            }
        }
        // The hash is recomputed over the rebuilt list, so a chunk altered without changing its
        // length still fails.
        if (result.Count != manifest.Count || FolderHeaderSnapshotLimits.UidHash(result) != manifest.UidHash)
            throw new ProviderMailboxException("headers_incomplete");
        return result;
    }
}

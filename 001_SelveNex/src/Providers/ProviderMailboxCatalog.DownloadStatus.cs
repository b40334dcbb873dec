/*
 * Keeps per-mailbox catalog state in SQLite rows of provider_items, and each method reads or
 * writes it inside a transaction on the connection passed in. An empty-trash observation marks
 * matching removal chunks as satisfied and lowers the job's deferred count. A folder status read
 * finds the folder's epoch in stored state and hashes the folder's stored counts into a view
 * string. Drafts are saved with an optimistic revision check, header helpers overlay explicit
 * per-UID state, and disposal waits on every semaphore before it releases the writer and lease.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog : IAsyncDisposable
{
    /// <summary>
    /// Returns false and writes nothing when the stored job no longer matches the reviewed snapshot
    /// (deferred revision, next chunk, destination) or the observation has no epoch, so a stale
    /// observation cannot clear chunks queued after it was taken.
    /// </summary>
    private bool ApplyEmptyTrashObservation(
        SqliteConnection c,
        FolderRemovalJob reviewed,
        EmptyTrashObservation observed,
        CancellationToken token)
    {
        using var tx = c.BeginTransaction();
        var job = RequireRemovalJob(c, tx, reviewed.Mailbox, reviewed.Operation);
        if (job.Mailbox.IsGmail || observed.Epoch == 0
            || !job.AwaitingUnmappedEmpty || job.DeferredRevision != reviewed.DeferredRevision
            || job.NextChunk != reviewed.NextChunk || job.Destination != observed.Folder)
        {
            return false;
        }

        var current = Get<uint>(
            c,
            tx,
            "folder-current-epoch",
            ProviderMailboxCatalog.Key(job.Mailbox.Id),
            ProviderMailboxCatalog.FolderKey(job.Mailbox, observed.Folder));
        // A stored epoch of 0 means none is recorded, so only a known epoch that differs rejects
        // the observation.
        if (current > 0 && current != observed.Epoch)
        {
            return false;
        }

        var cleared = 0;
        for (var index = 0; index < job.NextChunk; index++)
        {
            token.ThrowIfCancellationRequested();
            var slot = ReadRemovalChunk(c, tx, job, index);
            // A chunk counts only if its empty request is still open and targets this folder and
            // epoch (or has no epoch). Its move must be confirmed into this folder with no
            // destination UIDs, and its moved UIDs must be exactly its own. Example: UIDs {5,7}
            // with moved [7,5] passes; moved [5,5] has the right length but fails the set check.
            if (slot.EmptyRequest is not null && !slot.EmptyTransferred
                && !slot.EmptySatisfiedByObservation && slot.EmptyFolder == observed.Folder
                && (slot.EmptyDestinationEpoch is not { } destinationEpoch
                    || destinationEpoch == observed.Epoch) && slot.ConfirmedMove is { } move
                && move.Destination == observed.Folder && move.DestinationUids.Count == 0
                && (move.DestinationValidity is null or 0
                    || move.DestinationValidity == observed.Epoch)
                && slot.MovedSourceUids is { } moved && moved.Length == slot.Uids.Length
                && moved.ToHashSet().SetEquals(slot.Uids))
            {
                cleared += moved.Length;
                // Setting this flag keeps the chunk out of later observations, so its UIDs are
                // subtracted only once.
                SaveRemovalChunk(c, tx, job, slot with
                {
                    EmptySatisfiedByObservation = true
                });
            }
        }

        if (cleared == 0)
        {
            return false;
        }

        // Clearing more than is deferred means the stored counts disagree; the throw leaves the
        // transaction uncommitted.
        if (cleared > job.DeferredCount)
        {
            throw new ProviderMailboxException("catalog_corrupt");
        }

        // Example: 10 deferred and 4 cleared leaves 6, which stays flagged for attention; the job
        // completes only when 0 remain and NextChunk has reached Chunks.
        var count = job.DeferredCount - cleared;
        var empty = count == 0 && job.NextChunk == job.Chunks;
        SaveDeferredParent(c, tx, job with
        {
            State = empty ? "Completed" : job.State,
            ObservedMoveThrough = job.NextChunk,
            DeferredCount = count,
            DeferredAttention = count > 0,
            DeferredEmptyFolder = count == 0 ? null : job.DeferredEmptyFolder,
            DeferredAt = count == 0 ? null : job.DeferredAt,
            Notice = empty
                ? "The mailbox confirmed that the Deleted Items folder was empty."
                : job.Notice
        });
        // The last cancellation check comes before the commit, so a cancelled call leaves nothing
        // written.
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return true;
    }

    /// <summary>
    /// The epoch is the recorded current epoch, else the snapshot manifest's epoch, else the
    /// UidValidity of the greatest header key under the folder; it stays 0 when none of these
    /// exist.
    /// </summary>
    private CatalogFolderDownloadStatus ReadFolderDownloadStatus(
        SqliteConnection c,
        ProviderMailbox box,
        string folder,
        CancellationToken token)
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        var owner = Key(box.Id);
        var folderKey = FolderKey(box, folder);
        var epoch = Get<uint>(
            c,
            tx,
            "folder-current-epoch",
            owner,
            folderKey);
        var manifest = Get<HeaderSnapshotManifest>(
            c,
            tx,
            SnapshotKind,
            owner,
            folderKey);
        if (epoch == 0)
        {
            epoch = manifest?.Epoch ?? 0;
        }
        if (epoch == 0)
        {
            // Descending order with LIMIT 1 reads the greatest key under the folder prefix; its
            // decoded header must map back to the same key and folder, or the row is treated as an
            // identity conflict.
            using var first = Command(
                c,
                tx,
                "SELECT item_key,protected_value FROM provider_items WHERE kind='header' AND owner=$o AND item_key>=$s AND item_key<$e ORDER BY item_key DESC LIMIT 1;",
                ("$o", owner),
                ("$s", folderKey + "/"),
                ("$e", folderKey + "/~"));
            using var reader = first.ExecuteReader();
            if (reader.Read())
            {
                var header = Decode<ProviderHeader>(
                    (byte[])reader.GetValue(1),
                    "header",
                    owner,
                    reader.GetString(0));
                if (HeaderKey(box, header) != reader.GetString(0)
                    || header.Folder != folder)
                {
                    throw new ProviderMailboxException(
                        "identity_conflict");
                }
                epoch = header.UidValidity;
            }
        }
        // The epoch is zero-padded to ten digits so keys sort numerically; for example, epoch 42
        // gives the prefix folderKey/0000000042/.
        var prefix = folderKey + "/" + epoch.ToString(
            "D10",
            CultureInfo.InvariantCulture) + "/";
        long count;
        string identity;
        using (var aggregate = Command(
            c,
            tx,
            "SELECT count(*),max(item_key) FROM provider_items WHERE kind='header' AND owner=$o AND item_key>=$s AND item_key<$e;",
            ("$o", owner),
            ("$s", prefix),
            ("$e", prefix + "~")))
        using (var aggregateReader = aggregate.ExecuteReader())
        {
            // count(*) always returns one row; max is null when no headers match, which leaves
            // identity null.
            aggregateReader.Read();
            count = aggregateReader.GetInt64(0);
            identity = aggregateReader.IsDBNull(1)
                ? null
                : aggregateReader.GetString(1);
        }
        var retention = Get<FolderRetention>(
            c,
            tx,
            "retention-v1",
            owner,
            folderKey);
        if (retention is not null)
        {
            ValidateRetention(box, folder, retention);
        }
        var unavailable = new Dictionary<uint, string>();
        // Failure records are loaded only when the retention cursor is on the same epoch as this
        // status, so failures from another epoch are not reported.
        if (retention is { Failed: > 0, Cursor.UidValidity: var cursorEpoch }
            && cursorEpoch == epoch)
        {
            var failurePrefix = Key(retention.Id) + "/";
            // Fetching one row past 100,000 lets the loop notice an oversized set: that extra row
            // finds the dictionary full and throws.
            using var failures = Command(
                c,
                tx,
                "SELECT item_key,protected_value FROM provider_items WHERE kind='retention-failure-v1' AND owner=$o AND item_key>=$s AND item_key<$e LIMIT 100001;",
                ("$o", owner),
                ("$s", failurePrefix),
                ("$e", failurePrefix + "~"));
            using var failureReader = failures.ExecuteReader();
            while (failureReader.Read())
            {
                token.ThrowIfCancellationRequested();
                if (unavailable.Count == 100_000)
                {
                    throw new ProviderMailboxException(
                        "retention_corrupt");
                }
                var failure = Decode<RetentionFailure>(
                    (byte[])failureReader.GetValue(1),
                    "retention-failure-v1",
                    owner,
                    failureReader.GetString(0));
                // Each key must end in its failure's own ten-digit UID; a zero UID or a mismatch
                // is an identity conflict.
                if (failure.Uid == 0 || failureReader.GetString(0)
                    != failurePrefix + failure.Uid.ToString(
                        "D10",
                        CultureInfo.InvariantCulture))
                {
                    throw new ProviderMailboxException(
                        "identity_conflict");
                }
                unavailable.Add(failure.Uid, failure.Reason);
            }
        }
        // The hash changes whenever the epoch, any manifest field, the header count or the
        // greatest header key changes, so callers can tell whether the folder's stored state
        // moved.
        var view = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(
                $"{epoch}/{manifest?.Epoch}/{manifest?.Run}/" +
                $"{manifest?.UidNext}/{manifest?.Count}/{count}/{identity}")));
        // A capture time from a manifest of a different epoch would not describe the current
        // headers, so it is dropped.
        DateTimeOffset? capturedAt = manifest is not null && manifest.Epoch == epoch
            ? manifest.CapturedAt
            : null;
        return new CatalogFolderDownloadStatus(
            view,
            epoch,
            capturedAt,
            retention?.StopCode,
            retention?.UpdatedAt,
            unavailable);
    }

    /// <summary>
    /// A new draft requires a null expected revision; an existing one must match the stored
    /// revision and still be in Draft state. Example: stored revision 3 with expected 3 saves
    /// revision 4, while expected 2 throws draft_conflict.
    /// </summary>
    private MailDraftInfo StoreDraft(
        SqliteConnection c,
        ProviderMailbox box,
        MailDraftInfo draft,
        long? expectedRevision,
        byte[] payload,
        CancellationToken token)
    {
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, box);
        var key = PayloadKey(box, draft.Id);
        var owner = Key(box.Id);
        var current = Get<MailDraftInfo>(
            c,
            tx,
            DraftInfoKind,
            owner,
            key);
        if (current is null && expectedRevision is not null
            || current is not null && current.Revision != expectedRevision
            || current is not null
                && current.State != "Draft")
        {
            throw new ProviderMailboxException("draft_conflict");
        }
        var updated = draft with
        {
            Revision = (current?.Revision ?? 0) + 1,
            State = "Draft",
            UpdatedAt = DateTimeOffset.UtcNow
        };
        // Payload and info are written in the same transaction, so both are stored or neither is.
        WritePayload(
            c,
            tx,
            box,
            "draft",
            draft.Id,
            payload,
            token);
        Put(
            c,
            tx,
            DraftInfoKind,
            owner,
            key,
            updated);
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return updated;
    }

    /// <summary>
    /// A header is hidden while a folder removal is pending for it, or when its explicit state
    /// marks it removed.
    /// </summary>
    private bool IsHeaderVisible(
        SqliteConnection c,
        SqliteTransaction tx,
        ProviderMailbox box,
        Dictionary<uint, ProviderExplicitState> states,
        ProviderHeader h)
    {
        return !PendingFolderRemoval(c, tx, box, h) && (!states.TryGetValue(h.Uid, out var explicitState) || !explicitState.Removed);
    }

    /// <summary>
    /// Explicit flags replace the header's values only when they are set; a null keeps the header's
    /// own value.
    /// </summary>
    private static ProviderHeader WithExplicitState(
        Dictionary<uint, ProviderExplicitState> states,
        ProviderHeader h)
    {
        return states.TryGetValue(h.Uid, out var explicitState) ? h with
        {
            Unread = explicitState.Unread ?? h.Unread,
            Flagged = explicitState.Flagged ?? h.Flagged
        } : h;
    }

    /// <summary>
    /// The flag is set first, so any later DisposeAsync call returns at once. Taking the gate, four
    /// reader slots and two foreground slots waits until those holders let go before the writer and
    /// lease are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        await _gate.WaitAsync().ConfigureAwait(false);
        for (var index = 0; index < 4; index++)
        {
            await _readers.WaitAsync().ConfigureAwait(false);
        }
        for (var index = 0; index < 2; index++)
        {
            await _foregroundReaders.WaitAsync().ConfigureAwait(false);
        }
        try
        {
            _writer?.Dispose();
        }
        finally
        {
            // Nested finally blocks make sure the lease is disposed and every slot released even
            // if disposing the writer throws.
            _writer = null;
            try
            {
                _lease?.Dispose();
            }
            finally
            {
                _gate.Release();
                _readers.Release(4);
                _foregroundReaders.Release(2);
            }
        }
    }

    /// <summary>
    /// Yields drafts lazily from keys under the connection prefix, and the command and reader stay
    /// open until enumeration ends, so the caller has to finish or dispose the enumerator while the
    /// transaction is still open.
    /// </summary>
    private IEnumerable<MailDraftInfo> ReadDraftInfos(
        SqliteConnection c,
        SqliteTransaction tx,
        ProviderMailbox box,
        string owner,
        string connection,
        string kind,
        CancellationToken token)
    {
        using var command = Command(
            c,
            tx,
            """
            SELECT item_key, protected_value FROM provider_items
            WHERE kind=$kind AND owner=$owner AND item_key>=$start AND item_key<$end;
            """,
            ("$kind", kind),
            ("$owner", owner),
            ("$start", connection + "/"),
            ("$end", connection + "/~"));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            token.ThrowIfCancellationRequested();
            var key = reader.GetString(0);
            var info = Decode<MailDraftInfo>(
                (byte[])reader.GetValue(1),
                kind,
                owner,
                key);
            // Each key must equal the payload key rebuilt from the decoded id; outgoing entries
            // must also be non-automatic and in an outbox state, or the data is treated as
            // corrupt.
            if (PayloadKey(box, info.Id) != key
                || (kind == OutgoingDraftKind
                    && (info.IsAutomaticReply
                        || !IsOutboxState(info.State))))
            {
                throw new ProviderMailboxException("draft_corrupt");
            }
            yield return info;
        }
    }
}

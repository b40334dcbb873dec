/*
 * Loads and decodes encrypted header snapshots, tracks mailbox-wide retention runs, stores draft
 * and outgoing payloads in chunks, checks search hits for pending removals and lists mailbox
 * profiles. Every record is a provider_items row addressed by kind, owner and item_key. Each
 * public method does its work inside one SQLite transaction opened in a Run or RunRead callback. A
 * retention run is a job record plus one plan entry per folder: CreateMailboxRetentionAsync writes
 * them, UpdateMailboxRetentionAsync advances the job one folder at a time under a revision check,
 * and MailboxCoverageAsync pages through the entries.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxCatalog
{
    /// <summary>
    /// Reads the header rows for the requested uids and decodes them, failing if any uid has no row
    /// or a row decodes to the wrong uid. totalBytes starts at the caller's value and grows by each
    /// decoded size, so the 512 MiB cap covers the caller's earlier total as well.
    /// </summary>
    List<ProviderHeader> ReadSnapshotHeaders(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, string folder, uint epoch,
        uint ceiling, IReadOnlyCollection<uint> uids, long totalBytes, CancellationToken token)
    {
        var owner = Key(box.Id);
        var prefix = ExplicitScopePrefix(box, folder, epoch);
        var headers = new List<ProviderHeader>(uids.Count);
        // Each batch is one SELECT with one parameter per uid, so 500 keeps the number of host
        // parameters in a statement bounded.
        foreach (var batch in uids.Chunk(500))
        {
            token.ThrowIfCancellationRequested();
            using var query = c.CreateCommand();
            query.Transaction = tx;
            query.Parameters.AddWithValue("$owner", owner);
            var names = new List<string>();
            for (var j = 0; j < batch.Length; j++)
            {
                var name = "$k" + j;
                names.Add(name);
                // Keys are the scope prefix plus a ten-digit uid, e.g. uid 42 becomes prefix +
                // "0000000042". Ten digits fit any uint, so keys have a fixed width.
                query.Parameters.AddWithValue(name, prefix + batch[j].ToString("D10", CultureInfo.InvariantCulture));
            }
            query.CommandText = "SELECT item_key,protected_value FROM provider_items WHERE kind='header' AND owner=$owner AND item_key IN ("
                + string.Join(',', names) + ");";
            using var rows = query.ExecuteReader();
            // Each decoded header must remove its uid from this set. A duplicate or unexpected uid
            // throws at once, and uids still left after the rows are read mean rows were missing.
            var expected = batch.ToHashSet();
            var encrypted = new List<(string, byte[])>(batch.Length);
            long encryptedBytes = 0;
            // Decodes the buffered rows and clears the buffer, so at most about 16 MiB of
            // ciphertext is held before decoding. The decode call zeroes these arrays.
            void Flush()
            {
                if (encrypted.Count == 0) return;
                foreach (var (header, size) in DecodeSnapshotHeaderBatch(box, folder, epoch, ceiling, owner, encrypted, token))
                {
                    if (!expected.Remove(header.Uid)) throw new ProviderMailboxException("headers_incomplete");
                    totalBytes += size;
                    if (totalBytes > 512L * 1024 * 1024) throw new ProviderMailboxException("header_snapshot_limit");
                    headers.Add(header);
                }
                encrypted.Clear(); encryptedBytes = 0;
            }
            while (rows.Read())
            {
                token.ThrowIfCancellationRequested();
                // GetBytes with a null buffer only reports the stored length; nothing is copied
                // yet.
                var length = rows.GetBytes(1, 0, null, 0, 0);
                // Empty values and values over 1088 KiB (1,114,112 bytes) are rejected before
                // anything is buffered.
                if (length is < 1 or > 1088 * 1024) throw new ProviderMailboxException("header_snapshot_limit");
                // Flushes before a row that would push the buffer past 16 MiB. The Count check
                // means a single row is always accepted into an empty buffer.
                if (encrypted.Count > 0 && encryptedBytes + length > 16 * 1024 * 1024) Flush();
                encrypted.Add((rows.GetString(0), (byte[])rows.GetValue(1)));
                encryptedBytes += length;
            }
            // Decodes whatever is still buffered at the end of the batch, before the completeness
            // check below.
            Flush();
            if (expected.Count != 0) throw new ProviderMailboxException("headers_incomplete");
        }
        return headers;
    }

    (ProviderHeader Header, int Size)[] DecodeSnapshotHeaderBatch(ProviderMailbox box, string folder, uint epoch, uint ceiling, string owner,
        IReadOnlyList<(string Key, byte[] Value)> values, CancellationToken token, bool searchPage = false)
    {
        // Results go into an array at the same index as the input, so order is kept even when
        // decoding runs in parallel.
        var result = new (ProviderHeader Header, int Size)[values.Count];
        try
        {
            // Search pages get a lighter share of the CPU. With 12 processors a search page uses 4
            // workers (12/3, clamped to 1..8); other work uses 12 (clamped to 1..32).
            var workers = searchPage ? Math.Clamp(Environment.ProcessorCount / 3, 1, 8) : Math.Clamp(Environment.ProcessorCount, 1, 32);
            // Small batches, under 24 values for a search page or 128 otherwise, and single-worker
            // machines decode serially.
            if (values.Count < (searchPage ? 24 : 128) || workers == 1)
            {
                for (var i = 0; i < values.Count; i++) DecodeAt(i);
            }
            else
            {
                try
                {
                    Parallel.For(0, values.Count, new ParallelOptions
                    { MaxDegreeOfParallelism = workers, CancellationToken = token, TaskScheduler = TaskScheduler.Default }, DecodeAt);
                }
                catch (AggregateException failure)
                {
                    // A cancelled token takes precedence over any worker error.
                    token.ThrowIfCancellationRequested();
                    ReadOnlyCollection<Exception> inner = failure.Flatten().InnerExceptions;
                    // A ProviderMailboxException is preferred over other worker errors and is
                    // rethrown with its original stack. Throw() does not return; the bare throw
                    // after it only ends the catch block.
                    ExceptionDispatchInfo.Capture(inner.FirstOrDefault(e => e is ProviderMailboxException) ?? inner[0]).Throw();
                    throw;
                }
            }
            return result;
        }
        finally
        {
            // Every input buffer is zeroed on both success and failure, so callers must not read
            // the ciphertext arrays after this call.
            foreach (var (_, value) in values) System.Security.Cryptography.CryptographicOperations.ZeroMemory(value);
        }

        void DecodeAt(int index) => result[index] = DecodeSnapshotHeader(box, folder, epoch, ceiling, owner, values[index], token, searchPage);
    }

    /// <summary>
    /// Uses a deferred (read) transaction and only requires the profile to exist.
    /// </summary>
    internal Task<bool> AutomaticPausedAsync(ProviderMailbox box, CancellationToken token)
        => Run(c =>
        {
            using var tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            return Get<bool>(c, tx, "automatic-paused", Key(box.Id), Key(box.ConnectionId));
        }, token);

    /// <summary>
    /// Unlike the read above, writing the flag requires an active profile.
    /// </summary>
    internal Task<bool> SetAutomaticPausedAsync(ProviderMailbox box, bool paused, CancellationToken token)
        => Run(c =>
        {
            using var tx = c.BeginTransaction();
            RequireActiveProfile(c, tx, box);
            Put(c, tx, "automatic-paused", Key(box.Id), Key(box.ConnectionId), paused);
            tx.Commit(); return true;
        }, token);

    /// <summary>
    /// Builds the complete header snapshot first, then reads local headers in a separate read. The
    /// two steps do not share a transaction.
    /// </summary>
    internal async Task<LocalFolderHeaderSnapshot> LocalHeadersAsync(ProviderMailbox box, string folder, CancellationToken token)
    {
        var complete = await HeaderSnapshotAsync(box, folder, token).ConfigureAwait(false);
        return await RunRead(c => LocalHeaders(c, box, folder, complete, token), token, false).ConfigureAwait(false);
    }

    internal Task<LocalFolderHeaderSnapshot> LocalPreviewAsync(ProviderMailbox box, string folder, int limit, CancellationToken token)
        => RunRead(c => LocalPreview(c, box, folder, limit, token), token, true);

    /// <summary>
    /// Index 7 gives Key(run) + "/00007". Five digits cover indexes 0..4999, because runs are
    /// capped at 5000 folders, and the fixed width keeps ordinal key order equal to index order.
    /// </summary>
    static string ManifestKey(Guid run, int index)
        => Key(run) + "/" + index.ToString("D5", CultureInfo.InvariantCulture);

    /// <summary>
    /// Enforces the job invariants. NextIndex stays within 0..FolderCount, and excluded plus
    /// unavailable folders cannot exceed the processed ones. Changed may be one above NextIndex
    /// only when cancelled, and retained plus failed cannot exceed discovered. A cancelled job must
    /// be ended, and an ended job that was not cancelled must have processed every folder.
    /// </summary>
    static void ValidateMailboxRetention(ProviderMailbox box, MailboxRetention job)
    {
        if (job.Id == Guid.Empty || job.MailboxId != box.Id || job.ConnectionId != box.ConnectionId || job.Revision is < 1
            || job.FolderCount is < 0 or > 5000 || job.NextIndex < 0 || job.NextIndex > job.FolderCount
            || job.Excluded < 0 || job.Unavailable < 0 || job.Excluded + job.Unavailable > job.NextIndex
            || job.Changed < 0 || job.Changed > job.NextIndex + (job.Cancelled ? 1 : 0)
            || job.Adopted < 0 || job.Adopted > job.FolderCount || job.Discovered is < 0 or > 21474836475000L
            || job.Retained < 0 || job.Failed < 0 || job.Retained + job.Failed > job.Discovered
            || job.Cancelled && !job.Ended || job.Ended && !job.Cancelled && job.NextIndex != job.FolderCount)
            throw new ProviderMailboxException("retention_corrupt");
    }

    /// <summary>
    /// Returns null when no run was ever created; a stored job that breaks the invariants throws
    /// retention_corrupt.
    /// </summary>
    MailboxRetention? MailboxJob(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box)
    {
        RequireProfile(c, tx, box);
        var job = Get<MailboxRetention>(c, tx, "mailbox-retention-v1", Key(box.Id), Key(box.ConnectionId));
        if (job is not null) ValidateMailboxRetention(box, job);
        return job;
    }

    /// <summary>
    /// A missing plan entry, or one whose run id, index, pass id, folder path or counters are
    /// inconsistent, throws retention_corrupt.
    /// </summary>
    MailboxRetentionFolder MailboxEntry(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, MailboxRetention job, int index)
    {
        var entry = Get<MailboxRetentionFolder>(c, tx, "mailbox-plan-v1", Key(box.Id), ManifestKey(job.Id, index))
            ?? throw new ProviderMailboxException("retention_corrupt");
        if (entry.RunId != job.Id || entry.Index != index || entry.PassId == Guid.Empty || string.IsNullOrEmpty(entry.Folder) || entry.Folder.Length > 512
            || entry.Folder.Any(char.IsControl) || entry.Discovered < 0 || entry.Retained < 0 || entry.Failed < 0
            || entry.Retained + entry.Failed > entry.Discovered) throw new ProviderMailboxException("retention_corrupt");
        return entry;
    }

    internal Task<MailboxRetentionProgress?> MailboxRetentionAsync(ProviderMailbox box, CancellationToken token)
        => Run(c =>
        {
            using var tx = c.BeginTransaction(true); var job = MailboxJob(c, tx, box);
            if (job is null) return null;
            // There is a current folder only while the job is unfinished; ended or fully processed
            // jobs report no entry.
            var entry = !job.Ended && job.NextIndex < job.FolderCount ? MailboxEntry(c, tx, box, job, job.NextIndex) : null;
            var folder = entry is null ? null : Get<FolderRetention>(c, tx, "retention-v1", Key(box.Id), FolderKey(box, entry.Folder));
            if (folder is not null) ValidateRetention(box, entry!.Folder, folder);
            // The folder's retention state is returned only when its Id matches the entry's
            // PassId. Stale state from another pass is hidden.
            return new MailboxRetentionProgress(job, entry, folder?.Id == entry?.PassId ? folder : null);
        }, token);

    internal Task<MailboxRetention> CreateMailboxRetentionAsync(ProviderMailbox box, IReadOnlyList<ProviderFolder> folders, CancellationToken token)
        => Run(c =>
        {
            using var tx = c.BeginTransaction();
            var previous = MailboxJob(c, tx, box);
            // A new run cannot start while the previous one is still in progress.
            if (previous is not null && !previous.Ended) throw new ProviderMailboxException("mailbox_pass_pending");
            if (folders.Count > 5000 || folders.Select(f => f.Path).Distinct(StringComparer.Ordinal).Count() != folders.Count)
                throw new ProviderMailboxException("invalid_folders");
            var id = Guid.NewGuid();
            var queued = 0;
            // The root inbox sorts first, because descending on a bool puts true first. The rest
            // follow in ordinal path order, and indexes are assigned after sorting.
            foreach (var (folder, index) in folders.OrderByDescending(MailFolderPresentation.IsRootInbox).ThenBy(f => f.Path, StringComparer.Ordinal).Select((f, i) => (f, i)))
            {
                token.ThrowIfCancellationRequested();
                if (string.IsNullOrEmpty(folder.Path) || folder.Path.Length > 512 || folder.Path.Any(char.IsControl)) throw new ProviderMailboxException("invalid_folders");
                var state = Get<FolderRetention>(c, tx, "retention-v1", Key(box.Id), FolderKey(box, folder.Path));
                if (state is not null) ValidateRetention(box, folder.Path, state);
                // A folder is queued only when it can be opened and has an unfinished pass that
                // doesn't need replacing. The entry then reuses that pass id; otherwise it gets a
                // fresh one. The prior state id is recorded either way.
                var queue = folder.CanOpen && state is not null && !state.Finished && !state.NeedsNewPass;
                if (queue) queued++;
                Put(c, tx, "mailbox-plan-v1", Key(box.Id), ManifestKey(id, index), new MailboxRetentionFolder(id, index,
                    folder.Path, folder.CanOpen, queue ? state!.Id : Guid.NewGuid(), state?.Id, queue, "pending", 0, 0, 0, false));
            }
            // The revision is one above the previous job's, or 1 for the first run, checked for
            // overflow. A run with zero folders is created already ended.
            var created = new MailboxRetention(id, checked((previous?.Revision ?? 0) + 1), box.Id, box.ConnectionId, folders.Count,
                0, 0, 0, 0, queued, 0, 0, 0, folders.Count == 0, false, null, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
            ValidateMailboxRetention(box, created);
            Put(c, tx, "mailbox-retention-v1", Key(box.Id), Key(box.ConnectionId), created);
            // Cancellation is checked before commit, so a cancelled call leaves nothing written.
            token.ThrowIfCancellationRequested(); tx.Commit(); return created;
        }, token);

    /// <summary>
    /// Applies one folder outcome, or a cancellation, as an optimistic update. The caller's
    /// Revision must match the stored job or the call fails with retention_conflict.
    /// </summary>
    internal Task<MailboxRetention> UpdateMailboxRetentionAsync(ProviderMailbox box, MailboxRetention previous, string? stopCode,
        string outcome, bool cancel, CancellationToken token) => Run(c =>
        {
            using var tx = c.BeginTransaction(); var current = MailboxJob(c, tx, box);
            if (current is null || current.Revision != previous.Revision) throw new ProviderMailboxException("retention_conflict");
            if (!cancel)
            {
                // Counters start from the caller's copy, NextIndex advances by one, and at most
                // one counter is incremented by the outcome below.
                var delta = (NextIndex: previous.NextIndex + 1, Excluded: previous.Excluded, Unavailable: previous.Unavailable,
                    Changed: previous.Changed, Adopted: previous.Adopted);
                switch (outcome)
                {
                    case "clean" or "failed": break;
                    case "changed": delta.Changed++; break;
                    case "adopted": delta.Adopted++; break;
                    case "excluded": delta.Excluded++; break;
                    case "unavailable": delta.Unavailable++; break;
                    default: throw new ProviderMailboxException("retention_conflict");
                }
                // The entry at the caller's NextIndex must still be pending, so the same outcome
                // cannot be applied twice.
                var entry = MailboxEntry(c, tx, box, current, previous.NextIndex);
                if (entry.State != "pending") throw new ProviderMailboxException("retention_conflict");
                var folder = Get<FolderRetention>(c, tx, "retention-v1", Key(box.Id), FolderKey(box, entry.Folder));
                switch (outcome)
                {
                    // Excluded and unavailable need a live pass matching the entry. Clean needs a
                    // matching pass but allows a finished one. Changed, adopted and failed accept
                    // a missing folder state.
                    case "excluded" or "unavailable": if (folder?.Id != entry.PassId || folder.Finished || folder.NeedsNewPass) throw new ProviderMailboxException("retention_conflict"); break;
                    case "clean" when folder?.Id != entry.PassId: throw new ProviderMailboxException("retention_missing");
                    default: break;
                }
                // The entry stores the folder's counts, or zeros when there is no folder state.
                Put(c, tx, "mailbox-plan-v1", Key(box.Id), ManifestKey(current.Id, entry.Index), entry with
                { State = outcome, Discovered = folder?.Discovered ?? 0,
                  Retained = folder?.Retained ?? 0,
                  Failed = folder?.Failed ?? 0 });
                // With FolderCount 3 and NextIndex 2, NextIndex becomes 3 and Ended becomes true.
                // A null stopCode keeps the stored one.
                current = current with { NextIndex = delta.NextIndex, Excluded = delta.Excluded, Unavailable = delta.Unavailable,
                    Changed = delta.Changed, Adopted = delta.Adopted,
                    Discovered = current.Discovered + (folder?.Discovered ?? 0),
                    Retained = current.Retained + (folder?.Retained ?? 0),
                    Failed = current.Failed + (folder?.Failed ?? 0),
                    Ended = delta.NextIndex == current.FolderCount,
                    StopCode = stopCode ?? current.StopCode, Revision = current.Revision + 1, UpdatedAt = DateTimeOffset.UtcNow };
                ValidateMailboxRetention(box, current); Put(c, tx, "mailbox-retention-v1", Key(box.Id), Key(box.ConnectionId), current);
            }
            else if (stopCode != ScannerCancelled) throw new ProviderMailboxException("retention_conflict");
            else
            {
                // Cancelling marks the job ended without advancing NextIndex; the validator allows
                // an unfinished index only because Cancelled is set.
                current = current with { Ended = true, Cancelled = true, StopCode = stopCode, Revision = current.Revision + 1, UpdatedAt = DateTimeOffset.UtcNow };
                ValidateMailboxRetention(box, current); Put(c, tx, "mailbox-retention-v1", Key(box.Id), Key(box.ConnectionId), current);
            }
            token.ThrowIfCancellationRequested(); tx.Commit(); return current;
        }, token);

    internal Task<IReadOnlyList<MailboxRetentionFolder>> MailboxCoverageAsync(ProviderMailbox box, Guid run, int start, CancellationToken token)
        => Run<IReadOnlyList<MailboxRetentionFolder>>(c =>
        {
            using var tx = c.BeginTransaction(true); var job = MailboxJob(c, tx, box) ?? throw new ProviderMailboxException("retention_conflict");
            // Pages hold at most 50 entries; a start equal to FolderCount returns an empty list.
            if (job.Id != run || start < 0 || start > job.FolderCount) throw new ProviderMailboxException("retention_conflict");
            var results = new List<MailboxRetentionFolder>();
            for (var i = start; i < Math.Min(job.FolderCount, start + 50); i++) results.Add(MailboxEntry(c, tx, box, job, i));
            return results;
        }, token);

    /// <summary>
    /// Writes nothing. It only confirms that the stored entry already holds this non-pending
    /// outcome for the given run, and returns false when no run exists.
    /// </summary>
    internal Task SaveMailboxFolderOutcomeAsync(ProviderMailbox box, Guid run, int index, string outcome, CancellationToken token)
        => Run(c =>
        {
            using var tx = c.BeginTransaction(); var job = MailboxJob(c, tx, box);
            if (job is null) return false;
            var entry = MailboxEntry(c, tx, box, job, index);
            if (job.Id != run || entry.State == "pending" || entry.State != outcome) throw new ProviderMailboxException("retention_conflict");
            tx.Commit(); return true;
        }, token);

    /// <summary>
    /// The id is hashed with SHA-256 to fixed-length hex, so any id yields a bounded key under the
    /// connection.
    /// </summary>
    static string PayloadKey(ProviderMailbox box, string id) => Key(box.ConnectionId) + "/" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)));

    internal Task SavePayloadAsync(ProviderMailbox box, string kind, string id, byte[] payload, CancellationToken token)
        => Run(c => { using var tx = c.BeginTransaction(); RequireProfile(c, tx, box); WritePayload(c, tx, box, kind, id, payload, token); tx.Commit(); return true; }, token);

    void WritePayload(SqliteConnection c, SqliteTransaction tx, ProviderMailbox box, string kind, string id, byte[] payload, CancellationToken token)
    {
        if (kind is not ("draft" or "outgoing" or "draft-file") || payload.Length > 64 * 1024 * 1024) throw new ProviderMailboxException("payload_limit");
        var basePath = PayloadKey(box, id); var owner = Key(box.Id);
        // Deletes the old chunks for this id before writing, so a shorter payload leaves no stale
        // trailing chunks. The range ends at "/~" because '~' sorts after every digit.
        using (var d = Command(c, tx, "DELETE FROM provider_items WHERE kind=$kind AND owner=$o AND item_key>=$s AND item_key<$e;",
            ("$kind", kind + "-chunk"), ("$o", owner), ("$s", basePath + "/"), ("$e", basePath + "/~"))) d.ExecuteNonQuery();
        var chunks = 0;
        // A 1,200,000-byte payload gives chunks of 524,288, 524,288 and 151,424 bytes, so chunks
        // ends at 3. An empty payload writes no chunks.
        for (var offset = 0; offset < payload.Length; offset += 512 * 1024, chunks++)
        {
            token.ThrowIfCancellationRequested();
            // Each chunk is copied out, stored, then wiped, whether or not the store succeeds.
            var chunk = payload.AsSpan(offset, Math.Min(512 * 1024, payload.Length - offset)).ToArray();
            try { Put(c, tx, kind + "-chunk", owner, basePath + "/" + chunks, chunk); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(chunk); }
        }
        // The manifest records the length, the chunk count and an uppercase SHA-256 hex, and is
        // checked on read.
        Put(c, tx, kind + "-manifest", owner, basePath, new PayloadManifest(payload.Length, chunks,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload))));
        token.ThrowIfCancellationRequested();
    }

    internal Task<byte[]?> ReadPayloadAsync(ProviderMailbox box, string kind, string id, CancellationToken token)
        => RunRead(c =>
        {
            if (kind is not ("draft" or "outgoing" or "draft-file")) throw new ProviderMailboxException("invalid_payload");
            using var tx = c.BeginTransaction(true); RequireProfile(c, tx, box);
            var basePath = PayloadKey(box, id); var owner = Key(box.Id);
            var manifest = Get<PayloadManifest>(c, tx, kind + "-manifest", owner, basePath);
            if (manifest is null) return null;
            // The chunk count must equal the rounded-up length over 512 KiB. For 1,200,000 bytes
            // that is (1,200,000 + 524,287) / 524,288 = 3.
            if (manifest.Length is < 0 or > 64 * 1024 * 1024 || manifest.Chunks != (manifest.Length + 512 * 1024 - 1) / (512 * 1024))
                throw new ProviderMailboxException("payload_corrupt");
            var payload = new byte[manifest.Length]; var copied = 0;
            try
            {
                for (var i = 0; i < manifest.Chunks; i++)
                {
                    var chunk = Get<byte[]>(c, tx, kind + "-chunk", owner, basePath + "/" + i) ?? throw new ProviderMailboxException("payload_corrupt");
                    // Every chunk must be exactly full-size except the last, which must hold
                    // exactly the remaining bytes.
                    try { if (chunk.Length != Math.Min(512 * 1024, payload.Length - copied)) throw new ProviderMailboxException("payload_corrupt"); chunk.CopyTo(payload, copied); copied += chunk.Length; }
                    finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(chunk); }
                }
                // Both sides are uppercase hex from the same call, so an ordinal comparison is
                // enough. On any failure the assembled buffer is wiped before rethrowing.
                if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload)) != manifest.Hash) throw new ProviderMailboxException("payload_corrupt");
                return payload;
            }
            catch { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); throw; }
        }, token, false);

    internal Task<HashSet<Guid>> PendingSearchRemovalsAsync(ProviderMailbox box,
        IReadOnlyList<SelveNex.Intelligence.RetainedSearchHit> hits, CancellationToken token)
    {
        // At most 50 hits, one search page, are checked per call.
        if (hits.Count > 50) throw new ArgumentException("Use a bounded original search page.");
        return RunRead(c =>
        {
            using var tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            var removed = new HashSet<Guid>();
            var namespaceId = WorkMailEndpoint.SourceNamespace(box);
            foreach (var hit in hits)
            {
                token.ThrowIfCancellationRequested();
                var ticket = hit.OriginalSource;
                if (ticket is null || ticket.SourceNamespace != namespaceId) continue;
                // Expects a SourceId such as "v=3;u=17;f=INBOX", which gives epoch 3, uid 17 and
                // folder "INBOX". Malformed ids, zero epoch or zero uid, and hits from another
                // namespace are skipped, not rejected.
                var uidMarker = ticket.SourceId.IndexOf(";u=", StringComparison.Ordinal);
                var folderMarker = ticket.SourceId.IndexOf(";f=", StringComparison.Ordinal);
                if (!ticket.SourceId.StartsWith("v=", StringComparison.Ordinal)
                    || uidMarker < 2 || folderMarker <= uidMarker + 3
                    || !uint.TryParse(ticket.SourceId[2..uidMarker], out var epoch)
                    || !uint.TryParse(ticket.SourceId[(uidMarker + 3)..folderMarker], out var uid)
                    || epoch == 0 || uid == 0) continue;
                // The placeholder carries only folder, epoch and uid, enough to form HeaderKey.
                // The stored header replaces it when one exists.
                var key = new ProviderHeader(ticket.SourceId[(folderMarker + 3)..], epoch, uid, "", "", "", "", null,
                    0, false, false, null, null, null, null, null, true);
                var header = Get<ProviderHeader>(c, tx, "header", Key(box.Id), HeaderKey(box, key)) ?? key;
                if (PendingFolderRemoval(c, tx, box, header)) removed.Add(hit.Id);
            }
            return removed;
        }, token, false);
    }

    List<ProviderMailbox> ReadMailboxProfiles(SqliteConnection connection, SqliteTransaction transaction, bool includeRemoved = false)
    {
        // Each LIMIT is one above its cap (10000 or 100), so exceeding the cap is detected rather
        // than silently truncated. Without includeRemoved, profiles with a removal marker are
        // excluded.
        using var query = Command(connection, transaction, includeRemoved
            ? "SELECT p.owner,p.item_key,p.protected_value FROM provider_items p WHERE p.kind='mailbox' ORDER BY p.rowid LIMIT 10001;"
            : "SELECT p.owner,p.item_key,p.protected_value FROM provider_items p WHERE p.kind='mailbox' " +
              "AND NOT EXISTS (SELECT 1 FROM provider_items r WHERE r.kind='mailbox-removed-v1' AND r.owner=p.owner AND r.item_key=p.item_key) " +
              "ORDER BY p.rowid LIMIT 101;");
        using var rows = query.ExecuteReader();
        var result = new List<ProviderMailbox>(); var ids = new HashSet<Guid>();
        while (rows.Read())
        {
            var owner = rows.GetString(0); var key = rows.GetString(1);
            var box = Decode<ProviderMailbox>((byte[])rows.GetValue(2), "mailbox", owner, key);
            // The decoded ids must match the row's owner and key, and a repeated mailbox id is
            // treated as corruption.
            if (Key(box.Id) != owner || Key(box.ConnectionId) != key || !ids.Add(box.Id))
                throw new ProviderMailboxException("catalog_corrupt");
            MailProviderEndpoint.Host(box.Region); WorkMailEndpoint.ValidateAddress(box.Address);
            result.Add(box);
        }
        if (result.Count > (includeRemoved ? 10000 : 100)) throw new ProviderMailboxException(includeRemoved ? "retained_mailbox_limit" : "mailbox_limit");
        return result;
    }

    /// <summary>
    /// Orders mailboxes by name in the current culture, breaking ties by id in ordinal order so the
    /// result is deterministic. Uses revision 0 and no main mailbox.
    /// </summary>
    static MailboxPresentationPreferences LegacyMailboxPresentation(IReadOnlyList<ProviderMailbox> profiles)
        => new(
            Revision: 0,
            MailboxOrder: profiles
                .OrderBy(box => box.Name, StringComparer.CurrentCulture)
                .ThenBy(box => box.Id.ToString("N"), StringComparer.Ordinal)
                .Select(box => box.Id)
                .ToArray()!,
            MainMailboxId: null);
}

/*
 * Keeps a local, protected queue of archive uploads beside the mail store, plus helpers for
 * recipient search and for linking a message to a replacement copy with identical raw MIME. A
 * capture goes through ImportCoreAsync into FinishCapture, which inserts a protected payload row
 * unless the newest row for that message and target already has the same capture key. Workers call
 * LeasePendingAsync to claim rows under a fresh token. ReadUploadMimeAsync, RecordProgressAsync,
 * RenewLeaseAsync, RetryAsync, BlockAsync and CompleteAsync then check that token through
 * ReadLease or WithLease before reading or changing the row. InitializeUploadExtension creates or
 * verifies the upload tables, and blocked rows return to the queue only through
 * ResumeBlockedAsync.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MimeKit;
namespace SelveNex.LocalStore;

internal sealed partial class SqliteLocalMailStore : ILocalMailStore, IAsyncDisposable, ILocalArchiveUploadStore, ILocalArchiveUploadStatusStore
{
    /// <summary>
    /// Recipient lists pulled from a message's headers, tagged with Version 1.
    /// ValidateSearchRecipients accepts only that version.
    /// </summary>
    private sealed record SearchRecipientsProjection(
        int Version,
        string[] To,
        string[] Cc,
        string[] Bcc);

    /// <summary>
    /// Parses just the header block of raw MIME into To, Cc and Bcc lists. Any overrun or parse
    /// failure becomes a LocalMailStoreException rather than a partial result.
    /// </summary>
    private static SearchRecipientsProjection ReadSearchRecipients(
        byte[] bytes,
        CancellationToken token)
    {
        // Addresses are stored before bodies. Parse only the leading header
        // block: never decode message payloads into process memory.
        var length = Math.Min(bytes.Length, 1024 * 1024);
        // Stays false until a blank line ending the header block is found within the first 1 MiB.
        var complete = false;
        // Starts at 1 so bytes[i - 1] is always in range. The i >= 2 guard protects the CR-LF case
        // below.
        for (var i = 1; i < length; i++)
        {
            // Accepts LF LF or LF CR LF as the header terminator. For "To: a\r\n\r\nbody", the
            // terminator is found at the second LF, at index 8.
            if (bytes[i] == 10 && (bytes[i - 1] == 10
                || (i >= 2 && bytes[i - 1] == 13 && bytes[i - 2] == 10)))
            {
                // Keeps the blank line itself, so the parser sees a terminated header block. In
                // the example above, length becomes 9.
                length = i + 1;
                complete = true;
                break;
            }
        }
        // A message of 1 MiB or less with no blank line is parsed whole, because then length still
        // equals bytes.Length.
        if (!complete && bytes.Length > 1024 * 1024)
        {
            // Truncating mid-header can corrupt unstructured header values and
            // manufacture false recipients. Fail closed and report that the
            // coverage is incomplete.
            throw new LocalMailStoreException(
                "Saved recipient headers exceed the search limit. Search coverage is incomplete.");
        }
        try
        {
            using var stream = new MemoryStream(bytes, 0, length, writable: false);
            // Only headers are loaded from the bounded slice. MaxMimeDepth caps parser nesting.
            var headers = HeaderList.Load(
                new ParserOptions { MaxMimeDepth = 32 },
                stream,
                token);
            // Collects every header of one role. The counters are local, so the 2000-entry and 128
            // KiB limits apply to To, Cc and Bcc separately.
            string[] Read(HeaderId role)
            {
                var values = new List<string>();
                long characters = 0;
                foreach (var header in headers.Where(header => header.Id == role))
                {
                    token.ThrowIfCancellationRequested();
                    if (string.IsNullOrWhiteSpace(header.Value)) { continue; }
                    // When a value does not parse as an address list, the raw header text is kept
                    // as a single entry, so it is still searchable.
                    IEnumerable<string> parsed = InternetAddressList.TryParse(
                        header.Value,
                        out InternetAddressList? addresses)
                        ? addresses.Select(address => address.ToString())
                        : [header.Value];
                    foreach (var value in parsed)
                    {
                        characters += value.Length;
                        values.Add(value);
                        // Exceeding either bound throws instead of truncating, so callers never
                        // receive a silently shortened list.
                        if (values.Count > 2000 || characters > 128 * 1024)
                        {
                            throw new LocalMailStoreException(
                                "Saved recipient headers exceed the search limit. Search coverage is incomplete.");
                        }
                    }
                }
                return [.. values];
            }
            // Each role scans the whole header list once, so three passes run in total.
            return new(1, Read(HeaderId.To), Read(HeaderId.Cc), Read(HeaderId.Bcc));
        }
        catch (FormatException error)
        {
            throw new LocalMailStoreException(
                "Saved recipient headers could not be searched safely. Coverage is incomplete.",
                error);
        }
    }

    /// <summary>
    /// Checks the same bounds that ReadSearchRecipients enforces: version 1, and at most 2000
    /// entries and 128 KiB of characters in each list.
    /// </summary>
    private static void ValidateSearchRecipients(SearchRecipientsProjection projection)
    {
        if (projection.Version != 1 || new[]
        { projection.To, projection.Cc, projection.Bcc }.Any(value => value.Length > 2000
        || value.Sum(address => (long)address.Length) > 128 * 1024))
        {
            throw new LocalMailStoreException(
                "Saved recipient search metadata is invalid. Search coverage is incomplete.");
        }
    }

    /// <summary>
    /// The primary key on account and source means a source message maps to at most one
    /// replacement.
    /// </summary>
    private static void InitializeSourceReplacements(SqliteConnection c, SqliteTransaction tx)
    {
        Execute(c, tx, """
CREATE TABLE IF NOT EXISTS source_replacements(
  account_id TEXT NOT NULL, source_message_id TEXT NOT NULL, replacement_message_id TEXT NOT NULL,
  PRIMARY KEY(account_id,source_message_id),
  FOREIGN KEY(source_message_id) REFERENCES messages(message_id),
  FOREIGN KEY(replacement_message_id) REFERENCES messages(message_id));
""");
    }

    /// <summary>
    /// Records that original has been superseded by replacement within one account. Both messages
    /// must exist and share the same non-null raw MIME hash. Repeating the same pairing is a no-op
    /// that still returns true.
    /// </summary>
    internal Task MarkSourceReplacedAsync(
        Guid account,
        Guid original,
        Guid replacement,
        CancellationToken token)
        => RunAsync(c =>
        {
            // This check runs inside the store callback, so a self-replacement fails as part of
            // the returned task.
            if (original == replacement) { throw new ArgumentException("Replacement must be a distinct source occurrence."); }
            using var tx = c.BeginTransaction();
            var source = ReadMessage(c, tx, account, original) ?? throw new KeyNotFoundException();
            var replacement_message = ReadMessage(c, tx, account, replacement) ?? throw new KeyNotFoundException();
            // A source without a raw hash can never be marked replaced, because the identity of
            // the two copies cannot be proven.
            if (source.Content.RawMimeHash is null || source.Content.RawMimeHash != replacement_message.Content.RawMimeHash)
            { throw new LocalMailConflictException(); }
            var current = Scalar(c, tx, "SELECT replacement_message_id FROM source_replacements WHERE account_id=$a AND source_message_id=$s;",
                ("$a", Key(account)), ("$s", Key(original))) as string;
            // A different existing replacement is a conflict. The same one falls through and
            // commits without writing anything.
            if (current is not null && current != Key(replacement)) { throw new LocalMailConflictException(); }
            if (current is null)
            {
                Execute(c, tx, "INSERT INTO source_replacements(account_id,source_message_id,replacement_message_id) VALUES($a,$s,$r);",
                    ("$a", Key(account)), ("$s", Key(original)), ("$r", Key(replacement)));
                // The journal entry is written only on first insert, so repeat calls do not
                // duplicate history.
                AppendJournal(c, tx, account, original, Guid.NewGuid(), "SourceReplaced", source.Version, "provider move");
            }
            // Checked before Commit, so a cancelled call rolls back the insert and the journal
            // entry together.
            token.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, token);
    /// <summary>
    /// Marker stored in protected form in store_metadata. It identifies the supported upload table
    /// layout.
    /// </summary>
    private static ReadOnlySpan<byte> UploadFormat => "SelveNex.ArchiveUploads.v1"u8;

    /// <summary>
    /// Creates the upload schema on a fresh store. On an existing store it verifies the marker and
    /// the exact table and index SQL, and throws instead of altering anything.
    /// </summary>
    private void InitializeUploadExtension(SqliteConnection c, SqliteTransaction tx)
    {
        var marker = Scalar(
            c,
            tx,
            "SELECT protected_value FROM store_metadata WHERE name=$name;",
            ("$name", "archive-upload-format")) as byte[];
        // Counts how many of the three expected schema objects exist. Only 0 and 3 are acceptable.
        var present = Number(
            c,
            tx,
            "SELECT count(*) FROM sqlite_master WHERE name IN ('archive_uploads','archive_uploads_pending','archive_uploads_latest');");
        // The schema and marker are written only when both are absent, so a store is never
        // half-initialised by this path.
        if (marker is null && present is 0)
        {
            Execute(c, tx, UploadSchema);
            Execute(
                c,
                tx,
                "INSERT INTO store_metadata(name,protected_value) VALUES($name,$value);",
                ("$name", "archive-upload-format"),
                ("$value", _protection.Protect(UploadFormat.ToArray(), "archive-upload-format")));
            return;
        }
        // A marker without tables, tables without a marker, or one or two of the three objects all
        // stop startup.
        if (marker is null || present is not 3)
        {
            // This store may also contain optional tables from another
            // extension. A partial archive upload schema indicates manual or
            // damaged state that safe startup must not repair implicitly.
            throw new LocalMailStoreException("The archive upload extension is incomplete. Existing files were preserved.");
        }
        // The unprotected plaintext is cleared in finally, whether or not the comparison succeeds.
        var declared = _protection.Unprotect(marker, "archive-upload-format");
        try
        {
            if (!declared.AsSpan().SequenceEqual(UploadFormat))
            {
                throw new LocalMailStoreException("The archive upload extension has an unsupported format. Existing files were preserved.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(declared);
        }

        // The upload columns and validations are part of the safety contract.
        // Identity presence alone cannot distinguish a same-name compatible
        // table from an externally modified extension, so reject deviations.
        var expected = UploadSchema.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var table = Scalar(c, tx, "SELECT sql FROM sqlite_master WHERE type='table' AND name='archive_uploads';") as string;
        var pending = Scalar(c, tx, "SELECT sql FROM sqlite_master WHERE type='index' AND name='archive_uploads_pending';") as string;
        var latest = Scalar(c, tx, "SELECT sql FROM sqlite_master WHERE type='index' AND name='archive_uploads_latest';") as string;
        // A missing object or any textual difference after normalisation rejects the schema.
        if (table is null || pending is null || latest is null
            || NormalizeUploadSql(table) != NormalizeUploadSql(expected[0])
            || NormalizeUploadSql(pending) != NormalizeUploadSql(expected[1])
            || NormalizeUploadSql(latest) != NormalizeUploadSql(expected[2]))
        {
            throw new LocalMailStoreException("The archive upload extension schema is unsupported. Existing files were preserved.");
        }
    }

    /// <summary>
    /// Removes all whitespace and uppercases. For example, "create table t (a int)" and "CREATE
    /// TABLE t(a INT)" both become "CREATETABLET(AINT)".
    /// </summary>
    private static string NormalizeUploadSql(string sql)
        => new string(sql.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Checks the capture up front, then imports the message and queues its upload in one pass
    /// through ImportCoreAsync. Evidence is snapshotted first, so later changes by the caller do
    /// not affect the stored payload.
    /// </summary>
    public Task<LocalArchiveCaptureResult> CaptureAsync(LocalArchiveCapture capture, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(capture.Message);
        ValidateTarget(capture.Target);
        ArgumentNullException.ThrowIfNull(capture.Evidence);
        ValidateArchiveValue(capture.Message.SourceNamespace, 64);
        ValidateArchiveValue(capture.Message.SourceId, 1024);
        if (capture.Evidence.SourceRevision is not null) { ValidateArchiveValue(capture.Evidence.SourceRevision, 1024); }
        // RawMime must be non-empty and at most MaximumPartBytes. A null value also fails this
        // pattern.
        if (capture.Message.RawMime is not { Length: > 0 and <= MaximumPartBytes })
        { throw new ArgumentException("A complete bounded original MIME message is required for archive capture."); }
        var evidence = SnapshotEvidence(capture.Evidence);
        return ImportCoreAsync(
            capture.Message,
            new PreparedArchiveCapture(
                capture.Target,
                evidence,
                TargetKey(capture.Target),
                capture.Message.RawMime.Length,
                null,
                null),
            cancellationToken);
    }

    /// <summary>
    /// Runs inside the import transaction. With no capture it returns the plain import result with
    /// Guid.Empty. Otherwise it either reuses the latest matching upload or queues a new protected
    /// one.
    /// </summary>
    private LocalArchiveCaptureResult FinishCapture(
        SqliteConnection c,
        SqliteTransaction tx,
        StoredMailMessage message,
        string contentHash,
        PreparedArchiveCapture? capture)
    {
        if (capture is null) { return new(message, Guid.Empty, false); }
        // Persistence and ordinary work must fail closed after a user withdrew
        // remote evidence. Existing pending uploads remain only for explicit
        // audit; they must not be reclaimed by this new capture transaction.
        RequireUploadsAvailable(c, tx, message.AccountId);
        var raw = message.Content.RawMimeHash
            ?? throw new LocalMailStoreException("Original MIME is required for capture.");
        // The capture key covers the content hash, target, revision and folders. It also covers
        // source and id when the capture carries a source namespace, so any change to these yields
        // a new key.
        var decisionBytes = capture.SourceNamespace is null
            ? JsonSerializer.SerializeToUtf8Bytes(
                new { rawHash = contentHash, target = capture.TargetKey, capture.Evidence.SourceRevision, folders = capture.Evidence.Folders, folderIds = capture.Evidence.FolderIds }, Json)
            : JsonSerializer.SerializeToUtf8Bytes(
                new { rawHash = contentHash, target = capture.TargetKey, capture.Evidence.SourceRevision, folders = capture.Evidence.Folders, folderIds = capture.Evidence.FolderIds, source = capture.SourceNamespace, id = capture.SourceId }, Json);
        string capturedKey;
        try
        {
            capturedKey = Hash(decisionBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(decisionBytes);
        }

        // Only the newest row for this message and target is compared. Capturing evidence A, then
        // B, then A again queues three rows, because the latest row is B when A returns.
        using (var existing = Command(c, tx, """
SELECT upload_id,capture_key FROM archive_uploads
WHERE account_id=$account AND message_id=$message AND target_key=$target ORDER BY sequence DESC LIMIT 1;
""", ("$account", Key(message.AccountId)), ("$message", Key(message.Id)), ("$target", capture.TargetKey)))
        using (var row = existing.ExecuteReader())
        {
            if (row.Read() && row.GetString(1) == capturedKey)
            {
                // The true flag reports a duplicate capture. No new row is written.
                return new(message, Guid.Parse(row.GetString(0)), true);
            }
        }

        var uploadId = Guid.NewGuid();
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new LocalArchiveUploadPayload(
                uploadId,
                message.Id,
                message.ContentRevision,
                capture.Target,
                capture.SourceNamespace ?? message.Content.SourceNamespace,
                capture.SourceId ?? message.Content.SourceId,
                capture.Evidence,
                raw.ToLowerInvariant(),
                capture.RawLength),
            Json);
        // Protect the precomputed payload. Protection returns an independent
        // copy, so serialized plaintext bytes can then be cleared even when
        // the transaction rolls back.
        try
        {
            // The payload is checked after serialisation, so the limit applies to its encoded
            // size. It is cleared in finally even when this throws.
            if (payload.Length > 900 * 1024)
            {
                throw new ArgumentException("Archive metadata exceeds the supported byte limit.");
            }
            Execute(c, tx, """
INSERT INTO archive_uploads(upload_id,account_id,message_id,capture_key,target_key,protected_payload)
VALUES($id,$account,$message,$key,$target,$payload);
""", ("$id", Key(uploadId)), ("$account", Key(message.AccountId)), ("$message", Key(message.Id)),
                ("$key", capturedKey), ("$target", capture.TargetKey),
                ("$payload", _protection.Protect(payload, UploadContext(message.AccountId, uploadId))));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
        return new(message, uploadId, false);
    }

    /// <summary>
    /// Claims up to limit (1 to 50) due uploads for one account and target, each under a new lease
    /// token, and increments their attempt counts. Only onlyUploadId is considered when it is
    /// given.
    /// </summary>
    public Task<IReadOnlyList<LocalArchiveUploadLease>> LeasePendingAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        DateTimeOffset now,
        TimeSpan leaseDuration,
        int limit = 10,
        CancellationToken cancellationToken = default,
        Guid? onlyUploadId = null)
    {
        RequireId(localAccountId);
        ValidateTarget(target);
        if (limit is < 1 or > 50) { throw new ArgumentOutOfRangeException(nameof(limit)); }
        ValidateLeaseDuration(leaseDuration);
        // Both timestamps are fixed before the callback, so every lease in one batch shares the
        // same expiry.
        var at = now.ToUnixTimeMilliseconds();
        var expiry = now.Add(leaseDuration);
        return RunAsync<IReadOnlyList<LocalArchiveUploadLease>>(c =>
        {
            using var tx = c.BeginTransaction();
            // Withdrawn uploads yield an empty batch rather than an error.
            if (UploadsWithdrawn(c, tx, localAccountId)) { return []; }
            var ids = new List<Guid>();
            // Eligible rows are incomplete, unblocked, due for retry, and unleased or with an
            // expired lease. A lease ending exactly at now counts as expired. Rows are ordered by
            // retry time, then insertion sequence.
            using (var command = Command(c, tx, """
SELECT upload_id FROM archive_uploads WHERE account_id=$account AND target_key=$target
AND completed=0 AND blocked=0 AND next_retry_ms<=$now AND (lease_until_ms IS NULL OR lease_until_ms<=$now)
AND ($upload IS NULL OR upload_id=$upload)
ORDER BY next_retry_ms,sequence LIMIT $limit;
""", ("$account", Key(localAccountId)), ("$target", TargetKey(target)), ("$now", at), ("$limit", limit),
                ("$upload", onlyUploadId?.ToString("N"))))
            using (var rows = command.ExecuteReader())
            {
                while (rows.Read()) { ids.Add(Guid.Parse(rows.GetString(0))); }
            }
            var leases = new List<LocalArchiveUploadLease>(ids.Count);
            foreach (var id in ids)
            {
                // Each upload gets its own token, so a stale worker holding an older token fails
                // the later ReadLease checks.
                var token = Guid.NewGuid();
                Execute(c, tx, """
UPDATE archive_uploads SET lease_token=$token,lease_until_ms=$expires,attempts=attempts+1
WHERE account_id=$account AND upload_id=$id;
""", ("$token", Key(token)), ("$expires", expiry.ToUnixTimeMilliseconds()),
                    ("$account", Key(localAccountId)), ("$id", Key(id)));
                // Reads back with the new token, which decrypts and checks the payload before it
                // is handed out.
                var state = ReadLease(c, tx, localAccountId, target, id, token, now);
                leases.Add(new(state.Payload, token, expiry, state.Attempts, state.AcceptedBytes));
            }
            // Cancelling before Commit rolls back every lease and attempt increment in the batch.
            cancellationToken.ThrowIfCancellationRequested();
            tx.Commit();
            return leases;
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the original MIME bytes for a leased upload. The lease check and the blob read share
    /// one deferred transaction, so both see the same snapshot. The caller receives the array and
    /// is responsible for it.
    /// </summary>
    public Task<byte[]> ReadUploadMimeAsync(
        Guid localAccountId, ArchiveUploadTarget target, Guid uploadId, Guid leaseToken,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ValidateLeaseArguments(localAccountId, target, uploadId, leaseToken);
        return RunAsync(c =>
        {
            // One snapshot binds lease validity and the immutable blob.
            using var tx = c.BeginTransaction(deferred: true);
            var state = ReadLease(c, tx, localAccountId, target, uploadId, leaseToken, now);
            var data = ReadBlob(c, tx, localAccountId, state.Payload.RawSha256.ToUpperInvariant());
            // The blob must match the queued length exactly. On mismatch the read bytes are zeroed
            // before throwing.
            if (data.Length != state.Payload.RawLength)
            {
                CryptographicOperations.ZeroMemory(data);
                throw new LocalMailStoreException("Queued MIME length failed its integrity check.");
            }
            tx.Commit();
            return data;
        }, cancellationToken);
    }

    /// <summary>
    /// Stores how many bytes the target has accepted, under a valid lease.
    /// </summary>
    public Task RecordProgressAsync(
        Guid localAccountId, ArchiveUploadTarget target, Guid uploadId, Guid leaseToken,
        long acceptedBytes, DateTimeOffset now, CancellationToken cancellationToken = default)
        => WithLease(localAccountId, target, uploadId, leaseToken, now, cancellationToken, (c, tx, state) =>
        {
            // Chunking is optional. Providers may report only committed
            // ranges; still, progress must remain monotonic and bounded by
            // the immutable original size.
            if (acceptedBytes < state.AcceptedBytes || acceptedBytes > state.Payload.RawLength)
            { throw new ArgumentOutOfRangeException(nameof(acceptedBytes)); }
            Execute(c, tx, "UPDATE archive_uploads SET accepted_bytes=$bytes WHERE account_id=$account AND upload_id=$id;",
                ("$bytes", acceptedBytes), ("$account", Key(localAccountId)), ("$id", Key(uploadId)));
        });

    /// <summary>
    /// Extends a valid lease from now, not from its old expiry. The token and attempt count stay
    /// the same.
    /// </summary>
    public Task<LocalArchiveUploadLease> RenewLeaseAsync(
        Guid localAccountId, ArchiveUploadTarget target, Guid uploadId, Guid leaseToken,
        DateTimeOffset now, TimeSpan leaseDuration, CancellationToken cancellationToken = default)
    {
        ValidateLeaseArguments(localAccountId, target, uploadId, leaseToken);
        ValidateLeaseDuration(leaseDuration);
        return RunAsync(c =>
        {
            using var tx = c.BeginTransaction();
            var state = ReadLease(c, tx, localAccountId, target, uploadId, leaseToken, now);
            var expiry = now.Add(leaseDuration);
            Execute(c, tx, "UPDATE archive_uploads SET lease_until_ms=$expires WHERE account_id=$account AND upload_id=$id;",
                ("$expires", expiry.ToUnixTimeMilliseconds()), ("$account", Key(localAccountId)), ("$id", Key(uploadId)));
            cancellationToken.ThrowIfCancellationRequested();
            tx.Commit();
            return new LocalArchiveUploadLease(state.Payload, leaseToken, expiry, state.Attempts, state.AcceptedBytes);
        }, cancellationToken);
    }

    /// <summary>
    /// Releases the lease and schedules the next attempt. The attempt count is kept, and
    /// LeasePendingAsync increments it on the next claim.
    /// </summary>
    public Task RetryAsync(
        Guid localAccountId, ArchiveUploadTarget target, Guid uploadId, Guid leaseToken,
        DateTimeOffset retryAt, string errorCode, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // Checked before any database work, so an invalid retry time changes nothing.
        if (retryAt < now) { throw new ArgumentOutOfRangeException(nameof(retryAt)); }
        ValidateErrorCode(errorCode);
        return WithLease(localAccountId, target, uploadId, leaseToken, now, cancellationToken, (c, tx, _) =>
            Execute(c, tx, """
UPDATE archive_uploads SET lease_token=NULL,lease_until_ms=NULL,next_retry_ms=$retry,last_error=$error
WHERE account_id=$account AND upload_id=$id;
""", ("$retry", retryAt.ToUnixTimeMilliseconds()), ("$error", errorCode),
                ("$account", Key(localAccountId)), ("$id", Key(uploadId))));
    }

    /// <summary>
    /// Releases the lease and sets blocked, which keeps LeasePendingAsync from returning the row
    /// until ResumeBlockedAsync clears it.
    /// </summary>
    public Task BlockAsync(
        Guid localAccountId, ArchiveUploadTarget target, Guid uploadId, Guid leaseToken,
        DateTimeOffset now, string errorCode, CancellationToken cancellationToken = default)
    {
        ValidateErrorCode(errorCode);
        return WithLease(localAccountId, target, uploadId, leaseToken, now, cancellationToken, (c, tx, _) =>
            Execute(c, tx, """
UPDATE archive_uploads SET blocked=1,lease_token=NULL,lease_until_ms=NULL,last_error=$error
WHERE account_id=$account AND upload_id=$id;
""", ("$error", errorCode), ("$account", Key(localAccountId)), ("$id", Key(uploadId))));
    }

    /// <summary>
    /// Marks a leased upload finished after its receipt is checked against the immutable payload.
    /// The receipt is stored protected under the upload's context plus "/receipt".
    /// </summary>
    public Task CompleteAsync(
        Guid localAccountId, ArchiveUploadTarget target, Guid uploadId, Guid leaseToken,
        ArchiveUploadReceipt receipt, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ValidateArchiveValue(receipt.ReceiptId, 128);
        // Receipt ids may contain only ASCII letters, digits, '-' and '_'.
        if (receipt.ReceiptId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
        { throw new ArgumentException("Invalid archive receipt identity.", nameof(receipt)); }
        return WithLease(localAccountId, target, uploadId, leaseToken, now, cancellationToken, (c, tx, state) =>
        {
            // The hash comparison is ordinal, so it is case-sensitive against the lower-case hash
            // in the payload. Only the fixed retention and projection states are accepted.
            if (receipt.UploadId != uploadId || receipt.Target != state.Payload.Target
                || !string.Equals(receipt.RawSha256, state.Payload.RawSha256, StringComparison.Ordinal)
                || receipt.RawLength != state.Payload.RawLength
                || receipt.RetentionState != "original_retained"
                || receipt.ProjectionState != "pending")
            { throw new ArgumentException("Archive receipt does not match the immutable upload.", nameof(receipt)); }
            // Sets accepted_bytes to the full raw length and clears the lease and error, so the
            // row no longer matches the pending query.
            Execute(c, tx, """
UPDATE archive_uploads SET completed=1,accepted_bytes=$bytes,protected_receipt=$receipt,
lease_token=NULL,lease_until_ms=NULL,last_error=NULL WHERE account_id=$account AND upload_id=$id;
""", ("$bytes", state.Payload.RawLength), ("$receipt", Protect(receipt, UploadContext(localAccountId, uploadId) + "/receipt")),
                ("$account", Key(localAccountId)), ("$id", Key(uploadId)));
        });
    }

    /// <summary>
    /// Returns a blocked upload to the queue without a lease token. The payload must decrypt and
    /// match the requested target and id first. The attempt count is not reset.
    /// </summary>
    public Task ResumeBlockedAsync(
        Guid localAccountId, ArchiveUploadTarget target, Guid uploadId,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        RequireId(localAccountId);
        ValidateTarget(target);
        RequireId(uploadId);
        return RunAsync(c =>
        {
            using var tx = c.BeginTransaction();
            // Explicit audit recovery intentionally resumes from this quarantined
            // lease boundary, but still must not resurrect queued work after the
            // user withdrew a provider/target.
            RequireUploadsAvailable(c, tx, localAccountId);
            // Only rows for this target that are still incomplete and blocked qualify.
            var protectedPayload = Scalar(c, tx, """
SELECT protected_payload FROM archive_uploads WHERE account_id=$account AND target_key=$target
AND upload_id=$id AND completed=0 AND blocked=1;
""", ("$account", Key(localAccountId)), ("$target", TargetKey(target)), ("$id", Key(uploadId))) as byte[];
            if (protectedPayload is null)
            { throw new InvalidOperationException("The archive upload is not blocked for this account."); }
            var payload = Unprotect<LocalArchiveUploadPayload>(
                protectedPayload,
                UploadContext(localAccountId, uploadId));
            if (payload.Target != target || payload.UploadId != uploadId)
            { throw new LocalMailStoreException("Queued archive metadata failed its identity check."); }
            // next_retry_ms=now makes the row immediately eligible for the next LeasePendingAsync
            // call.
            Execute(c, tx, """
UPDATE archive_uploads SET blocked=0,last_error=NULL,next_retry_ms=$now
WHERE account_id=$account AND upload_id=$id;
""", ("$now", now.ToUnixTimeMilliseconds()), ("$account", Key(localAccountId)), ("$id", Key(uploadId)));
            cancellationToken.ThrowIfCancellationRequested();
            tx.Commit();
            // The value is unused. It gives the callback a result to return.
            return true;
        }, cancellationToken);
    }
}

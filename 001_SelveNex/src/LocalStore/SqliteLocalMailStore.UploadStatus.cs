/*
 * Reads one page of an account's archive upload status and manages a per-account withdrawal
 * marker. ReadUploadStatusAsync runs in a deferred transaction, unprotects each row's payload, and
 * checks it against the row's columns and, for completed uploads, against its retention receipt
 * before deriving a display state. Withdrawal stores a protected marker in store_metadata and
 * clears every lease of the account; UploadsWithdrawn later checks that marker. The trailing
 * private records are data shapes with no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SelveNex.LocalStore;

internal sealed partial class SqliteLocalMailStore : ILocalMailStore, IAsyncDisposable, ILocalArchiveUploadStore,
    ILocalArchiveUploadStatusStore
{
    public Task<LocalArchiveUploadStatusPage> ReadUploadStatusAsync(Guid localAccountId,
        ArchiveUploadTarget target, DateTimeOffset now, int limit = 10,
        long? beforeSequence = null, CancellationToken cancellationToken = default,
        bool consentHistory = false)
    {
        RequireId(localAccountId); ValidateTarget(target);
        // Limit must be 1 to 25, and beforeSequence, when given, must be positive; either failure
        // is reported against limit.
        if (limit is < 1 or > 25 || beforeSequence is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        return RunAsync(c =>
        {
            using var tx = c.BeginTransaction(deferred: true);
            // Consent history drops the target_key filter and instead filters rows in memory by
            // subject, remote account and capture binding and generation; limit + 1 rows are
            // fetched so the extra row signals a further page.
            using var cmd = Command(c, tx, "SELECT sequence,upload_id,protected_payload,completed,blocked,attempts,accepted_bytes,\r\n       next_retry_ms,lease_until_ms,last_error,protected_receipt\r\nFROM archive_uploads WHERE account_id=$account" +
                (consentHistory ? "" : " AND target_key=$target") +
                (beforeSequence is null ? "" : " AND sequence<$before") +
                " ORDER BY sequence DESC LIMIT $limit;",
                ("$account", Key(localAccountId)),
                ("$target", TargetKey(target)),
                ("$limit", limit + 1),
                ("$before", beforeSequence));
            using var reader = cmd.ExecuteReader();
            var images = new List<LocalArchiveUploadStatus>();
            var scanned = 0; long? oldest = null; long? continuation = null;
            while (reader.Read())
            {
                // With limit 10 and 11 rows, the 11th read finds scanned at 10, so continuation
                // becomes the 10th row's sequence, to be passed back as beforeSequence. Rows
                // skipped by consent filtering still count, so a page can hold fewer than limit
                // entries.
                if (scanned++ == limit) { continuation = oldest; break; }
                var sequence = reader.GetInt64(0); oldest = sequence;
                var uploadId = Guid.Parse(reader.GetString(1));
                // The protection context ties the payload to this account and upload id.
                var payload = Unprotect<LocalArchiveUploadPayload>(
                    (byte[])reader.GetValue(2), UploadContext(localAccountId, uploadId));
                if (consentHistory)
                {
                    if (payload.Target.VerifiedSubject != target.VerifiedSubject
                        || payload.Target.RemoteAccountId != target.RemoteAccountId) { continue; }
                    if (payload.Target.Capture?.BindingId != target.Capture?.BindingId) { continue; }
                    if (payload.Target.Capture?.Generation != target.Capture?.Generation) { continue; }
                }
                var completed = reader.GetInt32(3) == 1;
                var blocked = reader.GetInt32(4) == 1;
                var attempts = reader.GetInt32(5); var acceptedBytes = reader.GetInt64(6);
                string? lastError = reader.IsDBNull(9) ? null : reader.GetString(9);
                if (lastError is not null) { ValidateErrorCode(lastError); }
                // Any failed check aborts the whole page rather than skipping the row; a completed
                // upload must be unblocked and fully accepted.
                if (sequence <= 0
                    || payload.UploadId != uploadId
                    || (!consentHistory && payload.Target != target)
                    || payload.RawLength is < 1 or > 33_554_432
                    || acceptedBytes is < 0 || acceptedBytes > payload.RawLength
                    || attempts is < 0 || (completed && (blocked || acceptedBytes != payload.RawLength)))
                {
                    throw new LocalMailStoreException(
                        "Upload status failed its integrity checks. Local originals were retained.",
                        null);
                }
                if (completed)
                {
                    // Only completed rows carry a receipt, which must match the payload's target,
                    // id, length and hash and be in the retained, pending-projection state.
                    if (reader.IsDBNull(10))
                    {
                        throw new LocalMailStoreException("A retention receipt is missing.", null);
                    }
                    var receipt = Unprotect<ArchiveUploadReceipt>(
                        (byte[])reader.GetValue(10),
                        UploadContext(localAccountId, uploadId) + "/receipt");
                    if (receipt.Target != payload.Target || receipt.UploadId != uploadId
                        || receipt.RawLength != payload.RawLength || receipt.RawSha256 != payload.RawSha256
                        || receipt.RetentionState != "original_retained"
                        || receipt.ProjectionState != "pending")
                    {
                        throw new LocalMailStoreException("Retention receipt identity mismatch.", null);
                    }
                }
                else if (!reader.IsDBNull(10))
                {
                    throw new LocalMailStoreException("Unexpected retention receipt.", null);
                }
                // Precedence is completed, blocked, an unexpired lease, then an unexpired retry
                // time. For example, an open row with no lease and next_retry_ms five seconds
                // ahead of now is retry_wait.
                var state = completed ? "original_retained" : blocked ? "blocked"
                    : (!reader.IsDBNull(8) && reader.GetInt64(8) > now.ToUnixTimeMilliseconds())
                        ? "uploading"
                    : reader.GetInt64(7) > now.ToUnixTimeMilliseconds() ? "retry_wait" : "queued";
                // A folder name is reported only when the evidence names exactly one folder id.
                var folder = payload.Evidence.FolderIds.Length == 1
                    ? payload.Evidence.Folders.SingleOrDefault(folder => folder.Id == payload.Evidence.FolderIds[0])?.Name
                    : null;
                images.Add(new LocalArchiveUploadStatus(sequence, uploadId, state, attempts,
                    acceptedBytes, payload.RawLength, lastError, folder, payload.MessageId,
                    payload.Target == target));
            }
            // The reader is closed before commit so the transaction is not ended with an open
            // reader.
            reader.Close();
            cancellationToken.ThrowIfCancellationRequested();
            tx.Commit();
            return new LocalArchiveUploadStatusPage(images, continuation);
        }, cancellationToken);
    }

    /// <summary>
    /// Emits no byte order mark and throws on invalid bytes instead of substituting characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private static string UploadWithdrawalKey(Guid account) =>
        "archive-upload-withdrawn-v1/" + Key(account);

    private bool UploadsWithdrawn(SqliteConnection c, SqliteTransaction tx, Guid account)
    {
        var name = UploadWithdrawalKey(account);
        var protectedValue = Scalar(c, tx,
            "SELECT protected_value FROM store_metadata WHERE name=$n;",
            ("$n", name)) as byte[];
        // No metadata row means uploads are still available; a present row must unprotect to its
        // own name.
        if (protectedValue is null) { return false; }
        if (Unprotect<string>(protectedValue, name) != name)
        {
            throw new LocalMailStoreException(
                "The local upload withdrawal record is inconsistent.",
                null);
        }
        return true;
    }

    private void RequireUploadsAvailable(
        SqliteConnection c, SqliteTransaction tx, Guid account)
    {
        // A withdrawn account surfaces as a lease failure to upload callers.
        if (UploadsWithdrawn(c, tx, account)) { throw new ArchiveUploadLeaseException(); }
    }

    internal Task WithdrawUploadsAsync(
        Guid localAccountId, CancellationToken cancellationToken = default)
    {
        RequireId(localAccountId);
        return RunAsync<bool>(c =>
        {
            using var tx = c.BeginTransaction();
            // Requires exactly one matching account before writing the marker.
            if (Number(c, tx, "SELECT count(*) FROM accounts WHERE account_id=$a;",
                    ("$a", Key(localAccountId))) != 1)
            {
                throw new KeyNotFoundException("Local account not found.");
            }
            var name = UploadWithdrawalKey(localAccountId);
            // The upsert makes repeated withdrawals idempotent; the name serves as both the value
            // and the protection context.
            Execute(c, tx, "INSERT INTO store_metadata(name,protected_value) VALUES($n,$v) ON CONFLICT(name) DO UPDATE SET protected_value=excluded.protected_value;",
                ("$n", name), ("$v", Protect(name, name)));
            // Clearing lease expiry means status reads stop reporting these rows as uploading.
            Execute(c, tx, "UPDATE archive_uploads SET lease_token=NULL,lease_until_ms=NULL WHERE account_id=$a;",
                ("$a", Key(localAccountId)));
            cancellationToken.ThrowIfCancellationRequested();
            tx.Commit();
            return true;
        }, cancellationToken);
    }

    private sealed record CaptureSizeDetail(string Folder, long Bytes);

    private sealed record PreparedLocalImport(LocalMailImport Message, string SourceKey,
        MailTextContent Text, byte[] Raw, ImportedMailAttachment[] Attachments,
        PreparedArchiveCapture? Capture);

    private sealed record IndexOriginalInput(long Position, Guid Id, long Sequence,
        long Version, int Revision, LocalMailFolder Folder, bool Unread, bool Flagged,
        bool Missing, string Hash, byte[] Protected);

    private sealed partial record PreparedOriginal(StoredMailMessage Message, bool Incomplete);
}

/*
 * Runs an end-to-end check of the SQLite-backed store in a throwaway temp directory. It imports a
 * message, reopens the file and reads the raw MIME back. It then walks the upload queue through
 * capture, lease, read and completion, and finishes with an integrity check. Any mismatch throws
 * LocalMailStoreException, and the directory is deleted in finally whatever the outcome.
 */
namespace SelveNex.LocalStore;

internal static class LocalMailStoreSmoke
{
    internal static async Task VerifyAsync()
    {
        // A fresh N-format GUID subfolder keeps separate runs from sharing a database file.
        var directory = Path.Combine(Path.GetTempPath(), "SelveNex.Store.Smoke", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "smoke.db");
        var account = Guid.NewGuid();
        try
        {
            // Declared outside the first using block so the id remains available after that store
            // is disposed.
            Guid message;
            await using (var store = await SqliteLocalMailStore.OpenAsync(path))
            {
                await store.EnsureAccountAsync(account, "Synthetic package verification");
                var stored = await store.ImportAsync(new LocalMailImport(
                    account,
                    "smoke",
                    "one",
                    new MailTextContent("Synthetic", "sender@example.invalid", "Package verification", "Preview", "Synthetic body"),
                    RawMime: "synthetic mime"u8.ToArray()));
                message = stored.Id;
            }
            // Reopening the same path after disposal shows that the import reached the file, not
            // only the first instance.
            await using var reopened = await SqliteLocalMailStore.OpenAsync(path);
            var raw = await reopened.ReadRawMimeAsync(account, message);
            if (raw is null || !raw.AsSpan().SequenceEqual("synthetic mime"u8)) throw new LocalMailStoreException("Published local-store round trip failed.");
            var target = new ArchiveUploadTarget("synthetic-package-principal", "package-verification");
            var now = DateTimeOffset.UtcNow;
            // Leasing before any capture must return nothing, because a plain import is expected
            // not to queue upload work.
            if ((await reopened.LeasePendingAsync(account, target, now, TimeSpan.FromMinutes(1), 10)).Count != 0)
                throw new LocalMailStoreException("An ordinary import incorrectly created upload work.");
            // Captures the same account, identifiers and content again. The check below requires
            // this to resolve to the message id from the earlier import.
            var capture = await reopened.CaptureAsync(new LocalArchiveCapture(new LocalMailImport(
                account,
                "smoke",
                "one",
                new MailTextContent("Synthetic", "sender@example.invalid", "Package verification", "Preview", "Synthetic body"),
                RawMime: "synthetic mime"u8.ToArray()), target, new ArchiveSourceEvidence("revision-1", now, [], [])));
            // Single() throws unless exactly one pending upload is leased, so a missing or
            // duplicated queue entry fails here.
            var lease = (await reopened.LeasePendingAsync(account, target, now, TimeSpan.FromMinutes(1), 10)).Single();
            if (capture.Message.Id != message
                || !(await reopened.ReadUploadMimeAsync(account, target, lease.Payload.UploadId, lease.LeaseToken, now)).AsSpan().SequenceEqual("synthetic mime"u8))
                throw new LocalMailStoreException("Published upload queue round trip failed.");
            await reopened.CompleteAsync(account, target, lease.Payload.UploadId, lease.LeaseToken, new ArchiveUploadReceipt(
                lease.Payload.UploadId, target, lease.Payload.RawSha256, lease.Payload.RawLength,
                "synthetic-package-receipt", "original_retained", "pending"), now);
            // A later lease at the same time returning nothing shows that completion removed the
            // item from the pending queue.
            if ((await reopened.LeasePendingAsync(account, target, now, TimeSpan.FromMinutes(1), 10)).Count != 0)
                throw new LocalMailStoreException("Published upload completion did not persist.");
            await reopened.VerifyIntegrityAsync();
        }
        finally { Directory.Delete(directory, true); }
    }
}

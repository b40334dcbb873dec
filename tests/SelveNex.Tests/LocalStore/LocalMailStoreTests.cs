/*
 * Exercises SqliteLocalMailStore through TempStore. The tests cover opening an encrypted file and
 * refusing a different protection, importing and reimporting messages with content revisions and
 * paged listing, and versioned mutations with repeatable operation ids. They also cover an
 * integrity check over a hand-altered database and the archive upload queue's lease lifecycle.
 * Where a test disposes Store midway, it reassigns a freshly opened store so that TempStore's
 * disposal still has one to close. The journal read back from the store is the common check on
 * what each operation recorded.
 */
using Microsoft.Data.Sqlite;
using SelveNex.Archives;
using SelveNex.LocalStore;

namespace SelveNex.Tests.LocalStore;

public sealed class LocalMailStoreTests
{
    [Fact]
    public async Task OpensEncryptedStoreAndRefusesOtherKey()
    {
        await using var temp = await TempStore.OpenAsync();
        Assert.True(File.Exists(temp.Path));
        // Closing the store leaves the file free for the open attempts below.
        await temp.Store.DisposeAsync();
        // This protection has its own id and key, and opening the same file with it fails with
        // LocalMailStoreException rather than yielding a store.
        using var other = new PortableArchiveProtection(Guid.NewGuid(), "owner@example.com", new byte[32]);
        await Assert.ThrowsAsync<LocalMailStoreException>(() => SqliteLocalMailStore.OpenAsync(temp.Path, other));
        // The read-only coverage open, with the right protection, succeeds and finds no journal
        // entries for the account, as nothing has been imported yet.
        await using var coverage = await SqliteLocalMailStore.OpenReadOnlyForCoverageAsync(temp.Path, temp.Protection, default);
        Assert.Empty((await coverage.ReadJournalAsync(temp.Account)));
        // Reassigning Store gives TempStore.DisposeAsync an open store to close.
        // EnsureAccountAsync here runs for an account that already exists, under a new name.
        temp.Store = await SqliteLocalMailStore.OpenAsync(temp.Path, temp.Protection);
        await temp.Store.EnsureAccountAsync(temp.Account, "Work again");
    }

    [Fact]
    public async Task ImportsReadsAndReimportsMessages()
    {
        await using var temp = await TempStore.OpenAsync();
        var store = temp.Store;
        // The returned Id is the key every later read of this message uses.
        var plain = await store.ImportAsync(temp.Message("plain", "alice@example.com", "Plain"));
        var html = await store.ImportAsync(temp.Message("html", "bob@example.com", "Html", html: "<p>hi</p>",
            attachments: [new("a1", "notes.txt", "text/plain", "attached notes"u8.ToArray())]));
        Assert.Equal("<p>hi</p>", (await store.GetAsync(temp.Account, html.Id)).Content.Text.Html);
        Assert.Equal("attached notes"u8.ToArray(), await store.ReadAttachmentAsync(temp.Account, html.Id, "a1"));
        // The raw MIME comes back exactly as TempStore.Mime built it.
        Assert.Equal(TempStore.Mime("alice@example.com", "Plain", "hello"), await store.ReadRawMimeAsync(temp.Account, plain.Id));

        // Reimporting the same source id updates the existing message instead of adding one. The
        // Id stays, ContentRevision and Version both become 2, and revision 1 still holds the old
        // subject.
        var again = await store.ImportAsync(temp.Message("plain", "alice@example.com", "Plain, edited"));
        Assert.Equal((plain.Id, 2, 2L), (again.Id, again.ContentRevision, again.Version));
        Assert.Equal("Plain", (await store.GetContentRevisionAsync(temp.Account, plain.Id, 1)).Text.Subject);
        // The lookup by source kind and source id finds the reimported message.
        Assert.Equal(again.Id, (await store.GetBySourceAsync(temp.Account, "test", "plain", default))!.Id);
        // The batch puts B1 in Archive and B2 in Inbox, and returns one result for each.
        var batch = await store.ImportBatchAsync([temp.Message("b1", "c@example.com", "B1", folder: LocalMailFolder.Archive),
            temp.Message("b2", "d@example.com", "B2")], default);
        Assert.Equal(2, batch.Count);

        // Inbox holds B2, Html and Plain, so a limit of 2 returns B2 and Html. The cursor then
        // yields only the reimported Plain, which the reimport did not move ahead, and after that
        // there is no further cursor.
        var first = await store.ListAsync(temp.Account, LocalMailFolder.Inbox, limit: 2);
        Assert.Equal(["B2", "Html"], first.Messages.Select(m => m.Content.Text.Subject));
        var second = await store.ListAsync(temp.Account, LocalMailFolder.Inbox, first.NextBeforeSequence, 2);
        Assert.Equal(["Plain, edited"], second.Messages.Select(m => m.Content.Text.Subject));
        Assert.Null(second.NextBeforeSequence);
        // Five imports were journaled: plain twice, html, b1 and b2. The two entries for plain
        // share its message id.
        var journal = await store.ReadJournalAsync(temp.Account);
        Assert.Equal(5, journal.Count(j => j.Kind == "Imported"));
        Assert.Equal(2, journal.Count(j => j.MessageId == plain.Id));
    }

    [Fact]
    public async Task MutatesWithVersionCheckAndRepeatableOperations()
    {
        await using var temp = await TempStore.OpenAsync();
        var store = temp.Store;
        var m = await store.ImportAsync(temp.Message("m", "a@example.com", "S"));
        // Apply always sends m's current Version and replaces m with the result, so each step
        // builds on the version the previous one produced. The op argument lets a caller reuse an
        // operation id.
        async Task<StoredMailMessage> Apply(LocalMailMutationKind kind, bool value = false, Guid? op = null)
            => m = await store.MutateAsync(new(temp.Account, m.Id, m.Version, op ?? Guid.NewGuid(), kind, value));

        await Apply(LocalMailMutationKind.SetUnread, true);
        await Apply(LocalMailMutationKind.SetFlagged, true);
        Assert.True(m.IsUnread && m.IsFlagged);
        // Archive records Inbox as RestoreFolder. Delete then records Archive, so the Restore
        // below returns the message to Archive, not Inbox.
        await Apply(LocalMailMutationKind.Archive);
        Assert.Equal((LocalMailFolder.Archive, LocalMailFolder.Inbox), (m.Folder, m.RestoreFolder));
        await Apply(LocalMailMutationKind.Delete);
        Assert.Equal((LocalMailFolder.Deleted, LocalMailFolder.Archive), (m.Folder, m.RestoreFolder));
        await Apply(LocalMailMutationKind.Restore);
        Assert.Equal(LocalMailFolder.Archive, m.Folder);
        await Apply(LocalMailMutationKind.SetProviderMissing, true);
        Assert.True(m.ProviderMissing);

        // A mutation based on one version behind the current one is refused as a conflict.
        var stale = new LocalMailMutation(temp.Account, m.Id, m.Version - 1, Guid.NewGuid(), LocalMailMutationKind.SetUnread);
        await Assert.ThrowsAsync<LocalMailConflictException>(() => store.MutateAsync(stale));
        var op = Guid.NewGuid();
        var once = await Apply(LocalMailMutationKind.SetUnread, false, op);
        // The repeat reuses op with an older version, yet it is not treated as a conflict. It
        // returns the first call's version and leaves a single journal entry for that operation.
        var twice = await store.MutateAsync(new(temp.Account, m.Id, once.Version - 1, op, LocalMailMutationKind.SetUnread, false));
        Assert.Equal(once.Version, twice.Version);
        Assert.Single(await store.ReadJournalAsync(temp.Account), j => j.OperationId == op);

        // m is already read after the SetUnread false step, and the check below expects m.Version
        // + 1. So MarkRead leaves the version alone, and the folder delete repeated with the same
        // operation id counts only once.
        await store.MarkReadAsync(temp.Account, m.Id);
        var folderOp = Guid.NewGuid();
        await store.ApplyFolderDeleteAsync(temp.Account, [m.Id], folderOp, default);
        await store.ApplyFolderDeleteAsync(temp.Account, [m.Id], folderOp, default);
        var deleted = await store.GetAsync(temp.Account, m.Id);
        Assert.Equal((LocalMailFolder.Deleted, m.Version + 1), (deleted.Folder, deleted.Version));
        // Folder restore returns the message to Archive, its restore folder, and clearing the
        // follow-up flag removes the flag set earlier.
        await store.ApplyFolderRestoreAsync(temp.Account, [m.Id], Guid.NewGuid(), default);
        await store.ApplyFollowUpFlagAsync(temp.Account, [m.Id], false, Guid.NewGuid(), default);
        var restored = await store.GetAsync(temp.Account, m.Id);
        Assert.Equal((LocalMailFolder.Archive, false), (restored.Folder, restored.IsFlagged));
    }

    [Fact]
    public async Task IntegrityCheckReportsTamperedStore()
    {
        await using var temp = await TempStore.OpenAsync();
        await temp.Store.ImportAsync(temp.Message("m", "a@example.com", "S"));
        // The store passes the check before the file is altered.
        await temp.Store.VerifyIntegrityAsync();
        await temp.Store.DisposeAsync();
        // Pooling=False makes disposing this connection close the file rather than return it to a
        // pool.
        using (var db = new SqliteConnection($"Data Source={temp.Path};Pooling=False"))
        {
            db.Open();
            using var command = db.CreateCommand();
            // Foreign keys are switched off for this connection only, so SQLite accepts a journal
            // row naming a message that does not exist. The reopened store's check then reports
            // that row as a LocalMailStoreException.
            command.CommandText = "PRAGMA foreign_keys=OFF; INSERT INTO journal(account_id,message_id,operation_id,kind,message_version,at_ms,protected_receipt) VALUES('x','missing','op','Imported',1,0,x'00');";
            command.ExecuteNonQuery();
        }
        temp.Store = await SqliteLocalMailStore.OpenAsync(temp.Path, temp.Protection);
        await Assert.ThrowsAsync<LocalMailStoreException>(() => temp.Store.VerifyIntegrityAsync());
    }

    [Fact]
    public async Task ArchiveUploadQueueRunsItsStates()
    {
        await using var temp = await TempStore.OpenAsync();
        var store = temp.Store;
        var account = temp.Account;
        var target = new ArchiveUploadTarget("subject", "remote-1", new ArchiveCaptureConnection("binding-1", 1, 1));
        var now = new DateTimeOffset(2024, 6, 1, 0, 0, 0, TimeSpan.Zero);
        var evidence = new ArchiveSourceEvidence("rev-1", now, [new("f1", null!, "Inbox", "folder")], ["f1"]);
        var minute = TimeSpan.FromMinutes(1);

        var captured = await store.CaptureAsync(new(temp.Message("c1", "a@example.com", "Captured"), target, evidence));
        // Capturing the same source for the same target again reports AlreadyQueued instead of
        // adding a second entry.
        Assert.True((await store.CaptureAsync(new(temp.Message("c1", "a@example.com", "Captured"), target, evidence))).AlreadyQueued);
        // Leasing at now for one minute returns the single pending upload. Its lease token must be
        // presented by every later call on that upload.
        var lease = Assert.Single(await store.LeasePendingAsync(account, target, now, minute));
        var id = lease.Payload.UploadId;
        Assert.Equal(TempStore.Mime("a@example.com", "Captured", "hello"), await store.ReadUploadMimeAsync(account, target, id, lease.LeaseToken, now));
        await store.RenewLeaseAsync(account, target, id, lease.LeaseToken, now, minute);
        // Recording 10 accepted bytes moves the item into the uploading state.
        await store.RecordProgressAsync(account, target, id, lease.LeaseToken, 10, now);
        Assert.Equal("uploading", (await store.ReadUploadStatusAsync(account, target, now)).Items.Single().State);
        // Retry schedules the next attempt at now plus 5 minutes. Leasing at now therefore finds
        // nothing, while leasing at that later time returns the item with Attempts 2 and the 10
        // accepted bytes kept.
        await store.RetryAsync(account, target, id, lease.LeaseToken, now.AddMinutes(5), "network", now);
        Assert.Empty(await store.LeasePendingAsync(account, target, now, minute));
        lease = Assert.Single(await store.LeasePendingAsync(account, target, now.AddMinutes(5), minute));
        Assert.Equal((2, 10L), (lease.Attempts, lease.AcceptedBytes));
        // A token that is not the current lease's is refused.
        await Assert.ThrowsAsync<ArchiveUploadLeaseException>(() => store.RecordProgressAsync(account, target, id, Guid.NewGuid(), 20, now.AddMinutes(5)));
        // Block leaves the item in state blocked, and ResumeBlockedAsync makes it leasable again
        // at the later time.
        await store.BlockAsync(account, target, id, lease.LeaseToken, now.AddMinutes(5), "forbidden");
        Assert.Equal("blocked", (await store.ReadUploadSchedulingSnapshotAsync(account, target, now)).Single().State);
        await store.ResumeBlockedAsync(account, target, id, now.AddMinutes(6));
        lease = Assert.Single(await store.LeasePendingAsync(account, target, now.AddMinutes(6), minute));
        // Completion carries the leased payload's hash and length along with a receipt. The status
        // then reports original_retained with the evidence's folder name and the captured
        // message's id.
        await store.CompleteAsync(account, target, id, lease.LeaseToken, new(id, target, lease.Payload.RawSha256, lease.Payload.RawLength, "receipt-1"), now.AddMinutes(6));
        var done = (await store.ReadUploadStatusAsync(account, target, now.AddMinutes(7))).Items.Single();
        Assert.Equal(("original_retained", "Inbox", captured.Message.Id), (done.State, done.SourceFolder, done.MessageId));

        // An empty original is recorded as a size exclusion rather than queued.
        var empty = await store.ImportAsync(temp.Message("e1", "b@example.com", "Empty") with { RawMime = [] });
        // Queueing the empty message returns nothing, counts it under Inbox as
        // ArchiveCaptureSizeCounts(0, 1), and leaves it out of the capture candidates.
        var queued = await store.QueueEligibleExistingBatchAsync([new(account, empty.Id, 1, target, "test", "e1", evidence)], default);
        Assert.Empty(queued);
        Assert.Equal(new ArchiveCaptureSizeCounts(0, 1), (await store.ReadCaptureSizeExclusionsAsync(account, target, default))["Inbox"]);
        Assert.Empty((await store.ReadArchiveCaptureCandidatesAsync(account, target)).Messages);

        // After withdrawal nothing can be leased, and a new capture for this target is refused
        // with a lease exception.
        await store.WithdrawUploadsAsync(account);
        Assert.Empty(await store.LeasePendingAsync(account, target, now.AddMinutes(8), minute));
        await Assert.ThrowsAsync<ArchiveUploadLeaseException>(() => store.CaptureAsync(new(temp.Message("c2", "a@example.com", "Late"), target, evidence)));
    }
}

/*
 * Exercises the catalog's local bookkeeping for folder actions: a queued read flag, a single move
 * receipt, and a removal job split into chunks. Each test first saves headers into a fresh catalog
 * from TempCatalog, then drives the catalog through its state steps in the order a caller has to
 * follow them. Calls to ReopenAsync between steps show that pending receipts and removal jobs are
 * read back from the database rather than held in memory. The failure checks show which
 * out-of-order or repeated calls the catalog refuses.
 */
using SelveNex.Providers;
using Xunit;

namespace SelveNex.Tests.Catalog;

public sealed class FolderActionCatalogTests
{
    /// <summary>
    /// Named None so each catalog call reads as taking no cancellation.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Read_queue_marks_read_requeues_permission_failures_and_finishes()
    {
        await using var temp = await TempCatalog.OpenAsync();
        var header = TempCatalog.Header(5);
        await temp.Catalog.SaveHeadersAsync(temp.Box, [header], None, DateTimeOffset.UtcNow);
        // Marking read changes the cached header at once (Unread false) and leaves an entry for
        // UID 5 in the pending queue until FinishReadAsync runs.
        var read = await temp.Catalog.MarkDisplayedReadAsync(temp.Box, header, None, requireOriginal: false);
        Assert.False(read.Unread);
        Assert.Equal([5u], (await temp.Catalog.PendingReadAsync(temp.Box, None)).Select(r => r.Header.Uid));

        // Finishing with an error code records a failure instead of clearing it;
        // "read_flag_unavailable" is one that RequeueReadPermissionFailuresAsync puts back in the
        // queue, as the single pending entry afterwards shows.
        await temp.Catalog.FinishReadAsync(temp.Box, header, "read_flag_unavailable", None);
        Assert.True(await temp.Catalog.HasReadFailureAsync(temp.Box, None));
        await temp.Catalog.RequeueReadPermissionFailuresAsync(temp.Box, None);
        Assert.Single(await temp.Catalog.PendingReadAsync(temp.Box, None));

        // A null error finishes the entry as done, so the queue empties and the cached header
        // stays read.
        await temp.Catalog.FinishReadAsync(temp.Box, header, null, None);
        Assert.Empty(await temp.Catalog.PendingReadAsync(temp.Box, None));
        Assert.False((await temp.Catalog.HeadersAsync(temp.Box, "INBOX", null, None)).Single().Unread);
    }

    [Fact]
    public async Task A_move_receipt_survives_a_reopen_blocks_overlap_and_completes_once()
    {
        await using var temp = await TempCatalog.OpenAsync();
        var header = TempCatalog.Header(3);
        await temp.Catalog.SaveHeadersAsync(temp.Box, [header], None, DateTimeOffset.UtcNow);
        // A "Started" receipt for UID 3 in INBOX with "Trash" as destination is saved before any
        // server step, so an open receipt marks the outcome as unknown.
        var started = new FolderMoveReceipt(Guid.NewGuid(), temp.Box, "INBOX", 7, 10, [3], "Started", null, null, null, "Trash", false);
        await temp.Catalog.SaveFolderMoveReceiptAsync(started, None);
        // While the server outcome is unknown, another action on the message is refused.
        var uncertain = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            temp.Catalog.RequireNoUncertainFolderMoveAsync(temp.Box, header, None));
        Assert.Equal("action_uncertain", uncertain.Code);
        // A second receipt under a new operation id for the same message is refused while the
        // first is still open.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => temp.Catalog.SaveFolderMoveReceiptAsync(
            started with { Operation = Guid.NewGuid() }, None));

        // The applied result maps source UID 3 to UID 40 in "Trash".
        var applied = started with
        {
            State = "ServerApplied", AppliedAt = DateTimeOffset.UtcNow,
            Result = new FolderMoveResult("Trash", 9, new() { [3] = 40 }, null)
        };
        await temp.Catalog.SaveFolderMoveReceiptAsync(applied, None);
        // After reopening, the ServerApplied receipt still comes back as pending and keeps its
        // operation id.
        await temp.ReopenAsync();
        var pending = Assert.Single(await temp.Catalog.PendingFolderMoveReceiptsAsync(temp.Box, None));
        Assert.Equal(applied.Operation, pending.Operation);
        await temp.Catalog.CompleteFolderMoveReceiptAsync(pending, None);
        Assert.Empty(await temp.Catalog.PendingFolderMoveReceiptsAsync(temp.Box, None));
        // Completing the same receipt a second time throws, so its local effect cannot be applied
        // twice.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => temp.Catalog.CompleteFolderMoveReceiptAsync(pending, None));
    }

    [Fact]
    public async Task A_removal_job_is_admitted_in_chunks_hides_its_messages_and_advances_per_confirmed_chunk()
    {
        await using var temp = await TempCatalog.OpenAsync();
        // UIDs 1 and 3 are unread and UID 2 is read, which is where the expected
        // DestinationUnreadCount of 2 comes from.
        var headers = new[] { TempCatalog.Header(1), TempCatalog.Header(2, unread: false), TempCatalog.Header(3) };
        await temp.Catalog.SaveHeadersAsync(temp.Box, headers, None, DateTimeOffset.UtcNow);
        var snapshot = new LocalFolderHeaderSnapshot(temp.Box, "INBOX", 7, 4, DateTimeOffset.UtcNow, headers);
        var review = new FolderRemovalReview(Guid.NewGuid(), temp.Box, "INBOX", MailMessageAction.Delete, 3, true);
        // A command batch of 2 over three UIDs gives 2 chunks, the last holding one UID.
        var job = await temp.Catalog.AdmitFolderRemovalAsync(review, snapshot, "Trash", None, commandBatch: 2);
        Assert.Equal((2, 0, "Queued", 2), (job.Chunks, job.NextChunk, job.State, job.DestinationUnreadCount));
        // Admission hides the messages from the INBOX listing before any chunk has been sent to
        // the server.
        Assert.Empty(await temp.Catalog.HeadersAsync(temp.Box, "INBOX", null, None));
        // The same messages are not queued twice.
        Assert.Empty(await temp.Catalog.AdmitRemovalScopeAsync(review, snapshot, "Trash", None, 2, false, []));

        await temp.ReopenAsync();
        job = Assert.Single(await temp.Catalog.FolderRemovalsAsync(temp.Box, None));
        // Each chunk takes its own receipt id from the job and passes through Started,
        // ServerApplied with every UID mapped to UID + 100, and completion; the receipt carries
        // the job's operation and chunk index, which lets completion advance the job.
        for (int i = 0; i < job.Chunks; i++)
        {
            var chunk = await temp.Catalog.FolderRemovalChunkAsync(job, i, None);
            var receipt = new FolderMoveReceipt(chunk.Receipt, temp.Box, "INBOX", 7, 4, chunk.Uids, "Started", null, null,
                null, "Trash", false, job.Operation, i);
            await temp.Catalog.SaveFolderMoveReceiptAsync(receipt, None);
            receipt = receipt with
            {
                State = "ServerApplied", AppliedAt = DateTimeOffset.UtcNow,
                Result = new FolderMoveResult("Trash", 9, chunk.Uids.ToDictionary(u => u, u => u + 100), null)
            };
            await temp.Catalog.SaveFolderMoveReceiptAsync(receipt, None);
            await temp.Catalog.CompleteFolderMoveReceiptAsync(receipt, None);
        }
        job = Assert.Single(await temp.Catalog.FolderRemovalsAsync(temp.Box, None));
        // Once both chunks are confirmed, NextChunk equals Chunks (2) and the job reads Completed.
        Assert.Equal((2, "Completed"), (job.NextChunk, job.State));
        Assert.Empty(await temp.Catalog.HeadersAsync(temp.Box, "INBOX", null, None));
    }
}

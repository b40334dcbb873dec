/*
 * Covers the catalog stores that keep work across sessions: drafts with their payloads and notes,
 * the outgoing queue, rules and their jobs, search checkpoints and preferences, POP3 UID mapping,
 * the read-only coverage opener, and mailbox download passes. Writes pass the revision or state
 * they expect, and the tests check that a write built on a stale revision or a wrong starting
 * state throws. The POP3 test maps server ids to UIDs in two inventory passes to show an id keeps
 * its UID. One test closes the catalog and changes the database's user_version to show the opener
 * rejects other formats.
 */
using SelveNex.Providers;
using SelveNex.Rules;
using Xunit;

namespace SelveNex.Tests.Catalog;

public sealed class StoredWorkCatalogTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Draft info starting at revision 0 in state "Draft"; each test call reuses the same id.
    /// </summary>
    private static MailDraftInfo Draft(string id) =>
        new(id, 0, "Plan", "fp-1", "Draft", "<m1@selvenex.test>", DateTimeOffset.UtcNow);

    [Fact]
    public async Task Drafts_save_with_revisions_queue_into_the_outbox_and_keep_their_payload()
    {
        await using var temp = await TempCatalog.OpenAsync();
        // A 700 KiB random payload, compared byte for byte after it is read back.
        var payload = new byte[700 * 1024];
        Random.Shared.NextBytes(payload);
        // The first save passes no expected revision and comes back at revision 1.
        var saved = await temp.Catalog.SaveDraftAsync(temp.Box, Draft("d1"), null, payload, None);
        Assert.Equal(1, saved.Revision);
        // A second writer holding no revision (or an old one) is refused.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => temp.Catalog.SaveDraftAsync(temp.Box, Draft("d1"), null, payload, None));
        // Passing the current revision 1 succeeds and raises it to 2.
        saved = await temp.Catalog.SaveDraftAsync(temp.Box, Draft("d1"), 1, payload, None);
        Assert.Equal(2, saved.Revision);
        Assert.Equal(payload, await temp.Catalog.ReadPayloadAsync(temp.Box, "draft", "d1", None));
        Assert.Single(await temp.Catalog.DraftsAsync(temp.Box, None));

        // Notes carry their own revision, starting from 0 apart from the draft's.
        var note = await temp.Catalog.SaveDraftNotesAsync(temp.Box, "d1", "Call Ana first", 0, None);
        Assert.Equal("Call Ana first", (await temp.Catalog.ReadDraftNotesAsync(temp.Box, "d1", None)).Text);
        // Saving again from revision 0 after that save fails; any exception type is accepted here.
        await Assert.ThrowsAnyAsync<Exception>(() => temp.Catalog.SaveDraftNotesAsync(temp.Box, "d1", "stale", 0, None));

        var outgoing = new byte[] { 1, 2, 3 };
        // Moving from Draft to Queued stores the outgoing bytes under the "outgoing" kind, next to
        // the "draft" payload.
        await temp.Catalog.ChangeDraftStateAsync(temp.Box, "d1", "Draft", "Queued", outgoing, null, None);
        Assert.Equal(["d1"], (await temp.Catalog.OutgoingDraftsAsync(temp.Box, None)).Select(d => d.Id));
        Assert.Equal(outgoing, await temp.Catalog.ReadPayloadAsync(temp.Box, "outgoing", "d1", None));
        // Only the outgoing server's retry notice may put a send back into the queue.
        await temp.Catalog.ChangeDraftStateAsync(temp.Box, "d1", "Queued", "Sending", null, null, None);
        // The reason "later" is not accepted for a move from Sending back to Queued, so the draft
        // stays in Sending for the next step.
        await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            temp.Catalog.ChangeDraftStateAsync(temp.Box, "d1", "Sending", "Queued", null, "later", None));
        // Once Sent, the draft leaves the outgoing queue and its notes read back as empty text.
        await temp.Catalog.ChangeDraftStateAsync(temp.Box, "d1", "Sending", "Sent", null, "Sent", None);
        Assert.Empty(await temp.Catalog.OutgoingDraftsAsync(temp.Box, None));
        Assert.Equal("", (await temp.Catalog.ReadDraftNotesAsync(temp.Box, "d1", None)).Text);
        Assert.True(note.Revision > 0);
    }

    [Fact]
    public async Task Rules_are_saved_and_their_jobs_queued_started_retried_and_finished()
    {
        await using var temp = await TempCatalog.OpenAsync();
        // A new rule at revision 0 that marks INBOX messages read when the subject contains
        // "Newsletter".
        var rule = new MailRule(Guid.NewGuid(), 0, "Read newsletters", temp.Box.Id, temp.Box.ConnectionId, "INBOX",
            MailRuleTrigger.AfterVisitAndLeave, MailRuleAction.MarkRead, true, SubjectContains: "Newsletter");
        // Saving with expected revision 0 creates the rule at revision 1.
        rule = await temp.Catalog.SaveRuleAsync(temp.Box, rule, 0, None);
        Assert.Equal(1, rule.Revision);
        Assert.Single(await temp.Catalog.RulesAsync(temp.Box, None));
        // A copy sent with expected revision 0 is refused because the stored rule is already at 1.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => temp.Catalog.SaveRuleAsync(temp.Box, rule with { Revision = 0 }, 0, None));

        // The job is tied to the rule's current revision, covers UIDs 3 and 4, and was due a
        // minute ago.
        var job = new MailRuleJob(Guid.NewGuid(), rule.Id, rule.Revision, temp.Box.Id, temp.Box.ConnectionId, "INBOX", 7, 10,
            [3, 4], MailRuleAction.MarkRead, DateTimeOffset.UtcNow.AddMinutes(-1));
        await temp.Catalog.QueueRuleJobsAsync(temp.Box, rule, [job], None);
        Assert.True(await temp.Catalog.HasPendingRuleJobsAsync(temp.Box, rule.Id, None));
        // Asking with the current time returns the job because its due time has passed.
        var due = Assert.Single(await temp.Catalog.DueRuleJobsAsync(temp.Box, DateTimeOffset.UtcNow, None));
        // The result is nullable, so the test asserts a started job came back.
        var started = await temp.Catalog.StartRuleJobAsync(temp.Box, due, None);
        Assert.NotNull(started);
        // A retry due in the past counts one attempt and can be started again right away.
        var retried = await temp.Catalog.RetryRuleJobAsync(temp.Box, started!, DateTimeOffset.UtcNow.AddMinutes(-1), "connection_failed", None);
        Assert.Equal(1, retried.Attempts);
        started = await temp.Catalog.StartRuleJobAsync(temp.Box, retried, None);
        // Finishing as Completed leaves no pending job for the rule and one activity entry.
        await temp.Catalog.FinishRuleJobAsync(temp.Box, started!, "Completed", 2, 0, null, None);
        Assert.False(await temp.Catalog.HasPendingRuleJobsAsync(temp.Box, rule.Id, None));
        Assert.Single(await temp.Catalog.RuleActivityAsync(temp.Box, None));

        // Deleting also takes the current revision.
        await temp.Catalog.DeleteRuleAsync(temp.Box, rule.Id, rule.Revision, None);
        Assert.Empty(await temp.Catalog.RulesAsync(temp.Box, None));
    }

    [Fact]
    public async Task Search_checkpoints_and_preference_are_kept_per_mailbox()
    {
        await using var temp = await TempCatalog.OpenAsync();
        // A fixed instant so the value read back compares exactly.
        var at = new DateTimeOffset(2024, 6, 1, 8, 0, 0, TimeSpan.Zero);
        await temp.Catalog.SaveSearchMailboxCheckpointAsync(temp.Box, at, None);
        Assert.Equal(at, (await temp.Catalog.SearchMailboxCheckpointAsync(temp.Box, None)).CheckedAt);
        var preference = await temp.Catalog.SearchIndexPreferenceAsync(temp.Box, None);
        // Only CleanupPending changes on a copy of the stored preference.
        await temp.Catalog.SaveSearchPreferenceAsync(temp.Box, preference with { CleanupPending = true }, None);
        Assert.True((await temp.Catalog.SearchIndexPreferenceAsync(temp.Box, None)).CleanupPending);
    }

    [Fact]
    public async Task Pop3_items_are_mapped_to_stable_uids_and_keep_their_local_state()
    {
        await using var temp = await TempCatalog.OpenAsync();
        // A second mailbox with new ids and its own address, connected with INBOX only.
        var box = temp.Box with { Id = Guid.NewGuid(), ConnectionId = Guid.NewGuid(), Address = "pop@example.com" };
        await temp.Catalog.SaveConnectionAsync(box, TempCatalog.Folders("INBOX"), None);
        // The folder identity supplies the epoch that the item headers must carry.
        var identity = await temp.Catalog.RemoteFolderAsync(box, "INBOX", "pop3:INBOX", None);
        // Each item has UID 0 and its server id as its subject, so the catalog picks the UID and
        // results can be matched back by subject.
        RemoteMailItem Item(string id) => new(id, "", TempCatalog.Header(0, folder: "INBOX", epoch: identity.Epoch) with { Subject = id });
        var first = await temp.Catalog.MapRemoteItemsAsync(box, "INBOX", identity, [Item("uidl-a"), Item("uidl-b")], None);
        // Closing the first inventory and rereading the identity comes before the second pass.
        await temp.Catalog.FinishRemoteInventoryAsync(box, "INBOX", identity.Epoch, None);
        identity = await temp.Catalog.RemoteFolderAsync(box, "INBOX", "pop3:INBOX", None);
        var again = await temp.Catalog.MapRemoteItemsAsync(box, "INBOX", identity, [Item("uidl-b"), Item("uidl-c")], None);
        // "uidl-b" keeps its UID across both passes.
        Assert.Equal(first.Single(h => h.Subject == "uidl-b").Uid, again.Single(h => h.Subject == "uidl-b").Uid);
        // Ids a, b and c give three distinct UIDs in all: b's is reused and c gets a new one.
        Assert.Equal(3, again.Select(h => h.Uid).Union(first.Select(h => h.Uid)).Distinct().Count());

        var b = again.Single(h => h.Subject == "uidl-b");
        Assert.Equal("uidl-b", (await temp.Catalog.RemoteItemAsync(box, b, None)).Id);
        // The call leaves the message read and flagged, as the header check that follows confirms.
        var read = await temp.Catalog.SetPop3StateAsync(box, b, false, true, null!, false, None);
        Assert.False(read.Unread);
        Assert.Contains(await temp.Catalog.Pop3FolderHeadersAsync(box, "INBOX", None), h => h.Uid == b.Uid && !h.Unread && h.Flagged);
    }

    [Fact]
    public async Task The_coverage_reader_opens_only_an_existing_catalog_of_this_format()
    {
        await using var temp = await TempCatalog.OpenAsync();
        await temp.Catalog.SaveHeadersAsync(temp.Box, [TempCatalog.Header(1)], None, DateTimeOffset.UtcNow);
        // The read-only reader on the existing folder sees the saved header.
        await using (var reader = await ProviderMailboxCatalog.OpenReadOnlyForCoverageAsync(temp.Root, temp.Protection, None))
            Assert.Single(await reader.HeadersAsync(temp.Box, "INBOX", null, None));
        // A folder with no catalog fails with "catalog_missing" instead of creating one.
        var missing = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            ProviderMailboxCatalog.OpenReadOnlyForCoverageAsync(temp.Root + "-none", temp.Protection, None));
        Assert.Equal("catalog_missing", missing.Code);
        await temp.Catalog.DisposeAsync();
        temp.Catalog = null!;
        // Pooling=False so closing the connection really releases the file before it is reopened.
        await using (var db = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(temp.Root, "provider-catalog.db") + ";Pooling=False"))
        {
            db.Open();
            using var command = db.CreateCommand();
            // Sets SQLite's user_version header field to 2, which the opener then rejects with
            // "catalog_format".
            command.CommandText = "PRAGMA user_version=2;";
            command.ExecuteNonQuery();
        }
        var format = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            ProviderMailboxCatalog.OpenAsync(temp.Root, temp.Protection, None));
        Assert.Equal("catalog_format", format.Code);
    }

    [Fact]
    public async Task A_mailbox_download_pass_plans_its_folders_inbox_first_and_ends_on_cancel()
    {
        await using var temp = await TempCatalog.OpenAsync();
        var folders = TempCatalog.Folders("Trash", "Archive", "INBOX");
        // Folders are given as Trash, Archive, INBOX.
        var pass = await temp.Catalog.CreateMailboxRetentionAsync(temp.Box, folders, None);
        // The pass lists INBOX first, then Archive and Trash.
        Assert.Equal(["INBOX", "Archive", "Trash"], (await temp.Catalog.MailboxCoverageAsync(temp.Box, pass.Id, 0, None)).Select(f => f.Folder));
        // A second pass is refused while one is still open.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => temp.Catalog.CreateMailboxRetentionAsync(temp.Box, folders, None));
        // The inventory lists only INBOX and Trash, the folders saved for this mailbox; Archive
        // was never saved.
        Assert.Equal(["INBOX", "Trash"], (await temp.Catalog.DownloadInventoryAsync(temp.Box, None)).Folders.Select(f => f.Path));

        // Ending the pass as cancelled sets both Ended and Cancelled; pass still holds the old
        // revision afterwards.
        var ended = await temp.Catalog.UpdateMailboxRetentionAsync(temp.Box, pass, "cancelled", "clean", true, None);
        Assert.True(ended.Ended && ended.Cancelled);
        // A writer holding the stale revision is refused.
        await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            temp.Catalog.UpdateMailboxRetentionAsync(temp.Box, pass, "cancelled", "clean", true, None));
        // Once the first pass has ended, a new pass can be created.
        Assert.NotNull(await temp.Catalog.CreateMailboxRetentionAsync(temp.Box, folders, None));
    }
}

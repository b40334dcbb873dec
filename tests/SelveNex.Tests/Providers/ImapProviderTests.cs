/*
 * Integration tests of the IMAP provider built from the MailServers helpers against dovecot, each
 * under its own user so the tests do not share mailbox state. A raw IMAP client seeds folders and
 * reads back flags and counts, while the provider returned by ConnectAsync performs the operations
 * under test. The tests cover folder listing and sign-in failure, header paging and retention
 * reads, per-message and per-folder actions, and duplicate sent copies.
 */
using MailKit;
using MimeKit;
using SelveNex.Providers;
using static SelveNex.Tests.Providers.MailServers;

namespace SelveNex.Tests.Providers;

/// <summary>
/// The IMAP provider as the factory builds it (WorkMailResponsiveProvider over WorkMailImapProvider)
/// against dovecot. Each test has its own user.
/// </summary>
public sealed class ImapProviderTests
{
    /// <summary>
    /// Shorthand for CancellationToken.None.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task CustomAndWorkMailMailboxesListFoldersWithUnreadCountsAndRejectAWrongPassword()
    {
        // ConnectAsync takes either a custom connection's selector or a WorkMail region string and
        // returns the provider with its folder list.
        var (custom, folders) = await ConnectAsync(Custom("ada").Selector(), "ada", "ada-imap-pass");
        await using (custom)
        {
            // Paths are sorted ordinally, so the check does not depend on the order the server
            // lists folders in.
            Assert.Equal(["Archive", "Drafts", "INBOX", "Junk", "Sent", "Trash"], folders.Select(f => f.Path).Order(StringComparer.Ordinal));
            Assert.All(folders, f => Assert.NotNull(f.UnreadCount));
        }
        // The WorkMail region's fixed host resolves to loopback (setup.sh).
        var (workMail, hosted) = await ConnectAsync("eu-west-1", "ada", "ada-imap-pass");
        await using (workMail) Assert.Contains(hosted, f => f.Path == "INBOX" && f.CanOpen);

        // A wrong password comes back as a ProviderMailboxException with code
        // authentication_failed.
        var wrong = await Assert.ThrowsAsync<ProviderMailboxException>(() => ConnectAsync(Custom("ada").Selector(), "ada", "not-the-password"));
        Assert.Equal("authentication_failed", wrong.Code);
    }

    [Fact]
    public async Task HeadersPageNewestFirstAndOriginalsRetentionAndSnapshotsReadTheWholeFolder()
    {
        using var raw = await RawAsync("ron", "ron-read-pass");
        // Seeds 55 messages with subjects r0 to r54 into a folder whose path SeedAsync returns.
        var folder = await SeedAsync(raw, "ron", "r", 55);
        var (provider, _) = await ConnectAsync(Custom("ron").Selector(), "ron", "ron-read-pass");
        await using var _ = provider;

        var first = await provider.ReadPageAsync(folder, null, None);
        Assert.Equal(55, first.ObservedCount);
        // The first page holds the 50 newest messages: Range(5, 50) is 5 to 54, reversed to r54
        // down to r5.
        Assert.Equal(Enumerable.Range(5, 50).Reverse().Select(i => "r" + i), first.Items.Select(h => h.Subject));
        // The next page holds the remaining five, and its null Next marks the end.
        var second = await provider.ReadPageAsync(folder, first.Next!, None);
        Assert.Equal(["r4", "r3", "r2", "r1", "r0"], second.Items.Select(h => h.Subject));
        Assert.Null(second.Next);

        // first.Items[0] is the newest message, r54.
        var original = await provider.ReadOriginalAsync(first.Items[0], None);
        Assert.Equal("r54", MimeMessage.Load(new MemoryStream(original)).Subject);
        // The batch is keyed by uid. The last header on the second page is the oldest message, r0.
        var batch = await provider.ReadOriginalBatchAsync(second.Items, None);
        Assert.Equal(second.Items.Select(h => h.Uid).Order(), batch.Keys.Order());
        Assert.Equal("r0", MimeMessage.Load(new MemoryStream(batch[second.Items[^1].Uid])).Subject);

        // Retention pages run oldest first. The first page is not finished, and the two pages
        // together give r0 through r54 in order.
        var retention = await provider.ReadRetentionPageAsync(folder, null, None);
        Assert.False(retention.Finished);
        var rest = await provider.ReadRetentionPageAsync(folder, retention.Cursor, None);
        Assert.True(rest.Finished);
        Assert.Equal(Enumerable.Range(0, 55).Select(i => "r" + i), retention.Items.Concat(rest.Items).Select(h => h.Subject));

        var snapshot = await provider.BeginHeaderSnapshotAsync(folder, None);
        Assert.Equal(55, snapshot.Uids.Count);
        // The first three snapshot uids read back as r0 to r2, so the snapshot's uids run oldest
        // first.
        var headers = await provider.ReadHeaderSnapshotBatchAsync(snapshot, snapshot.Uids.Take(3).ToArray(), None);
        Assert.Equal(["r0", "r1", "r2"], headers.Select(h => h.Subject));
        var unread = await provider.BeginUnreadHeaderSnapshotAsync(folder, None);
        Assert.True(unread.UnreadOnly);
        // Equal uid lists mean every seeded message still counts as unread at this point.
        Assert.Equal(snapshot.Uids, unread.Uids);
    }

    [Fact]
    public async Task ActionsOnOneMessageChangeItsFlagsAndFolderOnTheServer()
    {
        using var raw = await RawAsync("act", "act-act-pass");
        var folder = await SeedAsync(raw, "act", "a", 4);
        // Seeding zero messages gives an empty folder to move into.
        var elsewhere = await SeedAsync(raw, "act", "other", 0);
        var (provider, _) = await ConnectAsync(Custom("act").Selector(), "act", "act-act-pass");
        await using var _ = provider;
        var page = (await provider.ReadPageAsync(folder, null, None)).Items.ToDictionary(h => h.Subject);
        var ids = new Dictionary<string, string>();
        // Message-Ids are recorded per subject, because FlagsAsync finds messages by Message-Id in
        // any folder, where uids would differ.
        foreach (var (subject, header) in page)
            ids[subject] = MimeMessage.Load(new MemoryStream(await provider.ReadOriginalAsync(header, None))).MessageId;

        var target = page["a0"];
        await provider.ExecuteAsync(target, MailMessageAction.MarkRead, null, None);
        await provider.ExecuteAsync(target, MailMessageAction.Flag, null, None);
        // Single also shows that only one copy exists in the folder.
        Assert.Equal(MessageFlags.Seen | MessageFlags.Flagged, (await FlagsAsync(raw, folder, ids["a0"])).Single());
        await provider.ExecuteAsync(target, MailMessageAction.MarkUnread, null, None);
        await provider.ExecuteAsync(target, MailMessageAction.Unflag, null, None);
        Assert.Equal(MessageFlags.None, (await FlagsAsync(raw, folder, ids["a0"])).Single());

        // Each action is paired with its expected destination. Only Move takes an explicit target;
        // Delete, Junk and Archive resolve Trash, Junk and Archive themselves.
        foreach (var (subject, action, destination) in new[] { ("a0", MailMessageAction.Move, elsewhere),
            ("a1", MailMessageAction.Delete, "Trash"), ("a2", MailMessageAction.Junk, "Junk"), ("a3", MailMessageAction.Archive, "Archive") })
        {
            var result = await provider.ExecuteAsync(page[subject], action, action == MailMessageAction.Move ? elsewhere : null, None);
            Assert.Equal(destination, result.Destination);
            // Exactly one copy sits in the destination and none is left in the source.
            Assert.Single(await FlagsAsync(raw, destination, ids[subject]));
            Assert.Empty(await FlagsAsync(raw, folder, ids[subject]));
        }
    }

    [Fact]
    public async Task FolderActionsMarkAllMoveToTrashEmptyTrashAndDeleteTheFolder()
    {
        using var raw = await RawAsync("fay", "fay-folder-pass");
        var folder = await SeedAsync(raw, "fay", "f", 3);
        var (provider, _) = await ConnectAsync(Custom("fay").Selector(), "fay", "fay-folder-pass");
        await using var _ = provider;

        var read = await provider.PrepareFolderActionAsync(folder, MailMessageAction.MarkRead, None);
        Assert.Equal(3, read.Uids.Length);
        // The boolean is the unread state to set: false brings the unread count to 0, and true
        // below restores all 3.
        await provider.SetFolderReadBatchAsync(read, read.Uids, false, None);
        Assert.Equal(0, (await provider.ReadFolderUnreadAsync(folder, None))!.Unread);
        var unread = await provider.PrepareFolderActionAsync(folder, MailMessageAction.MarkUnread, None);
        await provider.SetFolderReadBatchAsync(unread, unread.Uids, true, None);
        Assert.Equal(3, (await provider.ReadFolderUnreadAsync(folder, None))!.Unread);

        var delete = await provider.PrepareFolderActionAsync(folder, MailMessageAction.Delete, None);
        Assert.Equal("Trash", delete.TrashFolder);
        var moved = await provider.MoveFolderBatchToTrashAsync(delete, delete.Uids, None);
        Assert.Equal("Trash", moved.Destination);
        Assert.Equal(3, moved.DestinationUids.Count);
        Assert.Equal(0, await CountAsync(raw, folder));

        var trash = await provider.PrepareFolderActionAsync("Trash", MailMessageAction.EmptyFolder, None);
        // Trash may hold messages from other tests, so one batch is capped at 2000 uids, and the
        // remaining count is checked against that cap.
        var batch = trash with { Uids = trash.Uids.Take(2000).ToArray() };
        Assert.Equal(batch.Uids, (await provider.InspectPurgeBatchAsync(batch, None))!.ExistingUids);
        await provider.EmptyFolderBatchAsync(batch, batch.Uids, None);
        Assert.Equal(trash.Uids.Length - batch.Uids.Length, await CountAsync(raw, "Trash"));
        // Observing the emptied Trash is only asserted when the batch covered all of Trash.
        if (trash.Uids.Length <= 2000) Assert.NotNull(await provider.ObserveEmptyTrashAsync("Trash", None));
        // Reusing the delete plan, whose messages have already moved, fails with
        // ProviderMailboxException.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => provider.EmptyFolderBatchAsync(delete, delete.Uids, None));

        // Trash itself cannot be deleted and is refused with folder_delete_protected.
        Assert.Equal("folder_delete_protected", (await Assert.ThrowsAsync<ProviderMailboxException>(
            () => provider.ReviewFolderDeletionAsync("Trash", None))).Code);
        var review = await provider.ReviewFolderDeletionAsync(folder, None);
        await provider.DeleteFolderAsync(review, None);
        Assert.DoesNotContain(await provider.ReadFoldersAsync(None), f => f.Path == folder);
    }

    [Fact]
    public async Task SavingASentCopyTwiceWithTheSameMessageIdKeepsOneCopy()
    {
        var (provider, _) = await ConnectAsync(Custom("sid").Selector(), "sid", "sid-sent-pass");
        await using var _ = provider;
        var message = Message("sid", "rex", "sent copy");
        // The same message, with the same Message-Id, is appended twice, but Sent ends up with one
        // copy flagged Seen.
        await provider.AppendSentAsync(Mime(message), None);
        await provider.AppendSentAsync(Mime(message), None);
        using var raw = await RawAsync("sid", "sid-sent-pass");
        Assert.Equal(MessageFlags.Seen, (await FlagsAsync(raw, "Sent", message.MessageId)).Single());
    }
}

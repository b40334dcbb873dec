/*
 * Runs each mailbox operation of the Exchange transport against a local EWS endpoint. The
 * operations are connecting and listing folders, reading pages, flags and stored MIME,
 * single-message actions, batch read and delete, appending a sent copy, and folder deletion. Mail
 * is placed through DeliverAsync, a basic-authenticated POST outside the transport. Each test then
 * connects, indexes folders by path and disposes the transport at the end. Messages are passed
 * back as RemoteIdEntry values built from an item that was read, so after a move the test must
 * reread the message to get an entry that still names it.
 */
using System.Net.Http.Headers;
using System.Text;
using MimeKit;
using SelveNex.Providers;
using static SelveNex.Tests.Providers.MailServers;

namespace SelveNex.Tests.Exchange;

/// <summary>
/// A custom Exchange mailbox's transport as WorkMailProviderFactory builds it (ExchangeMailboxTransport
/// over the parsed selector) against the EWS stand-in at https://localhost/EWS/Exchange.asmx. Each test
/// has its own user or its own folder, so earlier runs' mail does not matter.
/// </summary>
public sealed class ExchangeTransportTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// The connection is turned into its selector string and parsed back, so the transport gets
    /// settings in parsed form. Parse's result is taken as non-null.
    /// </summary>
    private static CustomMailConnection Settings(string user) => CustomMailConnection.Parse(
        new CustomMailConnection(CustomMailProtocol.Exchange, "https://localhost:443/EWS/Exchange.asmx", 443,
            MailTlsMode.SslOnConnect, Address(user), "localhost", 587, MailTlsMode.StartTls, Address(user)).Selector())!;

    private static async Task<(ExchangeMailboxTransport Transport, Dictionary<string, RemoteMailFolder> Folders)> ConnectAsync(
        string user, string password)
    {
        // A new transport is built per call and connected with the user's address and password.
        var transport = new ExchangeMailboxTransport(Settings(user));
        await transport.ConnectAsync(Address(user), Secret(password), None);
        // Folders are keyed by path; ToDictionary would throw if two folders shared one.
        return (transport, (await transport.ReadFoldersAsync(None)).ToDictionary(f => f.Path));
    }

    /// <summary>Mail arriving in a folder (a well-known id, or a top-level folder made on first use).</summary>
    internal static async Task DeliverAsync(string user, string password, string folder, string subject)
    {
        // The message's MIME is posted with the receiving mailbox's own credentials, and the
        // folder name is escaped into the query.
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post,
            "https://localhost/EWS/test/deliver?folder=" + Uri.EscapeDataString(folder)) { Content = new ByteArrayContent(Mime(Message("rex", user, subject))) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(Address(user) + ":" + password)));
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Reads the whole folder and returns the one item with that subject, or null. A repeated
    /// subject would make SingleOrDefault throw, which is why each subject carries a GUID.
    /// </summary>
    private static async Task<RemoteMailItem?> FindAsync(ExchangeMailboxTransport transport, RemoteMailFolder folder, string subject) =>
        (await transport.ReadItemsAsync(folder, None)).SingleOrDefault(i => i.Header.Subject == subject);

    /// <summary>
    /// An item without an initial UID gets 1. The change key read with the item travels in the
    /// entry.
    /// </summary>
    private static RemoteIdEntry Entry(RemoteMailItem item) => new(item.Id, item.InitialUid ?? 1, item.ChangeKey, item.Header);

    [Fact]
    public async Task ConnectListsTheFoldersWithRolesAndUnreadCountsAndRefusesAWrongPassword()
    {
        // One unread message is delivered first, so the unread checks below cannot pass at zero.
        await DeliverAsync("eve", "eve-exchange-pass", "inbox", "hello-" + Guid.NewGuid().ToString("N"));
        var (transport, folders) = await ConnectAsync("eve", "eve-exchange-pass");
        await using var _ = transport;
        Assert.True(transport.IsConnected);
        // Subset allows extra folders left by other tests while requiring the well-known ones.
        Assert.Subset(folders.Keys.ToHashSet(), new[] { "Inbox", "Drafts", "Sent Items", "Deleted Items", "Junk Email", "Archive", "Calendar" }.ToHashSet());
        // Exactly five folders carry a role; Archive and Calendar carry none.
        Assert.Equal(["drafts", "inbox", "junk", "sent", "trash"], folders.Values.Where(f => f.Role != null).Select(f => f.Role!).Order());
        // The calendar folder is listed but cannot be opened as a mail folder.
        Assert.False(folders["Calendar"].CanOpen);
        var inbox = folders["Inbox"];
        var unread = (await transport.ReadItemsAsync(inbox, None)).Count(i => i.Header.Unread);
        Assert.True(unread >= 1);
        // The folder's own unread count, the count of unread items read, and the separate unread
        // query must all agree.
        Assert.Equal(unread, inbox.Unread);
        Assert.Equal(unread, await transport.ReadUnreadAsync(inbox, None));

        // A separate transport tries the wrong password; it must report authentication_failed and
        // stay disconnected.
        var wrong = new ExchangeMailboxTransport(Settings("eve"));
        var refused = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            wrong.ConnectAsync(Address("eve"), Secret("not-the-password"), None));
        Assert.Equal("authentication_failed", refused.Code);
        Assert.False(wrong.IsConnected);
    }

    [Fact]
    public async Task APageComesNewestFirstWithTheFolderTotalAndAnOriginalIsTheStoredMime()
    {
        // A unique name gives the test a folder that delivery creates, holding only these three
        // messages.
        var name = "read-" + Guid.NewGuid().ToString("N")[..8];
        for (var i = 0; i < 3; i++) await DeliverAsync("eve", "eve-exchange-pass", name, name + "-" + i);
        var (transport, folders) = await ConnectAsync("eve", "eve-exchange-pass");
        await using var _ = transport;
        var folder = folders[name];

        var page = await transport.ReadPreviewAsync(folder, None);
        Assert.Equal(3, page.ObservedCount);
        // Newest first: the last delivered message leads, and the initial UIDs count down from 3
        // to 1.
        Assert.Equal([name + "-2", name + "-1", name + "-0"], page.Items.Select(i => i.Header.Subject));
        Assert.Equal([3u, 2u, 1u], page.Items.Select(i => i.InitialUid!.Value));
        Assert.All(page.Items, i => Assert.Equal(Address("rex"), i.Header.Address));

        var all = await transport.ReadItemsAsync(folder, None);
        // The full read returns the same ids as the preview page, compared after sorting.
        Assert.Equal(page.Items.Select(i => i.Id).Order(), all.Select(i => i.Id).Order());
        // All three delivered messages show as unread in the flags map.
        Assert.Equal(3, (await transport.ReadInboxFlagsAsync(folder, None)).Values.Count(unread => unread));

        var original = await transport.ReadOriginalAsync(Entry(page.Items[0]), None);
        // The stored MIME's length matches the size in the header, and parsing it gives back the
        // subject.
        Assert.Equal(page.Items[0].Header.Size, (uint)original.Length);
        Assert.Equal(name + "-2", MimeMessage.Load(new MemoryStream(original)).Subject);
    }

    [Fact]
    public async Task ActionsOnOneMessageChangeItsStateAndFolderOnTheServer()
    {
        var subject = "act-" + Guid.NewGuid().ToString("N");
        await DeliverAsync("max", "max-exchange-pass", "inbox", subject);
        var (transport, folders) = await ConnectAsync("max", "max-exchange-pass");
        await using var _ = transport;
        // Returns the one folder with the given role, and throws if there is none or several.
        RemoteMailFolder Role(string role) => folders.Values.Single(f => f.Role == role);
        var item = (await FindAsync(transport, folders["Inbox"], subject))!;
        Assert.True(item.Header.Unread);

        // MarkRead and Flag take no target folder.
        await transport.ExecuteAsync(Entry(item), MailMessageAction.MarkRead, null, None);
        await transport.ExecuteAsync(Entry(item), MailMessageAction.Flag, null, None);
        // Reading flags for the same entry shows both changes at once.
        var state = Assert.Single(await transport.ReadFlagsAsync([Entry(item)], None));
        Assert.False(state.Header.Unread);
        Assert.True(state.Header.Flagged);

        // Archive, Junk, Move and Delete are moves to the folder MappedMailProvider picks for them.
        foreach (var (action, target) in new[] { (MailMessageAction.Archive, folders["Archive"]), (MailMessageAction.Junk, Role("junk")),
                     (MailMessageAction.Move, folders["Drafts"]), (MailMessageAction.Delete, Role("trash")) })
        {
            // Each move returns the message as it now sits in the target folder, under a new id.
            var moved = await transport.ExecuteAsync(Entry(item), action, target, None);
            Assert.Equal(target.Path, moved.Header.Folder);
            // The source folder is looked up from the item's current folder path, so each pass
            // checks the folder that the previous pass moved to.
            Assert.Null(await FindAsync(transport, folders[item.Header.Folder], subject));
            var there = (await FindAsync(transport, target, subject))!;
            Assert.Equal(moved.Id, there.Id);
            // The flag set before the first move survives every move.
            Assert.True(there.Header.Flagged);
            // The id from before the move no longer names the message.
            var stale = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
                transport.ExecuteAsync(Entry(item), MailMessageAction.MarkUnread, null, None));
            // The old entry fails before anything starts, and its detail code reports the original
            // as missing.
            Assert.Equal(("action_not_started", "original_missing"), (stale.Code, stale.DetailCode));
            // The next pass starts from the message as found in its new folder.
            item = there;
        }

        // Run on the message now in the trash, EmptyFolder leaves no copy of it there.
        await transport.ExecuteAsync(Entry(item), MailMessageAction.EmptyFolder, null, None);
        Assert.Null(await FindAsync(transport, Role("trash"), subject));
    }

    [Fact]
    public async Task AWholeFolderIsMarkedReadMovedToTheTrashAndPurgedOnlyFromTheTrash()
    {
        var name = "batch-" + Guid.NewGuid().ToString("N")[..8];
        for (var i = 0; i < 3; i++) await DeliverAsync("max", "max-exchange-pass", name, name + "-" + i);
        var (transport, folders) = await ConnectAsync("max", "max-exchange-pass");
        await using var _ = transport;
        var trash = folders.Values.Single(f => f.Role == "trash");
        var entries = (await transport.ReadItemsAsync(folders[name], None)).Select(Entry).ToArray();

        // Passing false clears the unread state of every entry, which leaves the folder with no
        // unread messages.
        await transport.SetReadBatchAsync(entries, false, None);
        Assert.Equal(0, await transport.ReadUnreadAsync(folders[name], None));
        // The entries still sit in the batch folder rather than the trash, so a permanent delete
        // is refused with safe_empty_unavailable before any change.
        var outside = await Assert.ThrowsAsync<ProviderMailboxException>(() => transport.DeleteBatchAsync(entries, trash, true, None));
        Assert.Equal(("action_not_started", "safe_empty_unavailable"), (outside.Code, outside.DetailCode));

        // Without the purge flag, the batch is moved into the trash.
        await transport.DeleteBatchAsync(entries, trash, false, None);
        Assert.Empty(await transport.ReadItemsAsync(folders[name], None));
        // Entries are reread from the trash, because the earlier entries named the messages in
        // their old folder.
        var trashed = (await transport.ReadItemsAsync(trash, None)).Where(i => i.Header.Subject.StartsWith(name)).Select(Entry).ToArray();
        Assert.Equal(3, trashed.Length);
        // Every entry now lives in the trash, so the permanent delete is allowed.
        await transport.DeleteBatchAsync(trashed, trash, true, None);
        Assert.DoesNotContain(await transport.ReadItemsAsync(trash, None), i => i.Header.Subject.StartsWith(name));
    }

    [Fact]
    public async Task ASentCopyIsCreatedReadInSentItems()
    {
        var subject = "sent-" + Guid.NewGuid().ToString("N");
        var mime = Mime(Message("eve", "rex", subject));
        var (transport, folders) = await ConnectAsync("eve", "eve-exchange-pass");
        await using var _ = transport;

        // The raw MIME is appended as a sent copy. It must read back byte-for-byte equal and
        // already marked read.
        await transport.AppendSentAsync(mime, None);

        var sent = (await FindAsync(transport, folders["Sent Items"], subject))!;
        Assert.False(sent.Header.Unread);
        Assert.Equal(mime, await transport.ReadOriginalAsync(Entry(sent), None));
    }

    [Fact]
    public async Task AnEmptyUserFolderIsDeletedIntoTheTrashAndAWellKnownOneIsProtected()
    {
        var name = "old-" + Guid.NewGuid().ToString("N")[..8];
        await DeliverAsync("fen", "fen-exchange-pass", name, name);
        var (transport, folders) = await ConnectAsync("fen", "fen-exchange-pass");
        await using var _ = transport;

        // Review returns the target to delete. Deleting it moves the folder under Deleted Items
        // instead of removing it outright.
        var target = await transport.ReviewFolderDeletionAsync(folders[name], None);
        await transport.DeleteFolderAsync(target, None);
        var after = (await transport.ReadFoldersAsync(None)).Select(f => f.Path).ToArray();
        Assert.DoesNotContain(name, after);
        Assert.Contains("Deleted Items/" + name, after);

        // A well-known folder is refused at the review step, so deletion never starts.
        var inbox = await Assert.ThrowsAsync<ProviderMailboxException>(() => transport.ReviewFolderDeletionAsync(folders["Inbox"], None));
        Assert.Equal("folder_delete_protected", inbox.Code);
    }

    [Fact]
    public async Task ConnectingAGmailMailboxEndsInGmailNotConfigured()
    {
        // MailboxesWindow links a Gmail mailbox through the browser sign-in; this build ships no
        // Google client configuration, so it stops before opening a browser.
        var failure = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            GmailBrowserAuthorization.ConnectAsync("someone@gmail.com", None));
        Assert.Equal("gmail_not_configured", failure.Code);
    }
}

/*
 * Tests ProviderMailboxManager as its factories open it, against local IMAP, POP3 and SMTP
 * servers, and provides the shared helpers the other manager tests import statically. Engine owns
 * a temporary root and a WorkMailManagerFactory over it. RestartAsync disposes that factory and
 * opens a new one on the same root, which is how tests check that state survives. EventuallyAsync
 * is the common wait for background work. FindAsync waits until a page read shows a subject, and
 * SendAsync delivers new mail over SMTP for the sync tests.
 */
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using SelveNex.Accounts;
using SelveNex.Archives;
using SelveNex.Providers;
using SelveNex.Tests.Accounts;
using static SelveNex.Tests.Providers.MailServers;

namespace SelveNex.Tests.Manager;

/// <summary>
/// The mail engine (ProviderMailboxManager) opened through its factories as MailCompositionRoot
/// opens it, against the local dovecot and postfix; each test has its own user (mgr1..mgr6).
/// </summary>
public sealed class ManagerTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>A WorkMailManagerFactory over a temporary root; a restart opens a new one on the same root.</summary>
    internal sealed class Engine : IAsyncDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "selvenex-manager-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Factory is replaced on every restart, so callers must read engine.Factory anew rather
        /// than keep an earlier reference.
        /// </summary>
        internal WorkMailManagerFactory Factory;
        internal Engine() => Factory = new WorkMailManagerFactory(Root);
        internal Task<ProviderMailboxManager> OpenAsync() => Factory.OpenAsync(None);
        internal async Task<ProviderMailboxManager> RestartAsync()
        {
            await Factory.DisposeAsync();
            Factory = new WorkMailManagerFactory(Root);
            return await OpenAsync();
        }
        /// <summary>
        /// Disposes the current factory first, then deletes the root with everything in it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Factory.DisposeAsync();
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Connects the user's custom connection settings under the name Work. reconnect points the
    /// call at an existing mailbox, and remember is passed through unchanged.
    /// </summary>
    internal static Task<ProviderMailbox> ConnectImapAsync(ProviderMailboxManager manager, string user, ProviderMailbox? reconnect = null, bool? remember = null) =>
        manager.ConnectAsync("Work", Address(user), Custom(user).Selector(), Secret(user + "-pass"), reconnect, None, remember);

    /// <summary>
    /// Returns the first non-null result of read, trying up to 100 times with 200 ms between tries,
    /// about 20 seconds, before failing with the description. An exception thrown by read is not
    /// caught and ends the wait at once.
    /// </summary>
    internal static async Task<T> EventuallyAsync<T>(Func<Task<T?>> read, string what) where T : class
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (await read() is { } value) return value;
            await Task.Delay(200);
        }
        throw new Xunit.Sdk.XunitException("Timed out waiting for " + what);
    }

    /// <summary>
    /// Takes the message with the given subject from the folder's first page. A null page or a
    /// missing subject both mean try again.
    /// </summary>
    internal static Task<ProviderHeader> FindAsync(ProviderMailboxManager manager, ProviderMailbox box, string folder, string subject) =>
        EventuallyAsync(async () => (await PageUnlessChangedAsync(manager.ReadPageAsync(box, folder, null!, None)))?.Items.FirstOrDefault(h => h.Subject == subject), subject);

    /// <summary>
    /// Sends the built message on port 587 with STARTTLS, signed in as the user with the user's
    /// password.
    /// </summary>
    internal static async Task SendAsync(string user, string subject)
    {
        using var smtp = new SmtpClient();
        await smtp.ConnectAsync("localhost", 587, SecureSocketOptions.StartTls);
        await smtp.AuthenticateAsync(Address(user), user + "-pass");
        await smtp.SendAsync(Message(user, user, subject));
        await smtp.DisconnectAsync(true);
    }

    [Fact]
    public async Task TheFactoriesOpenTheEngineOnlyWhereTheyMay()
    {
        await using (var engine = new Engine())
        {
            var manager = await engine.OpenAsync();
            // A second open on the same factory returns the same manager instance.
            Assert.Same(manager, await engine.Factory.OpenAsync(None));
            Assert.Empty(await manager.MailboxesAsync(None));
        }
        // The disabled factory refuses with the code not_enabled.
        var disabled = await Assert.ThrowsAsync<ProviderMailboxException>(() => new DisabledMailboxManagerFactory().OpenAsync(None));
        Assert.Equal("not_enabled", disabled.Code);

        using var temp = new TempFolder();
        var (account, _, _) = await MailAccountSessionTests.SignedInAsync(temp);
        await using var _1 = account;
        // The composition root's key-access callback.
        Func<CancellationToken, Task<ArchiveKeyAccess>> keys = async token =>
        {
            // Missing read access becomes a null ArchiveKeyAccess. Otherwise the access's subject,
            // token, expiry and revoked state are passed into one.
            var access = await account.GetReadAccessAsync(account.Profile!.Subject, token);
            return access is null ? null! : new ArchiveKeyAccess(access.Subject, access.Token, access.ExpiresAt, access.Revoked);
        };
        await using var archive = new PortableArchiveService(new ArchiveKeyRecoveryTransport(), keys, temp["device"]);
        await using var portable = new PortableMailboxManagerFactory(archive, getMailAtStartup: () => false);
        // Before an archive exists the portable factory cannot open. After CreateAsync it opens
        // and puts provider-catalog.db into the archive folder.
        await Assert.ThrowsAsync<PortableArchiveException>(() => portable.OpenAsync(None));
        await archive.CreateAsync(temp["archive"]);
        var opened = await portable.OpenAsync(None);
        Assert.True(File.Exists(Path.Combine(temp["archive"], "provider-catalog.db")));
        Assert.Empty(await opened.MailboxesAsync(None));
    }

    [Fact]
    public async Task ImapPop3AndWorkMailConnectReconnectDisconnectAndRemove()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        var imap = await ConnectImapAsync(manager, "mgr2");
        Assert.True(manager.CanAct(imap));
        // Reconnecting the live mailbox and adding it a second time reach their own checks.
        Assert.Equal(imap, await ConnectImapAsync(manager, "mgr2", imap));
        // Connecting the same address without naming the existing mailbox is refused as
        // already_configured.
        Assert.Equal("already_configured", (await Assert.ThrowsAsync<ProviderMailboxException>(() => ConnectImapAsync(manager, "mgr2"))).Code);
        await manager.DisconnectAsync(imap);
        // A disconnected mailbox reconnects as the same mailbox. A wrong password on reconnect
        // fails with authentication_failed.
        Assert.Equal(imap, await ConnectImapAsync(manager, "mgr2", imap));
        var wrong = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            manager.ConnectAsync("Work", Address("mgr2"), Custom("mgr2").Selector(), Secret("wrong"), imap, None));
        Assert.Equal("authentication_failed", wrong.Code);

        // This POP3 connection receives on 995 with TLS from the start and sends on 587 with
        // STARTTLS. Its folder list still contains INBOX.
        var pop = new CustomMailConnection(CustomMailProtocol.Pop3, "localhost", 995, MailTlsMode.SslOnConnect,
            Address("mgr3"), "localhost", 587, MailTlsMode.StartTls, Address("mgr3"));
        var pop3 = await manager.ConnectAsync("Pop", Address("mgr3"), pop.Selector(), Secret("mgr3-pass"), null, None);
        Assert.Contains(await manager.FoldersAsync(pop3, None), f => f.Path == "INBOX");
        // This connection passes the string us-east-1 as its selector instead of custom settings.
        var workMail = await manager.ConnectAsync("WorkMail", Address("mgr4"), "us-east-1", Secret("mgr4-pass"), null, None);
        // The three mailboxes are the IMAP, POP3 and us-east-1 connections.
        Assert.Equal(3, (await manager.MailboxesAsync(None)).Count);

        // A disconnected mailbox can no longer act. A removed one leaves the list and is reported
        // as removed.
        await manager.DisconnectAsync(workMail);
        Assert.False(manager.CanAct(workMail));
        await manager.RemoveMailboxAsync(pop3, None);
        Assert.DoesNotContain(pop3, await manager.MailboxesAsync(None));
        Assert.True(await manager.IsRemovedAsync(pop3, None));
    }

    [Fact]
    public async Task ARememberedPasswordReconnectsAfterARestart()
    {
        await using var engine = new Engine();
        var credentials = new DeviceMailboxCredentials(Guid.NewGuid(), Path.Combine(engine.Root, "credentials"));
        var manager = await engine.OpenAsync();
        // The credential store is handed to automatic sync, which is told not to start, before the
        // mailbox connects with remember: true.
        manager.StartAutomaticSync(credentials, startAutomatically: false);
        var box = await ConnectImapAsync(manager, "mgr5", remember: true);

        // After the restart the mailbox cannot act until automatic sync, now started, reconnects
        // it with the remembered password.
        manager = await engine.RestartAsync();
        Assert.False(manager.CanAct(box));
        manager.StartAutomaticSync(credentials, TimeSpan.FromSeconds(1));
        await EventuallyAsync(() => Task.FromResult(manager.CanAct(box) ? box : null), "automatic reconnect");
    }

    [Fact]
    public async Task AMessageIsDownloadedOnceAndThenServedFromTheLocalStore()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("mgr1", "mgr1-pass");
        var folder = await SeedAsync(raw, "mgr1", "browse", 2);
        var box = await ConnectImapAsync(manager, "mgr1");
        Assert.Contains(await manager.FoldersAsync(box, None), f => f.Path == folder);
        var header = await FindAsync(manager, box, folder, "browse1");
        // FindAsync read the page from the server, and the cached page now holds the same header.
        Assert.Contains(await manager.CachedPageAsync(box, folder, null, None), h => h.Subject == "browse1");

        var first = await manager.OpenMessageAsync(box, header, None);
        Assert.Contains("Body of browse1", first.Body);
        // After disconnecting, the message opens again from the cache with the same body.
        await manager.DisconnectAsync(box);
        var again = await manager.OpenMessageAsync(box, header, None);
        Assert.True(again.FromCache);
        Assert.Equal(first.Body, again.Body);
        Assert.Contains((await manager.LocalFolderHeadersAsync(box, folder, None)).Headers, h => h.Subject == "browse1");
    }

    [Fact]
    public async Task ActionsReachTheServerAndSurviveARestart()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("mgr6", "mgr6-pass");
        var folder = await SeedAsync(raw, "mgr6", "act", 7);
        var box = await ConnectImapAsync(manager, "mgr6");
        var read = await FindAsync(manager, box, folder, "act0");
        var flag = await FindAsync(manager, box, folder, "act1");
        var move = await FindAsync(manager, box, folder, "act2");
        var pending = await FindAsync(manager, box, folder, "act6");
        // Both folders hold a complete snapshot, as the sorted list reads them.
        await manager.GetFolderHeaderSnapshotAsync(box, folder, true, null, None);
        // INBOX needs its own snapshot because the moved message joins it.
        await manager.GetFolderHeaderSnapshotAsync(box, "INBOX", true, null, None);

        await manager.ExecuteActionAsync(box, read, MailMessageAction.MarkRead, null, None);
        await manager.ExecuteActionAsync(box, flag, MailMessageAction.Flag, null, None);
        var moved = await manager.ExecuteActionAsync(box, move, MailMessageAction.Move, "INBOX", None);
        Assert.Equal("INBOX", moved.Destination);
        // Delete, junk and archive land in the server's Trash, Junk and Archive folders.
        foreach (var (subject, action, target) in new[] { ("act3", MailMessageAction.Delete, "Trash"),
                     ("act4", MailMessageAction.Junk, "Junk"), ("act5", MailMessageAction.Archive, "Archive") })
        {
            // Each result carries the destination folder and the UID the server assigned there,
            // and that UID is fetched on the server to confirm the subject.
            var result = await manager.ExecuteActionAsync(box, await FindAsync(manager, box, folder, subject), action, null, None);
            Assert.Equal(target, result.Destination);
            var t = await raw.GetFolderAsync(target);
            await t.OpenAsync(FolderAccess.ReadOnly);
            Assert.Equal(subject, (await t.FetchAsync([new UniqueId(result.DestinationUid!.Value)], MessageSummaryItems.Envelope)).Single().Envelope.Subject);
            await t.CloseAsync();
        }
        // Four of the seven seeded messages have left: act2 was moved, and act3, act4 and act5
        // were deleted, junked and archived. That leaves act0, act1 and act6 both on the server
        // and in the local list.
        Assert.Equal(3, await CountAsync(raw, folder));
        // The sorted lists follow: the moved messages leave the folder and join INBOX once it is read.
        Assert.Equal(["act0", "act1", "act6"], (await manager.LocalFolderHeadersAsync(box, folder, None)).Headers.Select(h => h.Subject).Order());
        await FindAsync(manager, box, "INBOX", "act2");
        Assert.Contains((await manager.LocalFolderHeadersAsync(box, "INBOX", None)).Headers, h => h.Subject == "act2");
        var f = await raw.GetFolderAsync(folder);
        // An action the server applied but the engine stopped before finishing locally.
        await f.OpenAsync(FolderAccess.ReadWrite);
        // Seen is set on the server directly, and the attempt is saved as ServerApplied, so the
        // catalog holds a MarkRead the engine never finished locally.
        await f.AddFlagsAsync(new UniqueId(pending.Uid), MessageFlags.Seen, true);
        await manager.DraftCatalog.SaveActionAttemptAsync(box,
            new(Guid.NewGuid(), pending, MailMessageAction.MarkRead, null!, "ServerApplied", new()), None);
        // Flags are read while the folder is still open read-write, before it closes.
        var flags = (await f.FetchAsync(0, -1, MessageSummaryItems.Flags | MessageSummaryItems.Envelope))
            .ToDictionary(s => s.Envelope.Subject, s => s.Flags!.Value);
        await f.CloseAsync();
        Assert.True(flags["act0"].HasFlag(MessageFlags.Seen));
        Assert.True(flags["act1"].HasFlag(MessageFlags.Flagged));

        // After the restart and reconnect the cache reflects every action, act6 included, and the
        // catalog has no applied actions left over.
        manager = await engine.RestartAsync();
        await ConnectImapAsync(manager, "mgr6", box);
        var cached = await manager.CachedPageAsync(box, folder, null, None);
        Assert.False(cached.Single(h => h.Subject == "act0").Unread);
        Assert.True(cached.Single(h => h.Subject == "act1").Flagged);
        Assert.DoesNotContain(cached, h => h.Subject == "act2");
        Assert.Empty(await manager.DraftCatalog.AppliedActionsAsync(box, None));
        Assert.False(cached.Single(h => h.Subject == "act6").Unread);
    }

    [Fact]
    public async Task WholeFolderActionsAndServerFolderDeletion()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("mgr1", "mgr1-pass");
        var folder = await SeedAsync(raw, "mgr1", "whole", 3);
        var doomed = await SeedAsync(raw, "mgr1", "doomed", 1);
        var box = await ConnectImapAsync(manager, "mgr1");
        await FindAsync(manager, box, folder, "whole0");

        // A discarded plan cannot be executed, so a fresh plan is prepared, and it covers all
        // three messages.
        var discarded = await manager.PrepareFolderActionAsync(box, folder, MailMessageAction.MarkRead, null, None);
        manager.DiscardFolderActionPlan(discarded);
        await Assert.ThrowsAsync<ProviderMailboxException>(() => manager.ExecuteFolderActionAsync(discarded, null, None));
        var plan = await manager.PrepareFolderActionAsync(box, folder, MailMessageAction.MarkRead, null, None);
        Assert.Equal(3, plan.Count);
        var result = await manager.ExecuteFolderActionAsync(plan, null, None);
        Assert.True(result.Succeeded);
        var f = await raw.GetFolderAsync(folder);
        await f.OpenAsync(FolderAccess.ReadOnly);
        // A search for unseen messages finds none left in the folder.
        Assert.Empty(await f.SearchAsync(MailKit.Search.SearchQuery.NotSeen));
        await f.CloseAsync();

        // Deleting a server folder needs a review first. Afterwards the folder is gone from the
        // first personal namespace.
        var review = await manager.ReviewFolderDeletionAsync(box, doomed, None);
        await manager.DeleteReviewedFolderAsync(review, None);
        Assert.DoesNotContain((await raw.GetFolder(raw.PersonalNamespaces[0]).GetSubfoldersAsync()), x => x.FullName == doomed);

        // Queueing returns the three queued messages, and the server folder empties once the queue
        // has been synced.
        var removal = await manager.PrepareFolderRemovalAsync(box, folder, MailMessageAction.Delete, None);
        var queued = await manager.QueueFolderRemovalAsync(removal, None);
        Assert.Equal(3, queued.Count);
        await EventuallyAsync(async () => await CountAsync(raw, folder) == 0 ? "" : null, "queued delete synced");

        // Empty Trash as the folder actions window runs it: reviewed, then queued.
        await FindAsync(manager, box, "Trash", "whole0");
        // FolderCommandSession runs the same prepare-then-queue steps for Trash, after whole0 was
        // seen there.
        var trash = new FolderCommandSession(manager, box, "Trash");
        var empty = await trash.PrepareRemovalAsync(MailMessageAction.EmptyFolder, None);
        // The >= allows for other mail already in Trash besides the three messages just deleted.
        Assert.True((await trash.QueueRemovalAsync(empty, None)).Count >= 3);
        await EventuallyAsync(async () => await CountAsync(raw, "Trash") == 0 ? "" : null, "queued empty synced");
    }

    [Fact]
    public async Task AQueuedDeleteOnAnExchangeMailboxReadsItsTrashAgainAndTellsTheWindows()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        var folder = "gone-" + Guid.NewGuid().ToString("N")[..8];
        await SelveNex.Tests.Exchange.ExchangeTransportTests.DeliverAsync("tix", "tix-exchange-pass", folder, folder);
        var settings = new CustomMailConnection(CustomMailProtocol.Exchange, "https://localhost:443/EWS/Exchange.asmx", 443,
            MailTlsMode.SslOnConnect, Address("tix"), "localhost", 587, MailTlsMode.StartTls, Address("tix"));
        var box = await manager.ConnectAsync("Exchange", Address("tix"), settings.Selector(), Secret("tix-exchange-pass"), null, None, false);
        // RunContinuationsAsynchronously stops the event handler from running the test's
        // continuation inline. Only this mailbox's event completes the source, and TrySetResult
        // ignores any later raise.
        var refreshed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.TrashMembershipRefreshed += (mailbox, trash) => { if (mailbox == box.Id) refreshed.TrySetResult(trash); };
        manager.StartAutomaticSync(new DeviceMailboxCredentials(Guid.NewGuid(), Path.Combine(engine.Root, "credentials")), TimeSpan.FromSeconds(1));
        await FindAsync(manager, box, folder, folder);

        // The Exchange move gives the moved item a new id and no UID, so Trash is read again.
        await manager.QueueFolderRemovalAsync(await manager.PrepareFolderRemovalAsync(box, folder, MailMessageAction.Delete, None), None);
        // Waits up to 30 seconds for the refresh, then reads the Trash path the event reported.
        var trash = await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var snapshot = await manager.GetFolderHeaderSnapshotAsync(box, trash, false, null, None);
        Assert.Contains(snapshot.Headers, h => h.Subject == folder);
    }

    [Fact]
    public async Task GetMailRetainsFoldersAndPicksUpNewMail()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("mgr3", "mgr3-pass");
        var folder = await SeedAsync(raw, "mgr3", "keep", 3);
        var box = await ConnectImapAsync(manager, "mgr3");
        await manager.RetainFolderAsync(box, folder, true);
        // The retention job has finished by the time this returns, with all three seeded messages
        // retained.
        var job = await manager.RetentionStatusAsync(box, folder, None);
        Assert.True(job!.Finished);
        Assert.Equal(3, job.Retained);
        Assert.Contains((await manager.DownloadCoverageAsync(box, None)).Folders, c => c.Path == folder);
        // Get folder mail again discovers what the server received since the folder was last read.
        await manager.GetFolderHeaderSnapshotAsync(box, folder, true, null, None);
        var f = await raw.GetFolderAsync(folder);
        await f.AppendAsync(Message("rex", "mgr3", "keep3"));
        await f.AppendAsync(Message("rex", "mgr3", "keep4"));
        // Retaining again after the two appends brings the count to five.
        await manager.RetainFolderAsync(box, folder, true);
        Assert.Equal(5, (await manager.RetentionStatusAsync(box, folder, None))!.Retained);
        Assert.Contains((await manager.LocalFolderHeadersAsync(box, folder, None)).Headers, h => h.Subject == "keep4");

        // Retention is paused and automatic sync resumed before the whole mailbox is retained, and
        // that mailbox job then reports that it has ended.
        manager.PauseRetention(box);
        manager.ResumeAutomaticSync(box);
        await manager.RetainMailboxAsync(box, true, false);
        Assert.True((await manager.MailboxRetentionStatusAsync(box, None))!.Job.Ended);
        // Once the folder list has stood unchanged for a moment, every saved folder makes the coverage complete.
        await EventuallyAsync(async () => (await manager.DownloadCoverageAsync(box, None)).AllComplete ? "" : null, "complete coverage");

        // With automatic sync running, the sent mail reaches the cached INBOX page without an
        // explicit read. The random subject keeps mail from earlier runs from matching.
        manager.StartAutomaticSync(new DeviceMailboxCredentials(Guid.NewGuid(), Path.Combine(engine.Root, "credentials")), TimeSpan.FromSeconds(1));
        var subject = "auto-" + Guid.NewGuid().ToString("N");
        await SendAsync("mgr3", subject);
        await EventuallyAsync(async () => (await manager.CachedPageAsync(box, "INBOX", null, None)).FirstOrDefault(h => h.Subject == subject), "automatic sync");
    }
}

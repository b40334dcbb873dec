/*
 * Drives ProviderMailboxManager, opened through ManagerTests.Engine, against a local mail server
 * seeded over a raw MailKit IMAP connection, and checks results through the manager and directly
 * on the server. Each test seeds a folder and connects that user's mailbox. It then polls with
 * UntilAsync or EventuallyAsync for work that completes after the triggering call returns, such as
 * indexing, rule passes and flag sync. FlagsBySubjectAsync reads the server's own flags keyed by
 * subject, which requires subjects to be unique within the folder.
 */
using System.Security.Cryptography;
using MailKit;
using MailKit.Net.Imap;
using SelveNex.Archives;
using SelveNex.ArchiveUpload;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using SelveNex.Providers;
using SelveNex.Responders;
using SelveNex.Rules;
using static SelveNex.Tests.Manager.ManagerTests;
using static SelveNex.Tests.Providers.MailServers;

namespace SelveNex.Tests.Manager;

/// <summary>
/// The mail engine's search, rules, follow-ups, database capture selection,
/// responder capture and coverage report open through WorkMailManagerFactory, against the local
/// dovecot; each test has its own user (m2a..m2f).
/// </summary>
public sealed class ManagerSearchRulesAndCaptureTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Opens the folder read-only and closes it even if the fetch fails. ToDictionary throws on a
    /// repeated subject, and Flags! relies on flags being part of the fetch request.
    /// </summary>
    private static async Task<Dictionary<string, MessageFlags>> FlagsBySubjectAsync(ImapClient raw, string folder)
    {
        var f = await raw.GetFolderAsync(folder);
        await f.OpenAsync(FolderAccess.ReadOnly);
        try
        {
            return (await f.FetchAsync(0, -1, MessageSummaryItems.Flags | MessageSummaryItems.Envelope))
                .ToDictionary(s => s.Envelope.Subject, s => s.Flags!.Value);
        }
        finally { await f.CloseAsync(); }
    }

    /// <summary>
    /// Adapts a yes-or-no condition to EventuallyAsync, which waits for a non-null value: any
    /// non-null string means the condition holds, and null means keep polling.
    /// </summary>
    private static Task<string> UntilAsync(Func<Task<bool>> condition, string what) =>
        EventuallyAsync(async () => await condition() ? "" : null, what);

    [Fact]
    public async Task SavedMailIsIndexedFoundWithTheGrammarAndHiddenWhenDeleted()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("m2a", "m2a-pass");
        var folder = await SeedAsync(raw, "m2a", "find", 2);
        var box = await ConnectImapAsync(manager, "m2a");
        // Search reads retained mail, so the folder is retained before indexing is switched on.
        await manager.RetainFolderAsync(box, folder, true);
        var settings = new MailboxSearchIndexSettings(LocalSearchIndexMode.Private, true);
        await manager.SetSearchIndexSettingsAsync(box, settings, None);
        Assert.Equal(settings, await manager.GetSearchIndexSettingsAsync(box, None));
        // Polls until the index status equals MailboxIndexProgress.UpToDate's status.
        await UntilAsync(async () => (await manager.GetSearchIndexStatusAsync(box, None)) == MailboxIndexProgress.UpToDate.Status, "index");

        IRetainedMailSearch search = manager;
        // The query combines a subject term and a sender term. Of the two seeded messages only
        // find1 matches, and adding is:flagged removes it because nothing was flagged.
        var request = new RetainedSearchRequest("subject:find1 from:rex", []);
        var hit = Assert.Single((await search.SearchAsync(box.Id, request, null, None)).Hits);
        Assert.Equal("find1", hit.Subject);
        Assert.Contains("Body of find1", (await search.ReadPreviewAsync(box.Id, hit, None)).Text);
        Assert.Empty((await search.SearchAsync(box.Id, new RetainedSearchRequest("subject:find1 is:flagged", []), null, None)).Hits);

        // A message deleted here stays out of results unless deleted mail is asked for.
        var header = await FindAsync(manager, box, folder, "find1");
        // The delete reaches the search results only once the index has caught up, so the query is
        // polled until it returns no hits.
        await manager.ExecuteActionAsync(box, header, MailMessageAction.Delete, null, None);
        await UntilAsync(async () => (await search.SearchAsync(box.Id, request, null, None)).Hits.Count == 0, "hidden hit");

        // New mail on the server is found by the recent-match refresh before it is downloaded.
        await SendAsync("m2a", "fresh-m2a");
        var published = new List<RetainedSearchHit>();
        // Hits arrive through the callback, and the test collects them. A null UnavailableReason
        // on the returned freshness means the refresh was able to run.
        var freshness = await manager.RefreshRecentSearchMatchesAsync(box.Id, new RetainedSearchRequest("fresh-m2a", []),
            hits => { published.AddRange(hits); return Task.CompletedTask; }, None);
        Assert.Null(freshness.UnavailableReason);
        Assert.Contains(published, h => h.Subject == "fresh-m2a");

        // The settings read back unchanged after a restart, so they are kept on disk rather than
        // in memory.
        manager = await engine.RestartAsync();
        Assert.Equal(settings, await manager.GetSearchIndexSettingsAsync(box, None));
    }

    [Fact]
    public async Task ARuleMarksMatchingMailReadOnTheServerAndRecordsActivity()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("m2b", "m2b-pass");
        var folder = await SeedAsync(raw, "m2b", "rule", 2);
        var box = await ConnectImapAsync(manager, "m2b");
        await FindAsync(manager, box, folder, "rule0");
        await FindAsync(manager, box, folder, "rule1");
        var changes = 0;
        // The handler may run off the test's thread, hence the Interlocked increment.
        manager.RulesChanged += (_, _) => Interlocked.Increment(ref changes);

        // Revision 0 marks a new rule, and SaveMailRuleAsync's last argument is the revision the
        // caller expects to replace.
        var draft = new MailRule(Guid.NewGuid(), 0, "Keep rule1 read", box.Id, box.ConnectionId, folder,
            MailRuleTrigger.KeepMatchingRead, MailRuleAction.MarkRead, true, SubjectContains: "rule1");
        // The preview is taken before saving, against two seeded messages of which only rule1
        // contains the filter text.
        Assert.Equal(new MailRulePreview(1, 2, false), await manager.PreviewMailRuleAsync(box, draft));
        var rule = await manager.SaveMailRuleAsync(box, draft, 0);
        Assert.Equal(1, rule.Revision);
        // Until StartRuleEngine is called no pass runs, and the status text says so.
        Assert.Equal("Rules are not running.", manager.RuleEngineStatus(box));
        // The rule is now at revision 1, so saving again while expecting revision 0 fails with
        // rule_changed instead of overwriting it.
        var stale = await Assert.ThrowsAsync<ProviderMailboxException>(() => manager.SaveMailRuleAsync(box, draft, 0));
        Assert.Equal("rule_changed", stale.Code);

        // Activity appears only after the engine's background pass. The expected values record one
        // message completed out of one matched.
        manager.StartRuleEngine();
        var activity = await EventuallyAsync(async () => (await manager.RuleActivityAsync(box)).FirstOrDefault(), "rule activity");
        Assert.Equal(("Completed", 1, 1), (activity.Outcome, activity.Completed, activity.Total));
        var flags = await FlagsBySubjectAsync(raw, folder);
        Assert.True(flags["rule1"].HasFlag(MessageFlags.Seen));
        Assert.False(flags["rule0"].HasFlag(MessageFlags.Seen));
        Assert.False((await manager.CachedPageAsync(box, folder, null, None)).Single(h => h.Subject == "rule1").Unread);
        Assert.Equal("Rules are up to date.", manager.RuleEngineStatus(box));
        // At least two RulesChanged raises have happened by now; more are allowed, hence >=.
        Assert.True(changes >= 2);

        // Deleting also takes the current revision, and afterwards the list is empty.
        await manager.DeleteMailRuleAsync(box, rule.Id, rule.Revision);
        Assert.Empty(await manager.ListRulesAsync(box));
    }

    [Fact]
    public async Task AnAfterVisitRuleMarksTheVisitedMessagesReadOnlyOnceTheFolderIsLeft()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("m2g", "m2g-pass");
        var folder = await SeedAsync(raw, "m2g", "visit", 2);
        var box = await ConnectImapAsync(manager, "m2g");
        await FindAsync(manager, box, folder, "visit1");
        await manager.SaveMailRuleAsync(box, new MailRule(Guid.NewGuid(), 0, "Read visit1 after a visit", box.Id, box.ConnectionId,
            folder, MailRuleTrigger.AfterVisitAndLeave, MailRuleAction.MarkRead, true, SubjectContains: "visit1"), 0);
        manager.StartRuleEngine();

        // Showing the folder counts as a visit. A full pass then completes without activity,
        // because this trigger acts only once the folder is left.
        await manager.ObserveDisplayedFolder(box, folder);
        await UntilAsync(async () => manager.RuleEngineStatus(box) == "Rules are up to date.", "a rule pass");
        Assert.Empty(await manager.RuleActivityAsync(box));
        // Displaying INBOX leaves the visited folder, and the rule then marks visit1 read. visit0
        // stays unread because its subject does not match.
        await manager.ObserveDisplayedFolder(box, "INBOX");
        var activity = await EventuallyAsync(async () => (await manager.RuleActivityAsync(box)).FirstOrDefault(), "rule activity");
        Assert.Equal(("Completed", 1, 1), (activity.Outcome, activity.Completed, activity.Total));
        var flags = await FlagsBySubjectAsync(raw, folder);
        Assert.True(flags["visit1"].HasFlag(MessageFlags.Seen));
        Assert.False(flags["visit0"].HasFlag(MessageFlags.Seen));
    }

    [Fact]
    public async Task AFollowUpFlagIsSetAndClearedOnTheServer()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("m2c", "m2c-pass");
        var folder = await SeedAsync(raw, "m2c", "follow", 1);
        var box = await ConnectImapAsync(manager, "m2c");
        var header = await FindAsync(manager, box, folder, "follow0");

        // Queueing returns before the server changes, so the test waits first for the server flag
        // to be set, then for it to clear, and finally for the cached header to follow.
        await manager.QueueFollowUpAsync(box, header, true, None);
        await UntilAsync(async () => (await FlagsBySubjectAsync(raw, folder))["follow0"].HasFlag(MessageFlags.Flagged), "flag set");
        await manager.QueueFollowUpAsync(box, header, false, None);
        await UntilAsync(async () => !(await FlagsBySubjectAsync(raw, folder))["follow0"].HasFlag(MessageFlags.Flagged), "flag cleared");
        await UntilAsync(async () => !(await manager.CachedPageAsync(box, folder, null, None)).Single().Flagged, "flag cleared locally");
    }

    [Fact]
    public async Task TheDatabaseSelectionIsSavedOnlyOverTheOneReadAndTheCaptureStoreHoldsSavedMail()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("m2d", "m2d-pass");
        var folder = await SeedAsync(raw, "m2d", "capture", 1);
        var box = await ConnectImapAsync(manager, "m2d");
        await manager.RetainFolderAsync(box, folder, true);

        // Null is both the starting state and the expected previous selection that the first save
        // compares against.
        var empty = await manager.DatabaseSelectionAsync(box, None);
        Assert.Null(empty);
        var binding = new ArchiveCaptureBinding("account", "binding", 1, box.Address, "us-east-1",
            WorkMailEndpoint.SourceNamespace(box), ClientMailboxId: box.Id.ToString("N"));
        // The folder is listed twice, and the saved selection keeps it once.
        var selected = new MailboxDatabaseSelection("subject", binding, 1, true, false, [folder, folder]);
        await manager.SaveDatabaseSelectionAsync(box, empty, selected, None);
        var saved = (await manager.DatabaseSelectionAsync(box, None))!;
        Assert.True(saved.IncludesFolder(folder));
        Assert.Equal([folder], saved.Folders);
        // The stored selection is no longer null, so saving with null as the expected previous
        // selection fails with selection_changed.
        var stale = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            manager.SaveDatabaseSelectionAsync(box, empty, selected with { Enabled = false }, None));
        Assert.Equal("selection_changed", stale.Code);

        // The retained header's StoredMessageId is the key into the capture store.
        var header = (await manager.CachedPageAsync(box, folder, null, None)).Single();
        var store = await manager.DatabaseCaptureStoreAsync(box, None);
        Assert.Equal("capture0", (await store.GetAsync(box.Id, header.StoredMessageId!.Value, None))!.Content.Text.Subject);
        // Once the mailbox is removed, its capture store can no longer be opened.
        await manager.RemoveMailboxAsync(box, None);
        await Assert.ThrowsAsync<ProviderMailboxException>(() => manager.DatabaseCaptureStoreAsync(box, None));
    }

    [Fact]
    public async Task AResponderCapturesASavedMessageGuardsItsSourceAndObservesNewMail()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("m2e", "m2e-pass");
        var folder = await SeedAsync(raw, "m2e", "ask", 1);
        var box = await ConnectImapAsync(manager, "m2e");
        await manager.RetainFolderAsync(box, folder, true);
        var header = await FindAsync(manager, box, folder, "ask0");

        // The activation holds the one retained message, with its sender, subject, body and a
        // Source that identifies the saved copy.
        var capture = await manager.CaptureResponderAsync(box, header, ResponderMode.PrepareDrafts, None);
        var message = Assert.Single(capture.Activation.Messages);
        Assert.Equal((Address("rex"), "ask0"), (message.Sender, message.Subject));
        Assert.Contains("Body of ask0", message.Body);
        // A guard for the unchanged source is granted and released at once. A source claiming
        // another ContentRevision is refused with responder_source_changed.
        using (await manager.AcquireResponderSourceGuardAsync(box, message.Source!, None)) { }
        var changed = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            manager.AcquireResponderSourceGuardAsync(box, message.Source! with { ContentRevision = 99 }, None));
        Assert.Equal("responder_source_changed", changed.Code);

        using var protection = new PortableArchiveProtection(Guid.NewGuid(), "subject", RandomNumberGenerator.GetBytes(32));
        await using var workspace = await ResponderWorkspace.OpenAsync(Path.Combine(engine.Root, "responders.dat"), null!, null!, protection, deviceIdentity: "this-pc");
        // With nothing new, a pass leaves observation caught up. The new INBOX mail, once
        // retained, puts it behind until the next pass brings it level again. Both passes return
        // false here.
        Assert.False(await manager.ObserveResponderMessagesAsync(box, workspace, None));
        Assert.True(await manager.ResponderObservationCaughtUpAsync(box, None));
        await SendAsync("m2e", "later-m2e");
        await FindAsync(manager, box, "INBOX", "later-m2e");
        await manager.RetainFolderAsync(box, "INBOX", true);
        Assert.False(await manager.ResponderObservationCaughtUpAsync(box, None));
        Assert.False(await manager.ObserveResponderMessagesAsync(box, workspace, None));
        Assert.True(await manager.ResponderObservationCaughtUpAsync(box, None));
    }

    [Fact]
    public async Task TheCoverageReportOpensTheCatalogReadOnly()
    {
        await using var engine = new Engine();
        var manager = await engine.OpenAsync();
        using var raw = await RawAsync("m2f", "m2f-pass");
        var folder = await SeedAsync(raw, "m2f", "cover", 2);
        var box = await ConnectImapAsync(manager, "m2f");
        await manager.RetainFolderAsync(box, folder, true);
        // Disposing the factory closes the running engine before its catalog is opened read-only.
        await engine.Factory.DisposeAsync();

        await using var coverage = await ProviderMailboxManager.OpenReadOnlyForCoverageAsync(engine.Root, new WindowsLocalMailProtection(), None);
        var read = Assert.Single(await coverage.MailboxesAsync(None));
        Assert.Contains((await coverage.DownloadCoverageAsync(read, None)).Folders, f => f.Path == folder);
        // The read-only manager refuses a settings change with ProviderMailboxException.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => coverage.SetSearchIndexSettingsAsync(read,
            new MailboxSearchIndexSettings(LocalSearchIndexMode.Off, false), None));
        // A root without a catalog is reported with the code catalog_missing.
        var missing = await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            ProviderMailboxManager.OpenReadOnlyForCoverageAsync(Path.Combine(engine.Root, "none"), new WindowsLocalMailProtection(), None));
        Assert.Equal("catalog_missing", missing.Code);
    }
}

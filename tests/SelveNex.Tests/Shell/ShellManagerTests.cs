using SelveNex.Providers;
using SelveNex.Rules;
using SelveNex.Tests.Catalog;
using Xunit;

namespace SelveNex.Tests.Shell;

/// <summary>The manager calls the Rules panel and Manage mailboxes make, over a catalog saved on disk.</summary>
public sealed class ShellManagerTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    private static async Task<ProviderMailboxManager> OpenManagerAsync(TempCatalog temp)
    {
        await temp.Catalog.DisposeAsync();
        temp.Catalog = null!;
        return await ProviderMailboxManager.OpenAsync(temp.Root, new WorkMailProviderFactory(), None, temp.Protection);
    }

    [Fact]
    public async Task Rules_panel_previews_saves_and_deletes_a_rule_through_the_manager()
    {
        await using var temp = await TempCatalog.OpenAsync();
        await temp.Catalog.SaveHeadersAsync(temp.Box,
            [TempCatalog.Header(1), TempCatalog.Header(2) with { Subject = "Newsletter May" }, TempCatalog.Header(3) with { Subject = "Newsletter June" }],
            None, DateTimeOffset.UtcNow);
        await using var manager = await OpenManagerAsync(temp);
        var changes = 0;
        manager.RulesChanged += (_, _) => changes++;
        var rule = new MailRule(Guid.NewGuid(), 0, "Read newsletters", temp.Box.Id, temp.Box.ConnectionId, "INBOX",
            MailRuleTrigger.AfterVisitAndLeave, MailRuleAction.MarkRead, true, SubjectContains: "newsletter");

        var preview = await manager.PreviewMailRuleAsync(temp.Box, rule);
        Assert.Equal((2, 3), (preview.Matching, preview.Known));
        // A rule of another connection is not previewed against this mailbox's headers.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => manager.PreviewMailRuleAsync(temp.Box, rule with { ConnectionId = Guid.NewGuid() }));

        var saved = await manager.SaveMailRuleAsync(temp.Box, rule, 0);
        Assert.Equal(saved, Assert.Single(await manager.ListRulesAsync(temp.Box)));
        // The panel passes the revision it read: a stale one is refused and nothing is announced.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => manager.DeleteMailRuleAsync(temp.Box, saved.Id, 0));
        await manager.DeleteMailRuleAsync(temp.Box, saved.Id, saved.Revision);
        Assert.Empty(await manager.ListRulesAsync(temp.Box));
        Assert.Equal(2, changes);
        Assert.Equal("Rules run on this PC while SelveNex is running.", manager.RuleEngineStatus(temp.Box));
    }

    [Fact]
    public async Task Ending_a_mailbox_pass_closes_it_as_cancelled_and_keeps_its_coverage()
    {
        await using var temp = await TempCatalog.OpenAsync();
        await temp.Catalog.CreateMailboxRetentionAsync(temp.Box, TempCatalog.Folders("INBOX", "Trash"), None);
        await using var manager = await OpenManagerAsync(temp);
        var started = (await manager.MailboxRetentionStatusAsync(temp.Box, None))!.Job;
        Assert.False(started.Ended);

        await manager.EndMailboxPassAsync(temp.Box);

        var ended = (await manager.MailboxRetentionStatusAsync(temp.Box, None))!.Job;
        Assert.True(ended.Ended && ended.Cancelled);
        Assert.Equal(started.Id, ended.Id);
        var coverage = await manager.MailboxCoverageAsync(temp.Box, ended.Id, 0, None);
        Assert.Equal(["INBOX", "Trash"], coverage.Select(f => f.Folder));
        // Ending an ended pass changes nothing.
        await manager.EndMailboxPassAsync(temp.Box);
        Assert.Equal(ended.Revision, (await manager.MailboxRetentionStatusAsync(temp.Box, None))!.Job.Revision);
    }
}

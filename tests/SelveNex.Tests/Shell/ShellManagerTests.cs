/*
 * Opens a temporary catalog, creates a retention job for one mailbox, then hands the same root to
 * ProviderMailboxManager. The test checks that ending the mailbox pass marks that job ended and
 * cancelled without dropping its folder coverage, and that ending it again leaves the job's
 * revision unchanged.
 */
using SelveNex.Providers;
using SelveNex.Tests.Catalog;
using Xunit;

namespace SelveNex.Tests.Shell;

/// <summary>The manager calls Manage mailboxes makes, over a catalog saved on disk.</summary>
public sealed class ShellManagerTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    private static async Task<ProviderMailboxManager> OpenManagerAsync(TempCatalog temp)
    {
        // The test's catalog is disposed before the manager opens the same root, and the field is
        // nulled so nothing reaches the disposed instance.
        await temp.Catalog.DisposeAsync();
        temp.Catalog = null!;
        return await ProviderMailboxManager.OpenAsync(temp.Root, new WorkMailProviderFactory(), None, temp.Protection);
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

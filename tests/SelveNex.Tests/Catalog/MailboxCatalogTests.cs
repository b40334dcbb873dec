/*
 * Checks the catalog's mailbox list, the saved presentation (mailbox order and main mailbox),
 * folder list replacement, and the header cache. Presentation saves carry the revision that was
 * read, so a save built from an older read is refused. Removing a mailbox takes it out of the
 * list, the saved order and the main-mailbox slot, and blocks it from reconnecting. The header
 * test closes the catalog and reads the raw database file to show that header text does not appear
 * in it as UTF-8.
 */
using SelveNex.Providers;
using Xunit;

namespace SelveNex.Tests.Catalog;

public sealed class MailboxCatalogTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Mailboxes_are_saved_ordered_and_removed_mailboxes_stay_removed()
    {
        await using var temp = await TempCatalog.OpenAsync();
        var second = new ProviderMailbox(Guid.NewGuid(), Guid.NewGuid(), "Home", "home@example.com", "eu-west-1");
        var third = new ProviderMailbox(Guid.NewGuid(), Guid.NewGuid(), "Club", "club@example.com", "eu-west-1");
        await temp.Catalog.SaveConnectionAsync(second, TempCatalog.Folders("INBOX"), None);
        await temp.Catalog.SaveConnectionAsync(third, TempCatalog.Folders("INBOX"), None);
        // Three mailboxes: the one TempCatalog.OpenAsync connected plus the two saved here.
        Assert.Equal(3, (await temp.Catalog.MailboxesAsync(None)).Count);
        // These are the folders from TempCatalog's connection; the paths are sorted so the check
        // does not depend on storage order.
        Assert.Equal(["INBOX", "Trash"], (await temp.Catalog.FoldersAsync(temp.Box, None)).Select(f => f.Path).Order());

        var presentation = await temp.Catalog.MailboxPresentationAsync(None);
        // The order puts third first and names second as the main mailbox; the result comes back
        // with the new order.
        var saved = await temp.Catalog.SaveMailboxPresentationAsync(presentation, [third.Id, second.Id, temp.Box.Id], second.Id, None);
        Assert.Equal([third.Id, second.Id, temp.Box.Id], saved.MailboxOrder);
        // A writer holding the old revision is refused.
        await Assert.ThrowsAsync<ProviderMailboxException>(() =>
            temp.Catalog.SaveMailboxPresentationAsync(presentation, [temp.Box.Id, second.Id, third.Id], null, None));

        // True on the first removal and false on the second, since the mailbox is already removed.
        Assert.True(await temp.Catalog.RemoveMailboxAsync(second, None));
        Assert.False(await temp.Catalog.RemoveMailboxAsync(second, None));
        Assert.True(await temp.Catalog.IsRemovedAsync(second, None));
        // A second removal keeps the order and main mailbox readable and savable.
        Assert.True(await temp.Catalog.RemoveMailboxAsync(third, None));
        Assert.Equal(2, (await temp.Catalog.RemovedMailboxesAsync(None)).Count);
        Assert.Equal([temp.Box.Id], (await temp.Catalog.MailboxesAsync(None)).Select(b => b.Id));
        // Both the activity check and a new connection save for a removed mailbox throw.
        await Assert.ThrowsAsync<ProviderMailboxException>(() => temp.Catalog.RequireActiveMailboxAsync(second, None));
        await Assert.ThrowsAsync<ProviderMailboxException>(() => temp.Catalog.SaveConnectionAsync(second, TempCatalog.Folders("INBOX"), None));
        var after = await temp.Catalog.MailboxPresentationAsync(None);
        Assert.Equal([temp.Box.Id], after.MailboxOrder);
        // The main mailbox was second, which is now removed, so it reads null and the order keeps
        // only the remaining mailbox.
        Assert.Null(after.MainMailboxId);
        Assert.Equal(temp.Box.Id, (await temp.Catalog.SaveMailboxPresentationAsync(after, [temp.Box.Id], temp.Box.Id, None)).MainMailboxId);
    }

    [Fact]
    public async Task A_whole_folder_list_drops_folders_the_server_no_longer_lists()
    {
        await using var temp = await TempCatalog.OpenAsync();
        // The saved list replaces the earlier one: "Trash" from OpenAsync is gone and "Archive" is
        // added.
        await temp.Catalog.SaveConnectionAsync(temp.Box, TempCatalog.Folders("INBOX", "Archive"), None);
        Assert.Equal(["Archive", "INBOX"], (await temp.Catalog.FoldersAsync(temp.Box, None)).Select(f => f.Path).Order());
    }

    [Fact]
    public async Task Headers_are_cached_paged_newest_first_and_encrypted_at_rest()
    {
        await using var temp = await TempCatalog.OpenAsync();
        var headers = Enumerable.Range(1, 60).Select(i => TempCatalog.Header((uint)i)).ToArray();
        Assert.True(await temp.Catalog.SaveHeadersAsync(temp.Box, headers, None, DateTimeOffset.UtcNow));
        var first = await temp.Catalog.HeadersAsync(temp.Box, "INBOX", null, None);
        // Sixty headers give a first page of 50 that starts at UID 60, because Header dates each
        // message uid minutes after a fixed base and the page is newest first.
        Assert.Equal(50, first.Count);
        Assert.Equal(60u, first[0].Uid);
        var preview = await temp.Catalog.LocalPreviewAsync(temp.Box, "INBOX", 5, None);
        Assert.Equal(5, preview.Headers.Count);

        await temp.ReopenAsync();
        Assert.Equal(50, (await temp.Catalog.HeadersAsync(temp.Box, "INBOX", null, None)).Count);
        // Disposing releases the database file so it can be read whole.
        await temp.Catalog.DisposeAsync();
        var raw = await File.ReadAllBytesAsync(Path.Combine(temp.Root, "provider-catalog.db"));
        var text = System.Text.Encoding.UTF8.GetString(raw);
        // The subject, sender address and mailbox address used by TempCatalog must not appear as
        // UTF-8 text in the file.
        Assert.DoesNotContain("Quarterly plan", text);
        Assert.DoesNotContain("ana@example.com", text);
        Assert.DoesNotContain("pia@selvenex.test", text);
        // Cleared so TempCatalog.DisposeAsync does not dispose the catalog a second time.
        temp.Catalog = null!;
    }
}

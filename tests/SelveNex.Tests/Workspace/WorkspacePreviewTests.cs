/*
 * Exercises the preview mailbox sources and the on-disk preference stores without any window. The
 * local preview seeds twelve sample messages into a database file, keeps unread counts in step
 * with mutations and keeps state across reload and reopen. The in-memory preview is searched word
 * by word over its live collection. Each preference store is written, read back through a new
 * instance, then fed damaged files to show its fallback.
 */
using System.Text;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using SelveNex.Providers;
using SelveNex.Themes;
using SelveNex.Workspace;

namespace SelveNex.Tests.Workspace;

public sealed class WorkspacePreviewTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp directory, removed with its contents by Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("selvenex-workspace-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task LocalPreviewCreatesSamplesReloadsAndAppliesMutations()
    {
        var path = Path.Combine(_root, "PreviewStore", "v1", "mail.db");
        await using (var preview = await LocalPreviewMailboxDataSource.CreateAsync(path))
        {
            Assert.Equal(12, preview.Messages.Count);
            Assert.Equal("Property inspection — revised schedule", preview.Messages[0].Subject);
            var inbox = preview.Folders.Single(f => f.Name == "Inbox");
            // Inbox starts at 4 unread and moves 4 → 3 (first message read) → 2 (unread invoice
            // deleted) → 3 (invoice restored).
            Assert.Equal(4, inbox.UnreadCount);
            // The section entry in the folder list carries no unread count.
            Assert.Equal(0, preview.Folders.Single(f => f.IsSection).UnreadCount);

            var first = preview.Messages[0];
            await preview.MutateAsync(first.Id, LocalMailMutationKind.SetUnread, false);
            Assert.False(first.IsUnread);
            Assert.Equal(3, inbox.UnreadCount);
            var invoice = preview.Messages[1];
            await preview.MutateAsync(invoice.Id, LocalMailMutationKind.Delete);
            // The deleted message now counts as unread in Deleted instead of Inbox.
            Assert.Equal(LocalMailFolder.Deleted, invoice.StoredFolder);
            Assert.Equal(2, inbox.UnreadCount);
            Assert.Equal(1, preview.Folders.Single(f => f.Name == "Deleted").UnreadCount);
            // Mutations carry the stored version, so a second one on the same message succeeds.
            await preview.MutateAsync(invoice.Id, LocalMailMutationKind.Restore);
            Assert.Equal(3, inbox.UnreadCount);
            // An unknown id throws KeyNotFoundException rather than being ignored.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => preview.MutateAsync("missing", LocalMailMutationKind.Archive));

            await preview.ReloadAsync();
            Assert.Equal(12, preview.Messages.Count);
            // After reload, the read state set above comes back from the database.
            Assert.False(preview.Messages.Single(m => m.Subject == first.Subject).IsUnread);
        }

        // Reopening the same database reuses the sample keys instead of adding copies.
        await using var reopened = await LocalPreviewMailboxDataSource.CreateAsync(path);
        // Reopening still shows twelve messages, not twenty-four.
        Assert.Equal(12, reopened.Messages.Count);
    }

    [Fact]
    public async Task InMemoryPreviewSearchFindsMessages()
    {
        var preview = new PreviewMailboxDataSource();
        Assert.Equal(12, preview.Messages.Count);
        // The search holds the preview's live collection, as the later Add shows.
        var search = new PreviewEmailIntelligenceSearch(preview.Messages);

        var smart = await search.SearchAsync(new EmailSearchRequest("invoice payment"));
        var hit = Assert.Single(smart.Hits);
        // "invoice payment" hits only the message whose subject starts with "Invoice".
        Assert.Equal(preview.Messages.Single(m => m.Subject.StartsWith("Invoice")).Id, hit.MessageId);

        // Every word must match, but not as one phrase; Exact needs the phrase.
        Assert.Single((await search.SearchAsync(new EmailSearchRequest("payment invoice"))).Hits);
        // Exact mode needs the words in the given order as one phrase.
        Assert.Empty((await search.SearchAsync(new EmailSearchRequest("payment invoice", EmailSearchMode.Exact))).Hits);
        Assert.Equal(2, (await search.SearchAsync(new EmailSearchRequest("northstar"))).Hits.Count);
        // A blank query returns no hits rather than matching everything.
        Assert.Empty((await search.SearchAsync(new EmailSearchRequest("   "))).Hits);

        // The search follows the live collection.
        preview.Messages.Add(new MailMessageItem("Ada", "ada@example.com", "Quarterly zebra count", "", "Now", "1 KB", "Work", "body"));
        // Upper-case ZEBRA still finds the added subject, so matching ignores case.
        Assert.Single((await search.SearchAsync(new EmailSearchRequest("ZEBRA"))).Hits);
    }

    [Fact]
    public async Task PreferenceStoresSaveReadBackAndFallBackFromADamagedFile()
    {
        var theme = Path.Combine(_root, "SelveNex", "theme.json");
        // A missing file gives the default passed in.
        Assert.Equal(MailThemePreference.Dark, new MailThemePreferenceStore(theme).LoadOrDefault(MailThemePreference.Dark));
        Assert.True(new MailThemePreferenceStore(theme).TrySave(MailThemePreference.NeutralDark));
        // An undefined value is not stored, so the earlier choice stays.
        Assert.False(new MailThemePreferenceStore(theme).TrySave((MailThemePreference)42));
        Assert.Equal(MailThemePreference.NeutralDark, new MailThemePreferenceStore(theme).LoadOrDefault());
        // A numeric string, an unknown name and broken JSON each fall back to the given default.
        foreach (var damaged in new[] { "{\"Theme\":\"7\"}", "{\"Theme\":\"Purple\"}", "not json" })
        {
            File.WriteAllText(theme, damaged);
            Assert.Equal(MailThemePreference.Light, new MailThemePreferenceStore(theme).LoadOrDefault(MailThemePreference.Light));
        }

        var path = Path.Combine(_root, "SelveNex", "appearance.json");
        var store = new MailAppearancePreferencesStore(path);
        Assert.Equal(MailLayoutState.ClassicBottom, store.LoadOrDefault());
        var layout = MailLayoutState.FocusedRight with
        {
            Separators = MessageSeparatorMode.Defined,
            ShowAllMailboxes = true,
            ExpandedFolderWidth = 320,
            MessageColumns = new MailMessageColumnLayout("subject,from", "subject,from"),
            NormalColumns = new MailColumnWidths(30, 30, 30, 200, 400, 150, 80, 100),
            WheelPixelsPerNotch = 48,
        };
        Assert.True(store.TrySave(layout));
        var read = new MailAppearancePreferencesStore(path).LoadOrDefault();
        // NormalColumns is compared on its own; every other layout field must round-trip
        // unchanged.
        Assert.Equal(layout with { NormalColumns = null }, read with { NormalColumns = null });
        Assert.Equal(layout.NormalColumns, read.NormalColumns);
        // Truncated JSON and an unknown ReadingPane value both load as ClassicBottom.
        foreach (var damaged in new[] { "{ \"ReadingPane\": \"Right\", ", "{ \"ReadingPane\": \"Sideways\", \"FolderPane\": \"Expanded\", \"Density\": \"Compact\", \"Separators\": \"None\" }" })
        {
            File.WriteAllText(path, damaged);
            Assert.Equal(MailLayoutState.ClassicBottom, store.LoadOrDefault());
        }

        var sortPath = Path.Combine(_root, "SelveNex", "folder-sort.json");
        var mailbox = Guid.NewGuid();
        var sorts = new MailFolderSortPreferencesStore(sortPath);
        Assert.Null(sorts.Load(mailbox, "INBOX"));
        Assert.True(sorts.TrySave(mailbox, "INBOX", new MailFolderSort(MailFolderSortField.Subject)));
        Assert.True(sorts.TrySave(mailbox, "Archive/2024", new MailFolderSort(MailFolderSortField.Received, true)));
        var reopened = new MailFolderSortPreferencesStore(sortPath);
        Assert.Equal(new MailFolderSort(MailFolderSortField.Subject), reopened.Load(mailbox, "INBOX"));
        Assert.Equal(new MailFolderSort(MailFolderSortField.Received, true), reopened.Load(mailbox, "Archive/2024"));
        // Sorts are kept per mailbox Guid, so another Guid finds nothing for the same folder.
        Assert.Null(reopened.Load(Guid.NewGuid(), "INBOX"));
        // The folder path "Archive/2024" does not appear as text in the saved file.
        Assert.DoesNotContain("Archive", File.ReadAllText(sortPath));
        File.WriteAllText(sortPath, "not json");
        // Damaged content reads as no sort rather than throwing.
        Assert.Null(reopened.Load(mailbox, "INBOX"));
        // A save over a damaged file starts a fresh one.
        Assert.True(reopened.TrySave(mailbox, "INBOX", new MailFolderSort(MailFolderSortField.Size, true)));
        // The older instance sees the new save, so Load reads the file rather than a cached copy.
        Assert.Equal(new MailFolderSort(MailFolderSortField.Size, true), sorts.Load(mailbox, "INBOX"));

        var ai = Path.Combine(_root, "SelveNex", "ai-settings.protected");
        var saved = new MailAiSettings(MailAiMode.OpenAIKey, "gpt-5.4", "sk-secret-" + Guid.NewGuid().ToString("N"), "Be brief.\n  Sign as Ann.", "French");
        // With no file yet, loading gives MailAiSettings.Default.
        Assert.Equal(MailAiSettings.Default, await new ProtectedMailAiSettingsStore(ai).LoadAsync());
        await new ProtectedMailAiSettingsStore(ai).SaveAsync(saved);
        // The whole record, prompt text with its line break and the language included,
        // round-trips.
        Assert.Equal(saved, await new ProtectedMailAiSettingsStore(ai).LoadAsync());
        // The key is stored encrypted, never as text.
        Assert.DoesNotContain(saved.ApiKey, Encoding.UTF8.GetString(await File.ReadAllBytesAsync(ai)));
    }
}

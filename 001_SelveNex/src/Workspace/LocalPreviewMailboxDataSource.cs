/*
 * Presents a fixed set of sample messages as a mailbox backed by a SQLite local mail store.
 * CreateAsync opens the store at the given path, registers a fixed account, imports each sample
 * and then reloads. ReloadAsync replaces both the snapshot dictionary and the Messages collection
 * from one listing. MutateAsync sends a change with the snapshot's version, keeps the returned
 * message as the new snapshot and copies its unread, flagged and folder state onto the visible
 * item. Folder unread counts are recomputed after each reload and each mutation that finds its
 * item, using LocalPreviewFolderFilter.
 */
using SelveNex.LocalStore;
using System.Collections.ObjectModel;
using System.Globalization;

namespace SelveNex.Workspace;

internal sealed class LocalPreviewMailboxDataSource : IMailboxDataSource, IMailboxActions, IAsyncDisposable
{
    /// <summary>
    /// A fixed ID, so every open of a database uses the same account for import, listing and
    /// mutation.
    /// </summary>
    internal static readonly Guid AccountId = new("95c589bb-44d0-4e30-86e1-1f1de270c32a");
    readonly ILocalMailStore _store;
    /// <summary>
    /// Latest stored message per N-format ID; its Version is what MutateAsync sends with the next
    /// change.
    /// </summary>
    readonly Dictionary<string, StoredMailMessage> _snapshots = new(StringComparer.Ordinal);

    public string DisplayName => "Saved local preview";
    public IReadOnlyList<MailFolderItem> Folders { get; } = MailboxPreviewSamples.CreateFolders()
        .Select(folder => new MailFolderItem(folder.Name, folder.IconKey, 0, folder.IsSection)).ToArray();
    public ObservableCollection<MailMessageItem> Messages { get; } = [];

    private LocalPreviewMailboxDataSource(ILocalMailStore store) => _store = store;

    public static async Task<LocalPreviewMailboxDataSource> CreateAsync(
        string databasePath,
        CancellationToken cancellationToken = default)
    {
        var store = await SqliteLocalMailStore.OpenAsync(databasePath, cancellationToken: cancellationToken);
        try
        {
            await store.EnsureAccountAsync(AccountId, "Synthetic Mail Preview", cancellationToken);
            var samples = MailboxPreviewSamples.CreateMessages();
            for (var index = samples.Count - 1; index >= 0; index--)
            {
                var message = samples[index];
                await store.ImportAsync(new LocalMailImport(
                    AccountId,
                    "synthetic-preview-v1",
                    index.ToString(CultureInfo.InvariantCulture),
                    new MailTextContent(
                        message.Sender,
                        message.Address,
                        message.Subject,
                        message.Preview,
                        message.Body,
                        DisplayReceived: message.Received,
                        DisplaySize: message.Size,
                        Category: message.Category),
                    message.HasAttachment
                        ? [new ImportedMailAttachment("preview-attachment", message.AttachmentName, "application/octet-stream", null)]
                        : [],
                    null,
                    message.IsUnread,
                    message.IsFlagged),
                    cancellationToken);
            }

            var source = new LocalPreviewMailboxDataSource(store);
            await source.ReloadAsync(cancellationToken);
            return source;
        }
        catch
        {
            await store.DisposeAsync();
            throw;
        }
    }

    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        // Reads the first page of at most 200 messages. A next cursor means more messages exist
        // than the preview expects, so the reload fails rather than show a partial list.
        var page = await _store.ListAsync(AccountId, null, null, 200, cancellationToken);
        if (page.NextBeforeSequence is not null)
            throw new LocalMailStoreException(
                "The synthetic preview profile contains unexpected additional messages.");
        // Checked before clearing, so a cancelled reload leaves the current messages in place.
        cancellationToken.ThrowIfCancellationRequested();
        _snapshots.Clear();
        Messages.Clear();
        foreach (var message in page.Messages)
        {
            var id = message.Id.ToString("N");
            // Add throws on a duplicate ID rather than overwriting an entry.
            _snapshots.Add(id, message);
            Messages.Add(Project(message));
        }
        UpdateFolderCounts();
    }

    public async Task MutateAsync(
        string messageId,
        LocalMailMutationKind kind,
        bool value = false,
        CancellationToken cancellationToken = default)
    {
        if (!_snapshots.TryGetValue(messageId, out var snapshot))
            throw new KeyNotFoundException("Local message not found.");
        var updated = await _store.MutateAsync(new LocalMailMutation(
            AccountId,
            snapshot.Id,
            snapshot.Version,
            Guid.NewGuid(),
            kind,
            value),
            cancellationToken);
        // Keeping the returned message means the next mutation sends its new version.
        _snapshots[messageId] = updated;
        var item = Messages.FirstOrDefault(item => item.Id == messageId);
        // If the item is missing from Messages, the recount is skipped, though the snapshot is
        // still updated.
        if (item is null)
            return;
        item.IsUnread = updated.IsUnread;
        item.IsFlagged = updated.IsFlagged;
        item.StoredFolder = updated.Folder;
        UpdateFolderCounts();
    }

    /// <summary>
    /// Section rows always show 0. Other folders count the unread messages the filter places in
    /// them, so one unread Inbox message also counts under Needs attention and All mail.
    /// </summary>
    void UpdateFolderCounts()
    {
        foreach (var folder in Folders)
            folder.UnreadCount = folder.IsSection
                ? 0
                : Messages.Count(message => message.IsUnread && LocalPreviewFolderFilter.Matches(message, folder.Name));
    }

    /// <summary>
    /// Copies display text into an item. Attachments shrink to a flag and the first file name, and
    /// the ID uses the same N format as the snapshot keys.
    /// </summary>
    static MailMessageItem Project(StoredMailMessage message)
    {
        var text = message.Content.Text;
        return new(text.Sender, text.Address, text.Subject, text.Preview,
            text.DisplayReceived, text.DisplaySize, text.Category, text.Body,
            message.IsUnread, message.IsFlagged, message.Content.Attachments.Length != 0,
            message.Content.Attachments.FirstOrDefault()?.FileName, message.Id.ToString("N"))
        { StoredFolder = message.Folder };
    }

    public ValueTask DisposeAsync() => _store.DisposeAsync();
}

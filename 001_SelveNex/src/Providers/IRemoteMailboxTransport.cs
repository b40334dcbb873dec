/*
 * Declares a remote mailbox connection: connect, list folders and items, fetch originals, run
 * per-message actions and append sent mail, with items named by RemoteIdEntry and folders
 * identified by RemoteFolderIdentity. Default members give a working fallback for previews and
 * read-state batches built from ReadItemsAsync and ExecuteAsync, report an unknown unread count,
 * and make every optional delete and inbox-flag operation fail with "unsupported_action".
 */
using System.Security;

namespace SelveNex.Providers;

internal sealed record RemoteIdEntry(
    string Id,
    uint Uid,
    string ChangeKey,
    ProviderHeader Header,
    bool Hidden = false);

internal sealed record RemoteFolderIdentity(
    string Id,
    uint Epoch,
    uint NextUid,
    bool Initialized = false);

internal interface IRemoteMailboxTransport : IAsyncDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(string address, SecureString password, CancellationToken token);
    Task<IReadOnlyList<RemoteMailFolder>> ReadFoldersAsync(CancellationToken token);
    Task<IReadOnlyList<RemoteMailItem>> ReadItemsAsync(RemoteMailFolder folder, CancellationToken token);
    Task<byte[]> ReadOriginalAsync(RemoteIdEntry item, CancellationToken token);
    Task<RemoteMailItem> ExecuteAsync(RemoteIdEntry item, MailMessageAction action, RemoteMailFolder? destination, CancellationToken token);
    Task AppendSentAsync(byte[] mime, CancellationToken token);
    Task<IReadOnlyList<RemoteMailItem>> ReadFlagsAsync(IReadOnlyList<RemoteIdEntry> items, CancellationToken token);
    Task<IReadOnlyDictionary<string, bool>> ReadInboxFlagsAsync(RemoteMailFolder folder, CancellationToken token) =>
        Task.FromException<IReadOnlyDictionary<string, bool>>(new ProviderMailboxException("unsupported_action"));

    /// <summary>
    /// Loads every item of the folder before trimming, so a folder of 120 items yields its 50
    /// newest by ReceivedAt plus the full count of 120.
    /// </summary>
    async Task<RemoteMailPreview> ReadPreviewAsync(RemoteMailFolder folder, CancellationToken token)
    {
        var all = await ReadItemsAsync(folder, token).ConfigureAwait(false);
        return new RemoteMailPreview(all.OrderByDescending(i => i.Header.ReceivedAt).Take(50).ToArray(), all.Count);
    }

    /// <summary>
    /// One ExecuteAsync per item, in list order; a failure stops the loop, leaving the items before
    /// it already changed.
    /// </summary>
    async Task SetReadBatchAsync(IReadOnlyList<RemoteIdEntry> items, bool unread, CancellationToken token)
    {
        foreach (var item in items)
            await ExecuteAsync(
                item,
                unread ? MailMessageAction.MarkUnread : MailMessageAction.MarkRead,
                null,
                token).ConfigureAwait(false);
    }

    /// <summary>
    /// Null means the count is unknown, not zero.
    /// </summary>
    Task<int?> ReadUnreadAsync(RemoteMailFolder folder, CancellationToken token) =>
        Task.FromResult<int?>(null);

    Task DeleteBatchAsync(
        IReadOnlyList<RemoteIdEntry> items,
        RemoteMailFolder trash,
        bool permanent,
        CancellationToken token) =>
        Task.FromException(new ProviderMailboxException("unsupported_action"));
    /// <summary>
    /// False by default, matching the review and delete defaults below that fail with
    /// "unsupported_action".
    /// </summary>
    bool SupportsFolderDeletion => false;
    Task<FolderDeletionTarget> ReviewFolderDeletionAsync(RemoteMailFolder folder, CancellationToken token) =>
        Task.FromException<FolderDeletionTarget>(new ProviderMailboxException("unsupported_action"));
    Task DeleteFolderAsync(FolderDeletionTarget target, CancellationToken token) =>
        Task.FromException(new ProviderMailboxException("unsupported_action"));
}

using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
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
    /// The preview keeps the 50 most recently received items, but the count is taken from the whole
    /// folder, so 120 items give 50 entries and a total of 120.
    /// </summary>
    async Task<RemoteMailPreview> ReadPreviewAsync(RemoteMailFolder folder, CancellationToken token)
    {
        var all = await ReadItemsAsync(folder, token).ConfigureAwait(false);
        return new RemoteMailPreview(all.OrderByDescending(i => i.Header.ReceivedAt).Take(50).ToArray(), all.Count);
    }

    /// <summary>
    /// Each item is sent as its own action in order; a failure stops the loop and leaves earlier
    /// items already changed.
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
    /// Null means the transport cannot report an unread count, which is different from a count of
    /// zero.
    /// </summary>
    Task<int?> ReadUnreadAsync(RemoteMailFolder folder, CancellationToken token) =>
        Task.FromResult<int?>(null);

    Task DeleteBatchAsync(
        IReadOnlyList<RemoteIdEntry> items,
        RemoteMailFolder trash,
        bool permanent,
        CancellationToken token) =>
        Task.FromException(new ProviderMailboxException("unsupported_action"));
    bool SupportsFolderDeletion => false;
    Task<FolderDeletionTarget> ReviewFolderDeletionAsync(RemoteMailFolder folder, CancellationToken token) =>
        Task.FromException<FolderDeletionTarget>(new ProviderMailboxException("unsupported_action"));
    Task DeleteFolderAsync(FolderDeletionTarget target, CancellationToken token) =>
        Task.FromException(new ProviderMailboxException("unsupported_action"));
}

internal sealed class WorkMailProviderFactory : IBoundedMailProviderFactory, IReadOnlyMailProviderFactory, IScopedMailProviderFactory
{
    public IReadOnlyMailProvider Create(
        ProviderMailbox mailbox,
        ProviderMailboxCatalog catalog,
        int? maximumFolderWorkers)
    {
        // A null parse means a hosted region name rather than custom server settings; only then is
        // the CPU-based worker count used, while custom IMAP settings default to 4.
        var settings = CustomMailConnection.Parse(mailbox.Region);
        if (settings is null || settings.Protocol is CustomMailProtocol.Imap)
            return Create(mailbox.Region, maximumFolderWorkers
                ?? (settings is null
                    ? MailDownloadConcurrency.ForCpu(Environment.ProcessorCount)
                    : 4));
        if (settings.Protocol == CustomMailProtocol.Pop3)
            return new MappedMailProvider(
                mailbox,
                catalog,
                new Pop3MailboxTransport(settings));

        // Custom servers get 1 to 4 folder workers; with no requested value and 16 logical
        // processors, Min gives 16 and the clamp gives 4.
        var width = Math.Clamp(
            maximumFolderWorkers
                ?? Math.Min(Environment.ProcessorCount, 4),
            1,
            4);
        // Each call builds a separate provider with its own transport, so every pooled slot gets
        // an independent connection.
        IReadOnlyMailProvider Transport() => new MappedMailProvider(
            mailbox, catalog, new ExchangeMailboxTransport(settings));
        // Four transports are always created before the pool, which holds width minus one more, so
        // a width of 4 yields 7 providers and a width of 1 yields 4.
        return new WorkMailResponsiveProvider(
            Transport(), Transport(), Transport(), Transport(),
            Enumerable.Range(1, width - 1)
                .Select(_ => Transport())
                .ToArray(),
            TimeSpan.FromMilliseconds(500));
    }

    public IReadOnlyMailProvider Create(string region) =>
        Create(region, region == "google-gmail"
            ? 4
            : MailDownloadConcurrency.ForCpu(
                Environment.ProcessorCount));

    /// <summary>
    /// The caller's worker count is clamped to 1..4 only for Gmail; other regions receive it
    /// unchanged.
    /// </summary>
    public IReadOnlyMailProvider Create(string region, int maximumFolderWorkers) =>
        region == "google-gmail" ? WorkMailResponsiveProvider.Gmail(
            GmailClientConfiguration.Load(),
            Math.Clamp(maximumFolderWorkers, 1, 4))
        : new WorkMailResponsiveProvider(
            region, maximumFolderWorkers: maximumFolderWorkers);
}

using System.Security;

namespace SelveNex.Providers;

internal interface IReadOnlyMailProviderFactory
{
    IReadOnlyMailProvider Create(string region);
}

/// <summary>
/// maximumFolderWorkers caps concurrent folder work per provider.
/// </summary>
internal interface IBoundedMailProviderFactory : IReadOnlyMailProviderFactory
{
    IReadOnlyMailProvider Create(
        string region,
        int maximumFolderWorkers);
}

// Composition-only mailbox-scoped shell construction.
internal interface IScopedMailProviderFactory : IReadOnlyMailProviderFactory
{
    IReadOnlyMailProvider Create(
        ProviderMailbox mailbox,
        ProviderMailboxCatalog catalog,
        int? maximumFolderWorkers);
}

// Exact first-stage screening facts for startup. Read-only.
internal interface IStartupInboxFlagProvider
{
    Task<StartupInboxFlagSnapshot> ReadStartupInboxFlagsAsync(
        string folder,
        CancellationToken token);
}

internal interface IProviderRuleFlagTransport
{
    /// <summary>
    /// The epoch ties the uids to one folder state; uids from another epoch do not apply.
    /// </summary>
    Task<RuleFlagObservation> ReadRuleFlagsAsync(
        string folder,
        uint epoch,
        IReadOnlyList<uint> uids,
        CancellationToken token);
}

internal interface IWritableMailProvider
{
    /// <summary>
    /// A null destination is used by actions that do not move mail.
    /// </summary>
    Task<ProviderActionResult> ExecuteAsync(
        ProviderHeader header,
        MailMessageAction action,
        string? destination,
        CancellationToken token);
    Task AppendSentAsync(byte[] mime, CancellationToken token);
}

internal interface IRecoverableActionConnection
{
    /// <summary>
    /// CanRecoverActions says whether EnsureActionConnectionAsync can reconnect.
    /// </summary>
    bool ActionConnected { get; }
    bool CanRecoverActions { get; }
    Task EnsureActionConnectionAsync(CancellationToken token);
}

internal enum FolderRemovalSyncState
{
    Queued,
    Working,
    NeedsAttention,
    Completed
}

internal interface IMarkReadMailProvider
{
    Task MarkReadAsync(ProviderHeader header, CancellationToken token);
}

internal interface IMailSubmissionTransport
{
    Task SubmitAsync(
        string region,
        string address,
        SecureString password,
        byte[] mime,
        CancellationToken token);
}

internal interface ICheckMailSubmissionTransport
{
    Task VerifyConnectionAsync(
        string selector,
        string address,
        SecureString password,
        CancellationToken token);
}

/// <summary>
/// Device-local mailbox passwords; ForgetAsync removes the saved one.
/// </summary>
internal interface IDeviceMailboxCredentials
{
    Task SaveAsync(
        ProviderMailbox box,
        SecureString password,
        CancellationToken token);
    Task<SecureString?> ReadAsync(
        ProviderMailbox box,
        CancellationToken token);
    Task ForgetAsync(ProviderMailbox box, CancellationToken token);
}

internal interface IEmptyTrashObserver
{
    Task<EmptyTrashObservation> ObserveEmptyTrashAsync(
        string folder,
        CancellationToken token);
}

// Distinct from message mail removal. Implementations must distinguish
// missing/mismatched metadata from transient, authentication and protocol
// failures; callers must not convert an unknown outcome into Mail-only state.
internal interface IFolderDeletionTransport
{
    bool SupportsFolderDeletion { get; }

    // The target has one bounded non-sensitive reason and never carries
    // provider detail into the confirmation sheet.
    Task<FolderDeletionTarget> ReviewFolderDeletionAsync(
        string path,
        CancellationToken token);

    // Deletes only after the exact confirmed target is still present and safe.
    Task DeleteFolderAsync(
        FolderDeletionTarget target,
        CancellationToken token);
}

// Optional repair after memory is discarded or another instance owns state.
internal interface IRecentOriginalMailProvider
{
    /// <summary>
    /// Results are keyed by uid; headers without an original may be missing from the map.
    /// </summary>
    Task<IReadOnlyDictionary<uint, byte[]>> ReadRecentOriginalBatchAsync(
        IReadOnlyList<ProviderHeader> headers,
        CancellationToken token);
}

internal interface IBulkOriginalMailProvider
{
    /// <summary>
    /// Results are keyed by uid, one raw message per header found.
    /// </summary>
    Task<IReadOnlyDictionary<uint, byte[]>> ReadOriginalBatchAsync(
        IReadOnlyList<ProviderHeader> headers,
        CancellationToken token);
}

namespace SelveNex.Providers;

/// <summary>
/// Folder-wide actions of a provider: mark a folder read or unread, move its messages to Trash and
/// empty Trash, in batches of at most MaximumCommandBatch UIDs from a prepared membership. A
/// provider that cannot do one of the optional steps reports "unsupported_action".
/// </summary>
internal interface IProviderFolderActionTransport
{
    int MaximumCommandBatch { get; }

    /// <summary>
    /// Null means the provider cannot count the folder's unread messages.
    /// </summary>
    Task<FolderUnreadObservation?> ReadFolderUnreadAsync(string folder, CancellationToken token);

    Task<FolderActionMembership> PrepareFolderActionAsync(string folder, MailMessageAction action, CancellationToken token);

    Task SetFolderReadBatchAsync(FolderActionMembership membership, IReadOnlyList<uint> uids, bool unread, CancellationToken token);

    Task<FolderMoveResult> MoveFolderBatchToTrashAsync(FolderActionMembership membership, IReadOnlyList<uint> uids, CancellationToken token);

    Task<FolderMoveResult> EmptyFolderBatchAsync(FolderActionMembership membership, IReadOnlyList<uint> uids, CancellationToken token);

    /// <summary>
    /// Null means the batch no longer matches the folder and cannot be judged.
    /// </summary>
    Task<PurgeBatchObservation?> InspectPurgeBatchAsync(FolderActionMembership membership, CancellationToken token) =>
        Task.FromException<PurgeBatchObservation?>(new ProviderMailboxException("unsupported_action"));

    Task<FolderActionMembership> PrepareTrashReviewMembershipAsync(string folder, CancellationToken token) =>
        Task.FromException<FolderActionMembership>(new ProviderMailboxException("unsupported_action"));

    Task<Dictionary<uint, ulong>> ReadFolderMoveGmailIdsAsync(FolderActionMembership membership, IReadOnlyList<uint> uids, CancellationToken token) =>
        Task.FromException<Dictionary<uint, ulong>>(new ProviderMailboxException("unsupported_action"));
}

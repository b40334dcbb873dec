using System.Collections.ObjectModel;
using SelveNex.Composition;
using SelveNex.Providers;

namespace SelveNex.Workspace;

/// <summary>
/// The connected mailbox view as the mailbox page, the Get Mail window and the archive status line
/// use it. RealMailboxWorkspace is the one implementation.
/// </summary>
internal interface IRealMailboxWorkspace : IMailboxDataSource
{
    /// <summary>
    /// This carries no change data, so listeners have to read the properties below again to learn
    /// what moved.
    /// </summary>
    event EventHandler? Changed;
    /// <summary>
    /// This carries the one row whose unread look changed, so a listener can redraw that row alone.
    /// </summary>
    event Action<MailMessageItem>? UnreadPresentationChanged;

    // Mailboxes and folders.
    ObservableCollection<MailboxChoice> Mailboxes { get; }
    ObservableCollection<MailboxFolderGroup> MailboxGroups { get; }
    IReadOnlyList<MailboxFolderNode> FolderTree { get; }
    MailboxChoice? SelectedMailbox { get; }
    string? FolderPath { get; }
    Task InitializeAsync(CancellationToken token);
    Task SelectMailboxAsync(Guid id, CancellationToken token);
    Task SelectFolderAsync(string path, CancellationToken token);
    /// <summary>
    /// Selects a mailbox and one of its folders in a single call, instead of SelectMailboxAsync
    /// followed by SelectFolderAsync.
    /// </summary>
    Task SelectMailboxFolderAsync(Guid mailbox, string path, CancellationToken token);
    Task SetShowAllMailboxesAsync(bool enabled, CancellationToken token);

    // The list.
    string Status { get; }
    string PageSummary { get; }
    string SortSummary { get; }
    bool IsLoading { get; }
    bool IsConnected { get; }
    bool IsCheckingStartupInbox { get; }
    string? StartupReadNotice { get; }
    bool HasMore { get; }
    bool HasPrevious { get; }
    bool PaginationEnabled { get; }
    bool IsLocallySorted { get; }
    MailFolderSort? Sort { get; }
    string? NewestMessageId { get; }
    MailTableArrival? LatestArrival { get; }
    bool IsPreparingUnreadView { get; }
    string? UnreadCoverageNotice { get; }
    Task LoadPageAsync(bool next, CancellationToken token);
    Task LoadPreviousPageAsync(CancellationToken token);
    Task SortAsync(MailFolderSort sort, CancellationToken token);
    Task SetPaginationAsync(bool enabled, CancellationToken token);
    Task SetUnreadBrowsingAsync(bool enabled, CancellationToken token);
    void SetListRefreshDeferred(bool deferred);

    // Reading.
    Task OpenMessageAsync(MailMessageItem row, CancellationToken token);
    /// <summary>
    /// This takes no token, so once started it cannot be cancelled.
    /// </summary>
    Task MarkSelectedMessageReadAsync(MailMessageItem row);
    /// <summary>
    /// The token is optional here, unlike the other reading calls. The default token never cancels.
    /// </summary>
    Task ConfirmDisplayedAsync(MailMessageItem row, CancellationToken token = default);
    MailMessageWindowSession? CreateMessageWindowSession(MailMessageItem row);
    LocalFolderHeaderSnapshot? ImagePreloadCapture { get; }
    string? ImagePreloadSourceId(MailMessageItem? row);
    /// <summary>
    /// This takes the mailbox and header directly rather than a row, so it works without a list
    /// row.
    /// </summary>
    Task<Reading.HtmlMailDocument?> ReadSavedHtmlForPreloadAsync(ProviderMailbox box, ProviderHeader header, CancellationToken token);

    // Actions.
    bool CanChangeServer { get; }
    bool CanCompose { get; }
    bool CanFlagMessage(MailMessageItem row);
    bool CanDeleteMessage(MailMessageItem row);
    MailDraftAccess? DraftAccess { get; }
    Task<IMailComposerSessionFactory> NewComposerAsync(CancellationToken token);
    Task<IReadOnlyList<MailDraftInfo>> SavedDraftsAsync(CancellationToken token);
    Task<IMailComposerSessionFactory> RestoreDraftAsync(string id, CancellationToken token);

    // Folder commands and the empty-folder preview.
    Task<IFolderCommandSession?> FolderCommandsAsync(Guid mailboxId, string folder, CancellationToken token);
    bool IsEmptyFolderPreviewPending { get; }
    /// <summary>
    /// Only the prepare step is asynchronous. Begin and Reject return at once for the same review.
    /// </summary>
    Task PrepareEmptyFolderPreviewAsync(FolderRemovalReview review);
    void BeginEmptyFolderPreview(FolderRemovalReview review);
    void RejectEmptyFolderPreview(FolderRemovalReview review);
    Task RefreshAfterFolderRemovalAsync(Guid mailboxId, string folder, CancellationToken token,
        FolderRemovalAdmission? admission = null);
    string? FolderRemovalStatus { get; }
    FolderRemovalPresentation? SelectedFolderRemoval { get; }
    string? SelectedFolderRemovalCheckIssue { get; }
    /// <summary>
    /// This returns a type nested in RealMailboxWorkspace, which ties the interface to that
    /// implementation. It may return null.
    /// </summary>
    RealMailboxWorkspace.FolderReadPresentation? BeginFolderReadPresentation(Guid mailbox, string folder, bool unread);

    // Get Mail and coverage.
    MailFetchProgress? FetchProgress { get; }
    GetMailActionFeedback? GetMailFeedback { get; }
    string RetentionSummary { get; }
    bool CanGetMail { get; }
    bool CanPauseGetMail { get; }
    bool IsRetaining { get; }
    int DownloadWorkerLimit { get; }
    void SetDownloadWorkerLimit(int limit);
    Task RetainMailboxAsync(CancellationToken token);
    void PauseRetention();
    MailboxDownloadCoverage? DownloadCoverage { get; }
    SelectedFolderDownloadCoverage? SelectedFolderCoverage { get; }
    Task RefreshDownloadCoverageAsync(CancellationToken token);

    void SetInboxViewHidden(bool hidden);
}

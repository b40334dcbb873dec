using SelveNex.Providers;

namespace SelveNex.Workspace;

/// <summary>
/// A message that arrived in the listed folder, and its row index on the shown page, so the list
/// can scroll to it.
/// </summary>
internal sealed record MailTableArrival(string MessageId, int Index);

/// <summary>
/// Rows prepared for a publish, keyed by message id, with the ids whose presentation must be
/// refreshed because they are new or an in-place field changed.
/// </summary>
internal sealed class PreparedHeaderRows
    : Dictionary<string, (ProviderMailbox Mailbox, ProviderHeader Header, MailMessageItem Row)>
{
    public PreparedHeaderRows() : base(StringComparer.Ordinal) { }
    public HashSet<string> PresentationChanges { get; } = new(StringComparer.Ordinal);
}

/// <summary>
/// An empty-folder removal shown ahead of its completion: the listed rows it covers are hidden and
/// the folder nodes show the unread count without them, until rows and counts have settled.
/// </summary>
internal sealed class EmptyPreview(FolderRemovalReview review, FolderRemovalPreviewScope scope)
{
    public FolderRemovalReview Review { get; } = review;
    public FolderRemovalPreviewScope Scope { get; } = scope;
    public long? AcceptedAtRevision { get; set; }
    public bool RowsSettled { get; set; }
    public bool CountsSettled { get; set; }
    public bool HidAbsentRows { get; set; }
    public HashSet<MailboxFolderNode> Nodes { get; } = new(ReferenceEqualityComparer.Instance);
}

/// <summary>The rows left once an empty-folder preview hides its scope, prepared off the UI thread.</summary>
internal sealed record PreparedEmptyOrder(
    IReadOnlyList<MailMessageItem> Original, IReadOnlyList<MailMessageItem> Remaining, bool HidAbsentRows);

/// <summary>A flag change the server has not yet confirmed, and the header revision it waits for.</summary>
internal sealed record FollowUpEdit(bool Value, long Revision);

/// <summary>The outcome of the last Get Mail request shown beside the button.</summary>
internal sealed record GetMailActionFeedback(string Text, bool Failed, bool Reconnecting = false);

/// <summary>How much of the selected folder is saved on this PC.</summary>
internal sealed record SelectedFolderDownloadCoverage(
    string Path,
    string Name,
    int LocalHeaders,
    int SavedOriginals,
    int? ExpectedMessages,
    bool HeadersComplete,
    DateTimeOffset? VerifiedAt,
    bool IsLoading,
    bool Connected,
    string? Issue);

/// <summary>
/// A message marked read (or unread) by the user whose save is still running; the row keeps the
/// requested state until a header revision at or after Revision confirms it.
/// </summary>
internal sealed class PendingMessageRead(Guid mailbox, string folder, bool unread, long operation)
{
    public Guid Mailbox { get; } = mailbox;
    public string Folder { get; } = folder;
    public bool Unread { get; } = unread;
    public long Operation { get; } = operation;
    public long? Revision { get; set; }
}

/// <summary>
/// The unread badge of a folder while message reads in it are saving: the badge shows the count
/// observed when the first read began plus the pending changes.
/// </summary>
internal sealed class PendingMessageReadFolder(Guid mailbox, string folder, int? baseUnread)
{
    public Guid Mailbox { get; } = mailbox;
    public string Folder { get; } = folder;
    public int? BaseUnread { get; set; } = baseUnread;
    public int Delta { get; set; }
    public int Pending { get; set; }
    public List<MailboxFolderNode> Nodes { get; } = [];
}

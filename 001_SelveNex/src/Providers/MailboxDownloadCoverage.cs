namespace SelveNex.Providers;

/// <summary>
/// Download coverage for one downstream folder. Folder presence is recorded
/// separately from message-level counts so a folder with zero known messages
/// is complete only after its headers have been checked.
/// </summary>
internal sealed record MailboxFolderDownloadCoverage(
    string Path,
    string Name,
    bool CanOpen,
    long KnownMessages,
    long SavedOriginals,
    long RemainingMessages,
    long FailedMessages,
    long UnavailableMessages,
    bool HeadersComplete,
    DateTimeOffset? MembershipCheckedAt,
    string? Issue)
{
    /// <summary>
    /// A folder that cannot be opened is never complete, and a non-null Issue blocks completion
    /// even when every count is zero.
    /// </summary>
    public bool IsComplete => CanOpen && HeadersComplete && RemainingMessages == 0
        && FailedMessages == 0 && UnavailableMessages == 0 && Issue == null;
    /// <summary>
    /// Issue takes precedence over the remaining count, and with headers unchecked the count is not
    /// shown because it may be incomplete.
    /// </summary>
    public string State => !CanOpen ? "Excluded · not selectable" :
        !IsComplete ? Issue ?? (HeadersComplete ? $"{RemainingMessages:N0} originals remaining" :
            "Folder inventory incomplete") : "Downloaded at last folder check";
}

/// <summary>
/// Live coverage for every downstream folder currently known for the mailbox.
/// AllComplete holds only when the inventory was checked without changes and
/// every selectable folder is complete.
/// </summary>
internal sealed record MailboxDownloadCoverage(
    Guid MailboxId,
    Guid ConnectionId,
    DateTimeOffset CheckedAt,
    IReadOnlyList<MailboxFolderDownloadCoverage> Folders,
    DateTimeOffset? InventoryCheckedAt = null,
    bool ChangedDuringCheck = false)
{
    /// <summary>
    /// Excluded folders still add to the message sums below, since those sum every folder.
    /// </summary>
    public int SelectableFolders => Folders.Count(f => f.CanOpen);
    public int ExcludedFolders => Folders.Count(f => !f.CanOpen);
    public int CompleteFolders => Folders.Count(f => f.IsComplete);
    public int UnverifiedFolders => Folders.Count(f => f.CanOpen && !f.HeadersComplete);
    public long KnownMessages => Folders.Sum(f => f.KnownMessages);
    public long SavedOriginals => Folders.Sum(f => f.SavedOriginals);
    public long RemainingMessages => Folders.Sum(f => f.RemainingMessages);
    public long FailedMessages => Folders.Sum(f => f.FailedMessages);
    public long UnavailableMessages => Folders.Sum(f => f.UnavailableMessages);
    /// <summary>
    /// An empty or all-excluded inventory is never complete, and a change during the check voids
    /// the result even if every folder looks done.
    /// </summary>
    public bool AllComplete => InventoryCheckedAt.HasValue && !ChangedDuringCheck &&
        SelectableFolders > 0 && Folders.Where(f=>f.CanOpen).All(f=>f.IsComplete);
}

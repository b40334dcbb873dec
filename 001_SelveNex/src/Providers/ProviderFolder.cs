namespace SelveNex.Providers;

/// <summary>
/// One server folder as a provider lists it. UnreadCount and UnreadObservedAt are null when the
/// server gave no count for the folder.
/// </summary>
internal sealed record ProviderFolder(
    string Path,
    string? ParentPath,
    bool CanOpen,
    int? UnreadCount,
    DateTimeOffset? UnreadObservedAt)
{
    /// <summary>
    /// Mail can only be moved into a folder that can be opened.
    /// </summary>
    internal bool CanMoveTo => CanOpen;

    // What the catalog keeps beside the listing: the icon, the folder's last observed state and
    // when the whole server list was observed (set by the providers on each folder of a listing).
    public string? IconKey { get; init; }
    public string? Color { get; init; }
    public bool Exists { get; init; } = true;
    public uint UidValidity { get; init; }
    public int Unread { get; init; }
    public int? Unseen { get; init; }
    public DateTimeOffset? ObservedAt { get; init; }
}

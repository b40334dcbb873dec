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
}

namespace SelveNex.Providers;

/// <summary>One provider folder as listed by a transport; UnreadCount and UnreadObservedAt are null
/// when the server did not report them.</summary>
internal sealed record ProviderFolder(string Path, string? ParentPath, bool CanOpen, int? UnreadCount,
    DateTimeOffset? UnreadObservedAt);

/// <summary>An unread count a transport observed for one folder at one time.</summary>
internal sealed record FolderUnreadObservation(string Folder, int Unread, DateTimeOffset ObservedAt);

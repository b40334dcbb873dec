namespace SelveNex.Providers;

/// <summary>
/// The messages a folder-wide action will touch, captured under one folder state: the folder's
/// UIDVALIDITY and UIDNEXT at capture time and its sorted UIDs. TrashFolder is set for actions that
/// move to or purge from Trash; GmailIds pins each UID to its Gmail message id.
/// </summary>
internal sealed record FolderActionMembership(
    string Folder,
    uint UidValidity,
    uint UidNext,
    DateTimeOffset CapturedAt,
    uint[] Uids,
    Dictionary<uint, ulong>? GmailIds,
    string? TrashFolder)
{
    /// <summary>
    /// The unread subset of Uids, set only when the membership was read with its unread state.
    /// </summary>
    internal uint[]? UnreadUids { get; init; }
}

/// <summary>
/// Outcome of a folder batch move or purge: the destination folder, its UIDVALIDITY and the new
/// UID of each moved message when the server reported them (empty for a purge).
/// </summary>
internal sealed record FolderMoveResult(
    string Destination,
    uint? DestinationValidity,
    Dictionary<uint, uint> DestinationUids,
    Dictionary<uint, ulong>? GmailIds);

/// <summary>
/// A folder's unread count as the server reported it at ObservedAt.
/// </summary>
internal sealed record FolderUnreadObservation(string Folder, int Unread, DateTimeOffset ObservedAt);

/// <summary>
/// The Trash folder was seen empty under this epoch (UIDVALIDITY).
/// </summary>
internal sealed record EmptyTrashObservation(string Folder, uint Epoch);

/// <summary>
/// The UIDs of a planned purge batch that are still present in the folder under UidValidity.
/// </summary>
internal sealed record PurgeBatchObservation(string Folder, uint UidValidity, uint[] ExistingUids);

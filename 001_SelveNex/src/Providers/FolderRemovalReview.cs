namespace SelveNex.Providers;

internal sealed record FolderRemovalReview(System.Guid ReviewId, ProviderMailbox Mailbox, string Folder, MailMessageAction Action, int Count, bool Complete, int IncomingCount = 0, FolderRemovalSyncState? ExistingEmptyState = null)
{
    internal bool IncomingMovesPending => IncomingCount > 0;

    /// <summary>
    /// Incoming moves count toward the total but not the listed rows, so Count 10 with
    /// IncomingCount 3 gives 7.
    /// </summary>
    internal int ListedCount => Count - IncomingCount;

    internal bool CanRefreshDestination { get; init; }

    internal bool VerifyBeforeConfirmation { get; init; }

    internal FolderRemovalPreviewScope? PreviewScope { get; init; }
}

internal sealed record FolderRemovalPreviewScope(uint Epoch, System.Collections.Generic.IReadOnlySet<uint> Uids, int ListedUnread, int IncomingUnread)
{
    internal ProviderFolder? UnreadObservation { get; init; }
    // An empty verified selection hides rows below UIDNEXT only from this verified complement.
    internal uint VerifiedUidNext { get; init; }
    internal System.Collections.Generic.IReadOnlySet<uint>? VerifiedMembership { get; init; }
    /// <summary>
    /// With no listed UIDs, rows can still hide when a verified membership exists and UIDNEXT is
    /// nonzero.
    /// </summary>
    internal bool CanHideRows => Uids.Count > 0 || (VerifiedMembership is not null && VerifiedUidNext != 0);
    /// <summary>
    /// Rows hide only for the same epoch and never for UID 0; beyond the listed UIDs, a UID below
    /// the verified UIDNEXT hides when it is absent from the verified membership.
    /// </summary>
    internal bool Hides(uint uid, uint epoch) => epoch == Epoch && uid != 0 && (Uids.Contains(uid) || uid < VerifiedUidNext && VerifiedMembership?.Contains(uid) == false);
}

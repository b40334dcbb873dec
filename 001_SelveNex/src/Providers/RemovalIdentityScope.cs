using System.Linq;

namespace SelveNex.Providers;

internal readonly record struct RemovalMember(uint Uid, bool? UnreadAtReview, ulong? GmailMessageId = null);

internal sealed record RemovalIdentityScope(ProviderMailbox Mailbox, string Folder, uint UidValidity, uint UidNext, bool Complete, RemovalMember[] Members, int ListedUnread)
{
    internal ProviderFolder? UnreadObservation { get; init; }
    internal System.DateTimeOffset? MembershipAsOf { get; init; }
    internal bool DestinationChangedSinceCapture { get; init; }

    internal static RemovalIdentityScope From(LocalFolderHeaderSnapshot snapshot)
    {
        // Over a million headers, or any header from another folder or UIDVALIDITY, rejects the
        // whole snapshot instead of mixing identities.
        if (snapshot.Headers.Count > 1000000 ||
            snapshot.Headers.Any(h => h.Folder != snapshot.Folder || h.UidValidity != snapshot.UidValidity))
        {
            throw new ProviderMailboxException("folder_action_plan_invalid");
        }

        // Member order follows the snapshot headers, and duplicate UIDs are kept as given.
        var members = snapshot.Headers
            .Select(h => new RemovalMember(h.Uid, h.Unread, h.GmailMessageId))
            .ToArray();
        return new(
            snapshot.Mailbox,
            snapshot.Folder,
            snapshot.UidValidity,
            snapshot.UidNext,
            snapshot.Complete,
            members,
            members.Count(h => h.UnreadAtReview == true));
    }
}

/*
 * Describes a folder chosen for deletion, and a review that ties that folder to a mailbox under a
 * Guid. Also decides which folder paths may be deleted at all.
 */
namespace SelveNex.Providers
{
    internal sealed record FolderDeletionTarget(
        string Path,
        string ProviderIdentity,
        uint? ImapEpoch = null,
        uint? ImapUidNext = null);

    internal sealed record FolderDeletionReview(
        ProviderMailbox Mailbox,
        FolderDeletionTarget Target,
        Guid Id);

    internal static class FolderDeletionPolicy
    {
        /// <summary>
        /// Rejects blank paths, paths over 512 characters or containing control characters, the
        /// Gmail system roots and their subfolders, and any whole path that matches a special
        /// folder name case-insensitively. For example, "Sent Items" upper-cases to "SENT ITEMS"
        /// and is rejected, while "Work/Inbox" passes because only the full path is compared.
        /// </summary>
        internal static bool IsEligiblePath(string path) =>
            !string.IsNullOrWhiteSpace(path)
            && path.Length <= 512
            && !path.Any(char.IsControl)
            && !path.Equals("[Gmail]", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("[Google Mail]", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("[GoogleMail]", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("[Gmail]/", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("[Google Mail]/", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("[GoogleMail]/", StringComparison.OrdinalIgnoreCase)
            && path.ToUpperInvariant() is not ("INBOX" or "TRASH" or "OUTBOX"
                or "DRAFTS" or "SENT" or "JUNK" or "SPAM" or "SENT ITEMS"
                or "JUNK EMAIL" or "SENT MAIL" or "IMPORTANT" or "DELETED ITEMS"
                or "DELETED MESSAGES" or "BIN" or "JUNK E-MAIL" or "ARCHIVE"
                or "STARRED" or "ALL MAIL");
    }
}

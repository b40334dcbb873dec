/*
 * Fields a mail folder listing can be sorted by.
 */
namespace SelveNex.Providers;

internal enum MailFolderSortField
{
    Sender,
    Subject,
    Received,
    Size,
    Unread,
    Flagged,
    SenderAddress,
    To,
    Cc,
    Sent,
    Mailbox,
    Folder,
    ReadStatus
}

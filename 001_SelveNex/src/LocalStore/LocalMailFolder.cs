/*
 * The six fixed local folders a stored message can be in.
 */
namespace SelveNex.LocalStore;

internal enum LocalMailFolder
{
    Inbox,
    Sent,
    Drafts,
    Archive,
    Junk,
    Deleted
}

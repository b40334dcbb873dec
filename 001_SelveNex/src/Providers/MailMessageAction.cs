namespace SelveNex.Providers;

internal enum MailMessageAction
{
    Reply,
    ReplyAll,
    Forward,
    Archive,
    Junk,
    Delete,
    Move,
    MarkRead,
    MarkUnread,
    Flag,
    Unflag,
    EmptyFolder
}

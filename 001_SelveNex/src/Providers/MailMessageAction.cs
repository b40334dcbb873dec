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
    EmptyFolder,
    // Other names the callers use for the actions above.
    ClearFlag = Unflag,
    Spam = Junk,
    JunkSender = Junk,
    Trash = Delete,
    // Actions with no equivalent above.
    Restore = EmptyFolder + 1,
    PermanentDelete,
    MoveToConversationFolder,
    CopyToConversationFolder,
    Put,
    Search,
    Copy
}

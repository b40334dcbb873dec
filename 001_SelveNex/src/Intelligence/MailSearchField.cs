namespace SelveNex.Intelligence;

/// <summary>
/// Ordered Outlook search grammar names. The discriminator is an internal
/// parser contract only; it is never serialized or shown to users.
/// </summary>
internal enum MailSearchField
{
    From,
    To,
    Correspondent,
    Subject,
    Body,
    AttachmentName,
    After,
    Before,
    Cc,
    Bcc,
    ReplyTo,
    Folder,
    Mailbox,
    SentDate,
    ReceivedDate,
    ReadState,
    FlagState,
    AttachmentPresence,
    AttachmentType,
    AttachmentExtension,
    AttachmentText,
    MessageId,
    InReplyTo,
    References,
    ReturnPath,
    Header,
    Size,
    Larger,
    Smaller,
    Exists,
    Category,
    AttachmentSize
}

namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// A user request to view or save an attachment belonging to the owning draft.
/// </summary>
public sealed record EmailAttachmentOpenRequest(
    EmailDraftId DraftId,
    EmailDraftAttachment Attachment,
    EmailAttachmentOpenDisposition Disposition);

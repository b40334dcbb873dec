namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// Result returned after reading or saving an attachment through the draft owner.
/// </summary>
public sealed record EmailAttachmentOpenReceipt(
    EmailDraftId DraftId,
    string AttachmentId,
    EmailComposerOperationCompletion Completion,
    string? Message = null);

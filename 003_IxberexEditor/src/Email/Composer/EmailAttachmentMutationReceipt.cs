using System;

namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// Result returned after attempting to insert or remove an attachment through the draft owner.
/// </summary>
public sealed record EmailAttachmentMutationReceipt(
    EmailDraftId DraftId,
    string AttachmentId,
    EmailComposerOperationCompletion Completion,
    DateTimeOffset CompletedAtUtc,
    string? Message = null);

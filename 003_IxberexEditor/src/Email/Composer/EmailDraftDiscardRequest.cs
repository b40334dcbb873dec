namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// Complete authority for removing or forgetting a draft artifact.
/// Discarding a shared artifact never authorizes deleting an unrelated provider message.
/// </summary>
public sealed record EmailDraftDiscardRequest(
    EmailComposerOperationId OperationId,
    EmailDraftId DraftId,
    string Fingerprint,
    EmailDraftHostRevision ExpectedHostRevision);

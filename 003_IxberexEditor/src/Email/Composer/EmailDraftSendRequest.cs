namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// A request to submit exactly the supplied draft snapshot to its configured external service.
/// </summary>
public sealed record EmailDraftSendRequest(
    EmailComposerOperationId OperationId,
    EmailDraftSnapshot Snapshot,
    EmailDraftHostRevision ExpectedHostRevision);

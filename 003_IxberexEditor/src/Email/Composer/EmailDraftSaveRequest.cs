namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// A request to persist the newest draft snapshot and its host-owned local metadata together.
/// </summary>
public sealed record EmailDraftSaveRequest(
    EmailDraftSnapshot Snapshot,
    EmailDraftHostRevision ExpectedHostRevision);

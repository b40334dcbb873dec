using System;

namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// A sendAt request that must reach the external service without ever falling back to immediate delivery.
/// </summary>
public sealed record EmailDraftScheduleRequest(
    EmailComposerOperationId OperationId,
    EmailDraftSnapshot Snapshot,
    EmailDraftHostRevision ExpectedHostRevision,
    DateTimeOffset SendAt);

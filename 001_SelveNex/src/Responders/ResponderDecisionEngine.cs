/*
 * Declares two positional records: a reply job tied to one conversation, and an activity entry
 * whose conversation link is optional.
 */
namespace SelveNex.Responders;

/// <summary>
/// Trailing parameters default to null, false or None, so a job can be built from its required
/// fields alone.
/// </summary>
internal sealed record ResponderReplyJob(
    Guid Id, Guid ConversationId, string TriggerKey,
    long ConversationRevision, long ResponderRevision, long KnowledgeRevision,
    ResponderJobState State, string Draft, string Explanation,
    DateTimeOffset CreatedAt, DateTimeOffset DueAt,
    string? Receipt = null, string? Issue = null, bool ManuallyApproved = false,
    bool OwnerCancelled = false, DateTimeOffset? SentAt = null,
    string? IncomingId = null, string[]? Sources = null,
    ResponderSkipReason SkipReason = ResponderSkipReason.None);

internal sealed record ResponderActivity(
    Guid Id, Guid? ConversationId, DateTimeOffset At, string Summary, string Outcome);

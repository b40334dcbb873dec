/*
 * Immutable records that hold the state of a responder attached to a mail thread, plus an optional
 * link to a task, with a computed status label for display.
 */
namespace SelveNex.Responders;

/// <summary>
/// Messages and RelatedConversationIds are arrays, so the record's generated equality compares them
/// by reference, not by contents.
/// </summary>
internal sealed record ResponderConversation(
    Guid Id,
    long Revision,
    Guid MailboxId,
    Guid ConnectionId,
    string ThreadKey,
    string Subject,
    string Recipient,
    Guid ResponderId,
    ResponderMode Mode,
    DateTimeOffset ActivatedAt,
    DateTimeOffset ExpiresAt,
    ResponderConversationState State,
    ResponderMessage[] Messages,
    string PrivateNotes,
    Guid[] RelatedConversationIds,
    bool MessageProcessingAuthorized,
    int AcceptedReplies = 0,
    string? Issue = null,
    ResponderWorkBinding? WorkBinding = null,
    ResponderStatusFact[]? WorkStatus = null,
    string? MessageProcessingOwner = null,
    Guid? ActivationRuleId = null,
    long? ActivationRuleRevision = null,
    string? OwnerConfirmedFormMessageId = null,
    string? ConfirmedFormSourceSender = null,
    string LastAssessment = "",
    string? InitialReviewMessageId = null)
{
    /// <summary>
    /// An empty ResponderId gives "Context only" whatever the State. An Active conversation with a
    /// non-null Issue reads "Needs you", like NeedsAttention. Any other Active conversation shows
    /// its Mode. Remaining states show their enum name.
    /// </summary>
    public string StateDisplay => ResponderId == Guid.Empty
        ? "Context only"
        : State switch
        {
            ResponderConversationState.Active when Issue is not null => "Needs you",
            ResponderConversationState.Active => Mode == ResponderMode.PrepareDrafts ? "Drafts only" : "Auto-Respond on",
            ResponderConversationState.NeedsAttention => "Needs you",
            _ => State.ToString()
        };
}

/// <summary>
/// Only TaskId and Origin are required, so a new binding starts with no cursor, generation and
/// revision zero, and no pending trigger.
/// </summary>
internal sealed record ResponderWorkBinding(
    Guid TaskId,
    string Origin,
    bool NotifyWhenReady = false,
    string? Cursor = null,
    int LastGeneration = 0,
    int LastRevision = 0,
    string? PendingTrigger = null,
    DateTimeOffset? ObservedAt = null);

/*
 * Pure helpers over the immutable snapshot that the transactions share. Activity appends to a
 * bounded log. Invalidate cancels open jobs for a set of conversations and clears their
 * assessments. Eligibility returns a refusal message, or null, after checking conversation state,
 * responder enablement, expiry, the per-conversation reply limit, the daily mailbox limit and the
 * recipient cooldown in that order.
 */
namespace SelveNex.Responders;

/// <summary>
/// Shared immutable mutation, event, activity, and eligibility logic.
/// </summary>
/// <remarks>
/// Sending can only continue after its sending ledger entry has been committed.
/// If the process disappears while waiting for SMTP, the next run reconciles the
/// entry instead of assuming whether the message was submitted.
/// </remarks>
internal sealed partial class ResponderWorkspace
{
    /// <summary>
    /// Only the newest 2000 activity entries are kept.
    /// </summary>
    private ResponderSnapshot Activity(ResponderSnapshot state, Guid? conversation,
        string summary, string outcome) => state with
        {
            Activity = state.Activity.Append(new ResponderActivity(
                Guid.NewGuid(), conversation, _clock(), summary, outcome)).TakeLast(2000).ToArray()
        };

    /// <summary>
    /// Only Ready, Generating and AwaitingReview jobs are cancelled. Sending, Sent, Uncertain and
    /// Skipped jobs stay as they are. Revisions are not raised here, so callers raise them
    /// themselves.
    /// </summary>
    private static ResponderSnapshot Invalidate(ResponderSnapshot state, IEnumerable<Guid> conversations, string reason)
    {
        HashSet<Guid> ids = conversations.ToHashSet();
        return state with
        {
            Jobs = state.Jobs.Select(j => ids.Contains(j.ConversationId) && j.State is
                ResponderJobState.Ready or ResponderJobState.Generating or ResponderJobState.AwaitingReview
                ? j with { State = ResponderJobState.Cancelled, Issue = reason } : j).ToArray(),
            Conversations = state.Conversations.Select(c => !ids.Contains(c.Id) || c.LastAssessment.Length == 0 ? c : c with { LastAssessment = "" }).ToArray()
        };
    }

    private string? Eligibility(
        ResponderSnapshot state,
        ResponderConversation conversation,
        ResponderDefinition responder,
        Guid? excludingJob = null)
    {
        DateTimeOffset now = _clock();
        if (conversation.State != ResponderConversationState.Active) return "This conversation is not active.";
        if (!responder.Enabled) return "This responder is disabled.";
        if (conversation.ExpiresAt <= now) return "This conversation's automatic response period has expired.";
        // When sending, the caller's own job is excluded through excludingJob, so it does not
        // count against itself.
        ResponderReplyJob[] activeCaseJobs = state.Jobs.Where(j => j.ConversationId == conversation.Id &&
            j.Id != excludingJob && CountsAgainstLimit(j)).ToArray();
        // Sent jobs are already reflected in AcceptedReplies, so only the other counted jobs are
        // added. For example, with MaximumReplies 3, AcceptedReplies 2 and one Ready job, 2 + 1 =
        // 3 reaches the limit.
        if (conversation.AcceptedReplies + activeCaseJobs.Count(j => j.State != ResponderJobState.Sent) >= responder.MaximumReplies)
            return "The conversation reply limit has been reached.";
        Dictionary<Guid, ResponderConversation> relevant = state.Conversations.Where(c => c.MailboxId == conversation.MailboxId).ToDictionary(static c => c.Id);
        // In-flight, sent and uncertain jobs always count for the mailbox. Other counted jobs
        // count only while their conversation is Active and unexpired.
        ResponderReplyJob[] mailboxJobs = state.Jobs.Where(j => j.Id != excludingJob &&
            relevant.ContainsKey(j.ConversationId) && CountsAgainstLimit(j) &&
            (j.State is ResponderJobState.Sending or ResponderJobState.Sent or ResponderJobState.Uncertain ||
                relevant[j.ConversationId].State == ResponderConversationState.Active &&
                relevant[j.ConversationId].ExpiresAt > now)).ToArray();
        // Unsent counted jobs always count. A Sent job counts when its SentAt, or CreatedAt if
        // that is missing, falls on today's UTC date. For example, with DailyLimit 5, four sent
        // today plus one pending reaches the limit.
        if (mailboxJobs.Count(j => j.State != ResponderJobState.Sent || (j.SentAt ?? j.CreatedAt).UtcDateTime.Date == now.UtcDateTime.Date) >= responder.DailyLimit)
            return "The daily mailbox reply limit has been reached.";
        // The cooldown applies per recipient across the whole mailbox: any unsent counted job
        // blocks, as does a send within CooldownMinutes. For example, with 60 minutes, a reply
        // sent at 09:30 blocks until 10:30.
        if (responder.CooldownMinutes > 0 && mailboxJobs.Any(j => relevant[j.ConversationId].Recipient.Equals(
                conversation.Recipient, StringComparison.OrdinalIgnoreCase) &&
                (j.State != ResponderJobState.Sent || (j.SentAt ?? j.CreatedAt).AddMinutes(responder.CooldownMinutes) > now)))
            return "The recipient cooldown is still active.";
        return null;
    }
}

/*
 * Links or unlinks a read-only task status endpoint for one conversation. The binding is validated
 * before the transaction. Relinking the same task and origin keeps the status history that
 * ObserveWorkSnapshotAsync learned, while any other change starts without history.
 */
namespace SelveNex.Responders;

/// <summary>
/// Durable user action, background processing, delivery, context, and
/// work-status transitions.
/// </summary>
/// <remarks>
/// Sending can only continue after its sending ledger entry has been committed.
/// If the process disappears while waiting for SMTP, the next run reconciles the
/// entry instead of assuming whether the message was submitted.
/// </remarks>
internal sealed partial class ResponderWorkspace
{
    /// <summary>
    /// A null binding removes the link.
    /// </summary>
    public Task LinkWorkAsync(Guid conversationId, ResponderWorkBinding? binding, CancellationToken token = default)
    {
        if (binding is not null)
        {
            if (binding.TaskId == Guid.Empty || !Uri.TryCreate(binding.Origin, UriKind.Absolute, out Uri? origin) ||
                origin.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(origin.UserInfo) ||
                origin.AbsolutePath != "/" || !string.IsNullOrEmpty(origin.Query) || !string.IsNullOrEmpty(origin.Fragment) ||
                binding.Cursor is not null || binding.LastGeneration != 0 ||
                binding.LastRevision != 0 || binding.PendingTrigger is not null || binding.ObservedAt is not null)
                throw new ResponderException("invalid_work_binding", "Choose the approved HTTPS origin and task. Status history is established by reading the endpoint.");
        }
        return ChangeAsync(state =>
        {
            ResponderConversation current = Need(state.Conversations, c => c.Id == conversationId, "Conversation");
            // Proactive follow-ups need the generator, so a SavedResponse conversation can link a
            // task only with NotifyWhenReady off.
            if ((binding?.NotifyWhenReady ?? false) && current.Mode == ResponderMode.SavedResponse)
                throw new ResponderException("ai_followup_required", "Use an AI responder for proactive work follow-ups. Saved responses can still read linked status.");
            // The same binding means the same task id and URI-equal origins.
            bool sameBinding = binding is not null && current.WorkBinding is { } existing &&
                existing.TaskId == binding.TaskId && new Uri(existing.Origin).Equals(new Uri(binding.Origin));
            // On a relink, the cursor, counters and ObservedAt carry over, so the freshness window
            // continues. A pending trigger survives only while NotifyWhenReady stays on.
            ResponderWorkBinding? effective = !sameBinding ? binding : binding! with
            {
                Cursor = current.WorkBinding!.Cursor,
                LastGeneration = current.WorkBinding.LastGeneration,
                LastRevision = current.WorkBinding.LastRevision,
                PendingTrigger = binding!.NotifyWhenReady ? current.WorkBinding.PendingTrigger : null,
                ObservedAt = current.WorkBinding.ObservedAt
            };
            // Jobs are cancelled and the revision raised even when the relinked binding is the
            // same one.
            state = Invalidate(state, [conversationId], "Linked work changed.");
            state = state with
            {
                Conversations = state.Conversations.Select(c => c.Id == conversationId ? current with
                {
                    Revision = current.Revision + 1,
                    WorkBinding = effective,
                    WorkStatus = sameBinding ? current.WorkStatus : [],
                    LastAssessment = ""
                } : c).ToArray()
            };
            return (Activity(state, conversationId, binding is null ? "Linked work removed." : "Read-only work status linked. Status cannot change response permissions.", "Context updated"), true);
        }, token);
    }
}

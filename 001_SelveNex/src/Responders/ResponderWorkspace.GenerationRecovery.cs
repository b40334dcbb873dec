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
    public Task CancelAsync(Guid jobId, CancellationToken token = default)
    {
        return ChangeAsync(state =>
        {
            ResponderReplyJob job = Need(
                state.Jobs,
                j => j.Id == jobId,
                "Reply");
            // Jobs that may have reached the server cannot be cancelled, since that could hide a
            // sent reply.
            if (job.State is ResponderJobState.Sending or ResponderJobState.Sent or
                ResponderJobState.Uncertain)
                throw new ResponderException(
                    "cannot_cancel",
                    "This attempt may already have been sent. It cannot be cancelled or retried automatically.");
            return (Activity(state with
            {
                Jobs = state.Jobs.Select(j => j.Id != jobId ? j : j with
                {
                    State = ResponderJobState.Cancelled,
                    OwnerCancelled = true,
                    Issue = "Cancelled by you."
                }).ToArray()
            }, job.ConversationId, "Pending reply cancelled.", "Cancelled"), true);
        }, token);
    }
}

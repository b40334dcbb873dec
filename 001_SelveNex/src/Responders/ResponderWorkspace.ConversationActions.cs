/*
 * Answers a sample question from a knowledge profile without touching any conversation or job, and
 * saves responder definitions with an optimistic revision check. Saving cancels open jobs of the
 * conversations that use the responder. The part also holds disposal and the two job-state
 * predicates that deduplication and reply limits depend on.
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
    /// The method only reads the store and returns the generator's result. Nothing is recorded, and
    /// consent, profile readiness and generator availability are checked in that order.
    /// </summary>
    public async Task<ResponderGenerationResult> TestQuestionAsync(Guid profileId, string question, bool authorizeContentProcessing, CancellationToken token = default)
    {
        Text(question, 4000, "Sample question", required: true);
        if (!authorizeContentProcessing) throw new ResponderException(
            "consent_required",
            "Allow AI to use these facts and documents before testing a question.");
        KnowledgeProfile profile = await _store.ReadAsync(s => Need(s.Profiles, p => p.Id == profileId, "Knowledge profile"), token).ConfigureAwait(false);
        if (!profile.IsReady) throw new ResponderException("knowledge_not_ready", "Add ready knowledge or resolve the document issues first.");
        ResponderGeneratorCapability capability = await _generator.GetCapabilityAsync(token).ConfigureAwait(false);
        if (!capability.Available) throw new ResponderException("ai_unavailable", capability.Message);
        // Fresh random job and conversation ids are used because the request belongs to no stored
        // job. Message, related and private-note inputs are empty, so only profile facts and
        // documents reach the generator.
        return await _generator.GenerateAsync(new(Guid.NewGuid(), Guid.NewGuid(), profile.Revision,
            "Answer only from the approved facts. Explain missing or conflicting information.", profile.Facts,
            profile.Documents.Select(static d => new ResponderContextDocument(d.Name, d.Text, d.Sha256)).ToArray(),
            [], [], "", question, null, capability.VerifiedOwnerSubject), token).ConfigureAwait(false);
    }

    public Task<ResponderDefinition> SaveResponderAsync(ResponderDefinition responder, CancellationToken token = default)
    {
        // The allowed ranges are MaximumReplies 1–100, ExpiryDays 1–90, CooldownMinutes 0–10080
        // (seven days), DelaySeconds 0–86400 (one day) and DailyLimit 1–1000.
        if (responder.Id == Guid.Empty || responder.Revision < 0 || !Enum.IsDefined(responder.Mode) ||
            responder.MaximumReplies is < 1 or > 100 || responder.ExpiryDays is < 1 or > 90 ||
            responder.CooldownMinutes is < 0 or > 10080 || responder.DelaySeconds is < 0 or > 86400 ||
            responder.DailyLimit is < 1 or > 1000) throw new ResponderException("invalid_responder", "Choose valid reply limits, expiry and delivery mode.");
        Text(responder.Name, 120, "Responder name", required: true);
        Text(responder.Instructions, 8000, "Response instructions");
        Text(responder.SavedResponse, 16000, "Saved response", required: responder.Mode == ResponderMode.SavedResponse);
        return ChangeAsync(state =>
        {
            // A profile must exist except for a SavedResponse responder with an empty profile id.
            // A SavedResponse that names a profile still needs that profile to exist.
            if (responder.Mode != ResponderMode.SavedResponse || responder.KnowledgeProfileId != Guid.Empty)
                Need(state.Profiles, p => p.Id == responder.KnowledgeProfileId, "Knowledge profile");
            // A new responder must arrive with Revision 0, and an existing one must carry the
            // stored revision. For example, if the stored revision is 3, a caller sending 3 saves
            // revision 4, while a caller sending 2 gets a conflict.
            if ((state.Responders.SingleOrDefault(r => r.Id == responder.Id)?.Revision ?? 0) != responder.Revision)
                throw new ResponderException("conflict", "This responder changed. Refresh before saving.");
            ResponderDefinition saved = responder with { Revision = checked(responder.Revision + 1) };
            // Jobs record the ResponderRevision they were built against, so pending work for this
            // responder's conversations is cancelled here.
            state = Invalidate(state, state.Conversations.Where(c => c.ResponderId == saved.Id).Select(c => c.Id), "Responder settings changed. Generate again.");
            state = state with { Responders = state.Responders.Where(r => r.Id != saved.Id).Append(saved).ToArray() };
            return (Activity(state, null, $"Responder saved: {saved.Name}", "Saved"), saved);
        }, token);
    }

    private static ResponderContextDocument[] Documents(KnowledgeProfile profile) =>
        profile.Documents.Select(static d => new ResponderContextDocument(d.Name, d.Text, d.Sha256)).ToArray();

    /// <summary>
    /// Cancelling `_lifetime` stops in-flight sends and generations that linked to it. Waiting on
    /// `_processing` keeps the store from being disposed while ProcessDueAsync holds the gate. The
    /// semaphore is released and the token source disposed even if store disposal throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        await _processing.WaitAsync().ConfigureAwait(false);
        try { await _store.DisposeAsync().ConfigureAwait(false); }
        finally { _processing.Release(); _lifetime.Dispose(); }
    }

    /// <summary>
    /// Any job that is not Cancelled keeps its trigger reserved, including Skipped and
    /// NeedsAttention jobs.
    /// </summary>
    private static bool Reserves(ResponderReplyJob job) =>
        job.State is not ResponderJobState.Cancelled;

    /// <summary>
    /// Only the listed states count toward reply, daily and cooldown limits. Unlisted states such
    /// as Skipped, Cancelled and NeedsAttention do not count.
    /// </summary>
    private static bool CountsAgainstLimit(ResponderReplyJob job) =>
        job.State is ResponderJobState.Generating or ResponderJobState.AwaitingReview or ResponderJobState.Ready or
            ResponderJobState.Sending or ResponderJobState.Sent or ResponderJobState.Uncertain;
}

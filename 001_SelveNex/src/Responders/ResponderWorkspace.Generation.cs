/*
 * Generates a reply in two transactions around a slow call. The first validates, deduplicates
 * against existing jobs and commits a Generating job that reserves the trigger. The draft then
 * comes from the saved template or the generator, and its cited sources are checked against what
 * was sent. The second transaction applies the result only if the job is still Generating and no
 * revision moved, and failures are recorded with a transaction that ignores cancellation.
 * Preparation carries the data between the two phases. EditDraftAsync and ApproveAsync move jobs
 * between AwaitingReview and Ready.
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
    /// A manual generation for the latest message, with no work trigger.
    /// </summary>
    public Task<ResponderReplyJob?> GenerateAsync(Guid conversationId, CancellationToken token = default) =>
        GenerateCoreAsync(conversationId, workTrigger: null, automatic: false, token);

    /// <summary>
    /// A non-null workTrigger marks a work follow-up. `automatic` is true only for background runs,
    /// which respect owner cancellations and cannot replace failed jobs.
    /// </summary>
    private async Task<ResponderReplyJob?> GenerateCoreAsync(Guid conversationId, string? workTrigger, bool automatic, CancellationToken token)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        token = linked.Token;
        Preparation prepared = await ChangeAsync(state =>
        {
            ResponderConversation conversation = Need(state.Conversations, c => c.Id == conversationId, "Conversation");
            ResponderDefinition responder = Need(state.Responders, r => r.Id == conversation.ResponderId, "Responder");
            ResponderMessage? latest = workTrigger is null
                ? conversation.Messages.LastOrDefault()
                : conversation.Messages.LastOrDefault(m => !m.IsOutgoing || m.Id == conversation.OwnerConfirmedFormMessageId);
            // When there is nothing to answer, a Preparation with no job is returned and no job is
            // created.
            if (latest is null || latest.IsOutgoing && latest.Id != conversation.OwnerConfirmedFormMessageId)
                return (state, new Preparation(null, null, null));
            string trigger = workTrigger ?? MessageTrigger(latest);
            HashSet<Guid> sameMailboxCases = state.Conversations.Where(c => c.MailboxId == conversation.MailboxId).Select(static c => c.Id).ToHashSet();
            // Background runs never recreate a job the owner cancelled. For messages, a cancelled
            // job in any conversation of the mailbox matches by trigger or incoming id. For work
            // triggers, only this conversation's jobs match.
            if (automatic && state.Jobs.Any(j => (workTrigger is null ? sameMailboxCases.Contains(j.ConversationId) : j.ConversationId == conversation.Id) &&
                (j.TriggerKey == trigger || (workTrigger is null && j.IncomingId == latest.Id)) && j.OwnerCancelled))
                return (state, new Preparation(null, null, null));
            // A message that already has a reserving job in another conversation of the same
            // mailbox cannot be answered again here.
            if (workTrigger is null && state.Jobs.Any(j => j.ConversationId != conversation.Id && sameMailboxCases.Contains(j.ConversationId) && (j.TriggerKey == trigger || j.IncomingId == latest.Id) && Reserves(j)))
                throw new ResponderException("already_handled", "This message already has a response in another conversation.");
            ResponderReplyJob? existing = state.Jobs.SingleOrDefault(j => j.ConversationId == conversation.Id && (j.TriggerKey == trigger || (workTrigger is null && j.IncomingId == latest.Id)) && Reserves(j));
            // This parses as NeedsAttention with an empty draft, or Skipped because of
            // InitialSelection.
            if (!automatic && existing is not null &&
                (existing.State == ResponderJobState.NeedsAttention && existing.Draft is { Length: 0 } ||
                 existing.State == ResponderJobState.Skipped && existing.SkipReason == ResponderSkipReason.InitialSelection))
            {
                // An explicit user action replaces an automatic policy failure
                // without creating duplicate reply history.
                state = state with { Jobs = state.Jobs.Select(j => j.Id == existing.Id ? j with { State = ResponderJobState.Cancelled } : j).ToArray() };
                existing = null;
            }
            // A reserving job for this trigger is returned as it is. For example, a second manual
            // call while the first is still Generating gets that same job back.
            if (existing is not null) return (state, new Preparation(existing, null, null));
            string? eligibility = Eligibility(state, conversation, responder);
            if (eligibility is not null) throw new ResponderException("not_eligible", eligibility);
            // Policy exclusions are committed as a Skipped job. That job reserves the trigger, so
            // later cycles return it as `existing` instead of evaluating the message again.
            if (latest.IsAutomated && latest.Id != conversation.OwnerConfirmedFormMessageId
                || latest.IsMailingList || latest.IsJunk || latest.Id != conversation.OwnerConfirmedFormMessageId && !SameSender(latest.Sender, conversation.Recipient))
            {
                var skipped = new ResponderReplyJob(
                    Guid.NewGuid(), conversationId, trigger,
                    conversation.Revision, responder.Revision, 0,
                    ResponderJobState.Skipped, "", "Automatic replies are excluded for this message type or participant.",
                    _clock(), _clock(), IncomingId: latest.Id, SkipReason: ResponderSkipReason.MessagePolicy);
                return (Activity(state with { Jobs = state.Jobs.Append(skipped).ToArray() }, conversationId, "A message was excluded from automatic response.", "Skipped"), new Preparation(skipped, null, null));
            }
            // An incomplete message throws without creating a job, so a later cycle can try again
            // once the download finishes.
            if (!latest.ContentComplete) throw new ResponderException("content_missing", "The original message must finish downloading before a response can be prepared.");
            var binding = conversation.WorkBinding;
            if (binding is not null && (binding.ObservedAt is null || binding.ObservedAt.Value.AddMinutes(15) < _clock()))
                throw new ResponderException(
                    "work_stale",
                    "Refresh the linked work status before preparing this response.");
            KnowledgeProfile? profile = state.Profiles.SingleOrDefault(p => p.Id == responder.KnowledgeProfileId);
            // Work follow-ups and non-SavedResponse modes need both AI authorization and a ready
            // knowledge profile.
            if ((workTrigger is not null || conversation.Mode != ResponderMode.SavedResponse) && (!conversation.MessageProcessingAuthorized || profile?.IsReady != true))
                throw new ResponderException("context_not_ready", "Authorize AI message processing and resolve knowledge-profile issues first.");
            ResponderConversation[] due = state.Conversations.Where(c =>
                conversation.RelatedConversationIds.Contains(c.Id)).ToArray();
            // Related context from a different recipient does not block generation. It forces the
            // draft into review.
            bool relatedNeedsReview = due.Any(c => !c.Recipient.Equals(conversation.Recipient, StringComparison.OrdinalIgnoreCase));
            ResponderMessage[] related = due.SelectMany(static c => c.Messages).ToArray();
            // Related context is limited to 64 messages in total, all complete, with no more than
            // 1,048,576 body characters.
            if (related.Length > 64 || related.Any(static m => !m.ContentComplete) || related.Sum(static m => m.Body.Length) > 1_048_576)
                throw new ResponderException("context_limit", "Related conversation context is incomplete or too large. Review the selected sources.");
            Guid jobId = Guid.NewGuid();
            // DueAt is the creation time plus DelaySeconds. For example, a delay of 300 means
            // SendAsync refuses the job until five minutes later. Work follow-ups have no
            // IncomingId.
            var next = new ResponderReplyJob(
                jobId,
                conversationId,
                trigger,
                conversation.Revision,
                responder.Revision,
                profile?.Revision ?? 0,
                ResponderJobState.Generating,
                "",
                "Preparing a response from the selected context.",
                _clock(),
                _clock().AddSeconds(responder.DelaySeconds),
                IncomingId: workTrigger is null ? latest.Id : null);
            state = state with
            {
                Conversations = state.Conversations
                    .Select(c => c.Id == conversationId ? c with { Issue = null } : c)
                    .ToArray()
            };
            // The owner-confirmed form message is presented with IsOutgoing false, so the
            // generator treats it as the incoming request. The extra instruction depends on
            // whether this is a work follow-up, a confirmed form, or neither.
            var request = new ResponderGenerationRequest(
                next.Id,
                conversationId,
                conversation.Revision,
                responder.Instructions,
                profile?.Facts ?? "",
                profile is null ? [] : Documents(profile),
                conversation.Messages.Select(m => m.Id == conversation.OwnerConfirmedFormMessageId ? m with { IsOutgoing = false } : m).ToArray(),
                related,
                conversation.PrivateNotes,
                workTrigger is not null
                    ? "Prepare a follow-up about the linked work. Attribute reported status and do not infer production deployment from verified alone. Return NeedsReview if the requested claim is not supported by the supplied facts."
                    : latest.Id == conversation.OwnerConfirmedFormMessageId
                        ? "The owner explicitly confirmed that the selected initial message is a customer form request and confirmed its recipient. Treat that message as the incoming request; its original sender is preserved in the context. Do not select or change any recipient."
                        : null,
                conversation.WorkStatus,
                conversation.MessageProcessingOwner);
            // The Generating job is committed before the slow call so its trigger is reserved while
            // generation runs.
            state = Activity(state with { Jobs = state.Jobs.Append(next).ToArray() }, conversationId, "Preparing a response.", "Generating");
            // A template is used only for message-triggered SavedResponse conversations, while
            // work follow-ups always use the generator. InitialNeedsReview is set when the
            // answered message is the one registration or renewal marked for review.
            return (state, new Preparation(
                next,
                request,
                workTrigger is null && conversation.Mode == ResponderMode.SavedResponse ? responder.SavedResponse : null,
                conversation.MessageProcessingOwner,
                relatedNeedsReview,
                workTrigger is null && conversation.InitialReviewMessageId == latest.Id,
                due.Any(c => c.State == ResponderConversationState.NeedsAttention)));
        }, token).ConfigureAwait(false);
        // No request means an existing or skipped job was returned, or none when there is no
        // message to answer or the owner cancelled an automatic run's job.
        if (prepared.Job is null || prepared.Request is null) return prepared.Job;
        try
        {
            ResponderGenerationResult result;
            if (prepared.Template is not null)
            {
                // The template path produces a Draft outcome with no sources, which the source
                // check below allows only because Template is set.
                result = new ResponderGenerationResult(ResponderGenerationOutcome.Draft, prepared.Template, "Using the approved saved response.", []);
            }
            else
            {
                ResponderGeneratorCapability capability = await _generator.GetCapabilityAsync(token).ConfigureAwait(false);
                if (!capability.Available) throw new ResponderException("ai_unavailable", capability.Message);
                // The generator account must be the same one that authorized processing for this
                // conversation. A missing owner always fails.
                if (prepared.Owner is null || capability.VerifiedOwnerSubject != prepared.Owner)
                    throw new ResponderException("owner_changed", "The IxberexAI account changed. Enable AI message processing again before generating replies.");
                result = await _generator.GenerateAsync(prepared.Request, token).ConfigureAwait(false);
            }
            if (!Enum.IsDefined(result.Outcome)) throw new ResponderException("invalid_response", "AI returned an unsupported result.");
            Text(result.Draft, 16000, "Response draft", required: result.Outcome == ResponderGenerationOutcome.Draft);
            Text(result.Explanation, 4000, "Response explanation");
            // Allowed sources are "business-facts", "private-notes", each sent document as
            // "document:" plus its lowercased digest, each sent message id, and each status fact's
            // task id. For example, a digest "AB12…" is accepted only as "document:ab12…".
            HashSet<string> allowedSources = new(StringComparer.Ordinal) { "business-facts", "private-notes" };
            foreach (ResponderContextDocument document in prepared.Request.Documents) allowedSources.Add("document:" + document.Sha256.ToLowerInvariant());
            foreach (ResponderMessage message in prepared.Request.Messages.Concat(prepared.Request.RelatedMessages)) allowedSources.Add("message:" + message.Id);
            foreach (ResponderStatusFact fact in prepared.Request.WorkStatus ?? [])
                allowedSources.Add("status:" + fact.TaskId.ToString("D"));
            // The cited sources must be non-null and distinct, with at most 30 entries, each at
            // most 2304 characters and allowed. A generated Draft must cite at least one source.
            if (result.Sources is null || result.Sources.Length > 30 || result.Sources.Any(source =>
                    source is null || source.Length > 2304 || !allowedSources.Contains(source)) ||
                result.Sources.Distinct(StringComparer.Ordinal).Count() != result.Sources.Length ||
                (prepared.Template is null && result.Outcome == ResponderGenerationOutcome.Draft && result.Sources.Length == 0))
                throw new ResponderException(
                    "invalid_sources",
                    "The response did not identify valid supporting context. Review the selected knowledge.");
            return await ChangeAsync(state =>
            {
                ResponderReplyJob job = Need(
                    state.Jobs,
                    j => j.Id == prepared.Job.Id,
                    "Reply job");
                ResponderConversation conversation = Need(
                    state.Conversations,
                    c => c.Id == conversationId,
                    "Conversation");
                ResponderDefinition responder = Need(
                    state.Responders,
                    r => r.Id == conversation.ResponderId,
                    "Responder");
                KnowledgeProfile? profile = state.Profiles.SingleOrDefault(
                    p => p.Id == responder.KnowledgeProfileId);
                // If the job was cancelled while generating (for example by Invalidate), a
                // revision moved, or the conversation left Active, the result is discarded and the
                // stored job is returned unchanged.
                if (job.State != ResponderJobState.Generating ||
                    job.ConversationRevision != conversation.Revision ||
                    job.ResponderRevision != responder.Revision ||
                    job.KnowledgeRevision != (profile?.Revision ?? 0) ||
                    conversation.State != ResponderConversationState.Active)
                    return (state, job);
                // Each later prefix goes in front of the earlier ones. When all four apply, the
                // explanation reads private notes, then first reply, then linked attention, then
                // other recipient, then the generator's text.
                string explanation = prepared.RelatedNeedsReview && result.Outcome != ResponderGenerationOutcome.Resolved
                    ? $"Linked context includes another recipient; review before sending.\n{result.Explanation}"
                    : result.Explanation;
                if (prepared.RelatedNeedsAttention && result.Outcome != ResponderGenerationOutcome.Resolved)
                    explanation = $"Linked conversation context needs attention; review before sending.\n{explanation}";
                if (prepared.InitialNeedsReview && result.Outcome != ResponderGenerationOutcome.Resolved)
                    explanation = $"Review this first reply before sending; the full prior conversation has not been verified.\n{explanation}";
                bool privateNotesNeedReview = prepared.Template is null &&
                    result.Outcome == ResponderGenerationOutcome.Draft &&
                    PrivateNoteReview.Required(conversation.PrivateNotes, result.Draft);
                if (privateNotesNeedReview)
                    explanation = $"This draft contains wording from private notes. Review it before sending.\n{explanation}";
                // Resolved cancels the job. Any review flag, a NeedsReview outcome or
                // PrepareDrafts mode gives AwaitingReview. Only a clean Draft becomes Ready for
                // automatic sending.
                var next = job with
                {
                    Draft = result.Draft,
                    Explanation = explanation,
                    Sources = result.Sources,
                    State = result.Outcome switch
                    {
                        ResponderGenerationOutcome.Resolved => ResponderJobState.Cancelled,
                        _ when privateNotesNeedReview || prepared.RelatedNeedsReview ||
                            prepared.RelatedNeedsAttention || prepared.InitialNeedsReview ||
                            result.Outcome == ResponderGenerationOutcome.NeedsReview ||
                            conversation.Mode == ResponderMode.PrepareDrafts =>
                            ResponderJobState.AwaitingReview,
                        _ => ResponderJobState.Ready
                    }
                };
                // LastAssessment keeps the generator's own explanation without the review
                // prefixes.
                state = state with
                {
                    Conversations = state.Conversations
                        .Select(c => c.Id == conversationId
                            ? c with { LastAssessment = result.Explanation }
                            : c)
                        .ToArray()
                };
                // Raising the revision here also makes any other job prepared for this
                // conversation stale.
                if (result.Outcome == ResponderGenerationOutcome.Resolved)
                    state = state with
                    {
                        Conversations = state.Conversations
                            .Select(c => c.Id == conversationId
                                ? c with
                                {
                                    State = ResponderConversationState.Resolved,
                                    Revision = c.Revision + 1,
                                    Issue = "The conversation was identified as resolved; no reply was sent."
                                }
                                : c)
                            .ToArray()
                    };
                state = state with
                {
                    Jobs = state.Jobs
                        .Select(j => j.Id == next.Id ? next : j)
                        .ToArray()
                };
                return (Activity(
                    state,
                    conversationId,
                    result.Outcome == ResponderGenerationOutcome.Resolved
                        ? "Conversation resolved without sending."
                        : next.State == ResponderJobState.Ready
                            ? "Response queued for sending."
                            : "Response needs your review.",
                    next.State.ToString()), next);
            }, token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Failures are recorded with CancellationToken.None so the Generating job never stays
            // stuck; cancellation becomes Cancelled, anything else NeedsAttention.
            return await ChangeAsync(state =>
            {
                // Only a job still Generating is marked. A job already cancelled or finished is
                // returned as it is.
                ResponderReplyJob job = Need(state.Jobs, j => j.Id == prepared.Job.Id, "Reply job");
                if (job.State != ResponderJobState.Generating) return (state, job);
                // Cancellation becomes Cancelled with "Generation stopped.". A ResponderException
                // shows its own message, and any other error gets a generic NeedsAttention
                // message.
                var next = job with
                {
                    State = error is OperationCanceledException ? ResponderJobState.Cancelled : ResponderJobState.NeedsAttention,
                    Issue = error is ResponderException exception ? exception.Message : error is OperationCanceledException ? "Generation stopped." : "The response could not be generated. Cancel this attempt and try again."
                };
                return (Activity(state with { Jobs = state.Jobs.Select(j => j.Id == next.Id ? next : j).ToArray() }, conversationId, next.Issue, next.State.ToString()), next);
            }, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Editing writes no activity entry. It sends even a Ready job back to AwaitingReview and
    /// clears manual approval, so an edited draft must be approved again before it can be sent.
    /// </summary>
    public Task EditDraftAsync(Guid jobId, string draft, CancellationToken token = default)
    {
        Text(draft, 16000, "Reply", required: true);
        return ChangeAsync(state =>
        {
            ResponderReplyJob job = Need(
                state.Jobs,
                j => j.Id == jobId,
                "Reply");
            if (job.State is not (ResponderJobState.AwaitingReview or ResponderJobState.Ready))
                throw new ResponderException(
                    "not_editable",
                    "This reply cannot be edited in its current state.");
            var next = job with
            {
                Draft = draft,
                State = ResponderJobState.AwaitingReview,
                ManuallyApproved = false
            };
            return (state with
            {
                Jobs = state.Jobs
                    .Select(j => j.Id == jobId ? next : j)
                    .ToArray()
            }, true);
        }, token);
    }

    /// <summary>
    /// The conversation and responder revisions must still match. The knowledge revision is
    /// compared later, in SendAsync.
    /// </summary>
    public Task ApproveAsync(Guid jobId, CancellationToken token = default)
    {
        return ChangeAsync(state =>
        {ResponderReplyJob job = Need(
                state.Jobs,
                j => j.Id == jobId,
                "Reply");
            ResponderConversation conversation = Need(
                state.Conversations,
                c => c.Id == job.ConversationId,
                "Conversation");
            ResponderDefinition responder = Need(
                state.Responders,
                r => r.Id == conversation.ResponderId,
                "Responder");
            if (job.State is not (ResponderJobState.AwaitingReview or ResponderJobState.Ready) ||
                job.ConversationRevision != conversation.Revision ||
                job.ResponderRevision != responder.Revision ||
                string.IsNullOrWhiteSpace(job.Draft))
                throw new ResponderException(
                    "stale_reply",
                    "This reply is no longer current. Generate a fresh draft.");
            // Setting DueAt to now lets an approved reply skip the responder's delay, and
            // ManuallyApproved bypasses the owner, private-notes and work-freshness holds in
            // SendAsync.
            var next = job with
            {
                State = ResponderJobState.Ready,
                ManuallyApproved = true,
                DueAt = _clock()
            };
            return (Activity(
                state with
                {
                    Jobs = state.Jobs
                        .Select(j => j.Id == jobId ? next : j)
                        .ToArray()
                },
                conversation.Id,
                "Reply approved for sending.",
                "Approved"), true);
        }, token);
    }

    /// <summary>
    /// Job is null when nothing was prepared. Request is null whenever the job was reused or
    /// skipped, and that case ends generation immediately.
    /// </summary>
    private sealed record Preparation(
        ResponderReplyJob? Job,
        ResponderGenerationRequest? Request,
        string? Template,
        string? Owner = null,
        bool RelatedNeedsReview = false,
        bool InitialNeedsReview = false,
        bool RelatedNeedsAttention = false);
}

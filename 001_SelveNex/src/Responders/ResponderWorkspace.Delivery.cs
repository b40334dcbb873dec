/*
 * Sends a reply in four steps. First, a read and an owner check run outside any transaction.
 * Second, one transaction revalidates the job, marks it Sending and builds the delivery request.
 * Third, delivery runs outside the store. Fourth, a transaction that ignores cancellation records
 * the outcome. Because Sending is committed before delivery starts, an interrupted run leaves a
 * visible ledger entry rather than a job that could be sent twice. ObserveWorkSnapshotAsync folds
 * a linked task's status into the conversation's work binding. It can set a PendingTrigger, which
 * ProcessDueAsync turns into an automatic follow-up generation.
 */
using System.Security.Cryptography;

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
    /// This is a one-slot gate. ProcessDueAsync takes it without waiting and skips its cycle when
    /// the gate is busy, and DisposeAsync waits for it before disposing the store.
    /// </summary>
    private readonly SemaphoreSlim _processing = new(1, 1);
    /// <summary>
    /// This token source is cancelled once by DisposeAsync and is linked into every send,
    /// generation and processing run.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// Commits the sending ledger entry, submits the reply, and records the
    /// delivery outcome. A failed submission is recorded as unconfirmed.
    /// </summary>
    public async Task SendAsync(Guid jobId, CancellationToken token = default)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        // Linking lets disposal stop a send even when the caller's own token is never cancelled.
        token = linked.Token;
        (ResponderReplyJob queued, ResponderConversation target) = await _store.ReadAsync(state =>
        {
            ResponderReplyJob job = Need(state.Jobs, j => j.Id == jobId, "Reply");
            return (job, Need(state.Conversations, c => c.Id == job.ConversationId, "Conversation"));
        }, token).ConfigureAwait(false);
        // The owner check applies only to jobs that were not manually approved and whose content
        // comes from the generator. That means any non-SavedResponse conversation, or a work
        // follow-up whose trigger starts with "work/".
        if (!queued.ManuallyApproved &&
            (target.Mode != ResponderMode.SavedResponse || queued.TriggerKey.StartsWith("work/", StringComparison.Ordinal)))
        {
            ResponderGeneratorCapability capability = await _generator.GetCapabilityAsync(token).ConfigureAwait(false);
            if (!capability.Available) throw new ResponderException("ai_unavailable", capability.Message);
            // A conversation with no recorded processing owner always fails this check, as does an
            // account whose verified subject differs from the one that authorized processing.
            if (target.MessageProcessingOwner is null || capability.VerifiedOwnerSubject != target.MessageProcessingOwner)
                throw new ResponderException("owner_changed", "The IxberexAI account changed. Review and authorize this conversation again.");
        }
        // The transaction returns null when it moves the job to AwaitingReview, and the method
        // then ends without contacting the delivery service.
        ResponderDeliveryRequest? request = await ChangeAsync<ResponderDeliveryRequest?>(state =>
        {
            ResponderReplyJob job = Need(state.Jobs, j => j.Id == jobId, "Reply");
            ResponderConversation conversation = Need(state.Conversations, c => c.Id == job.ConversationId, "Conversation");
            ResponderDefinition responder = Need(state.Responders, r => r.Id == conversation.ResponderId, "Responder");
            KnowledgeProfile? profile = state.Profiles.SingleOrDefault(p => p.Id == responder.KnowledgeProfileId);
            // The job is excluded from its own limits. For example, with MaximumReplies 1,
            // AcceptedReplies 0 and this Ready job as the only one, the count is 0 + 0, which is
            // below 1, so sending proceeds.
            string? eligibility = Eligibility(state, conversation, responder, job.Id);
            if (eligibility is not null) throw new ResponderException("not_eligible", eligibility);
            // The job must be Ready and past its DueAt, carry a non-blank draft, and match the
            // current conversation, responder and knowledge revisions. A responder with no profile
            // matches knowledge revision 0.
            if (job.State != ResponderJobState.Ready || job.DueAt > _clock() || job.ConversationRevision != conversation.Revision ||
                job.ResponderRevision != responder.Revision || job.KnowledgeRevision != (profile?.Revision ?? 0) ||
                string.IsNullOrWhiteSpace(job.Draft))
                throw new ResponderException("stale_reply", "This reply is not ready or its context changed.");
            // Automatic sends on a linked conversation need a work observation from the last 15
            // minutes. For example, a status observed at 10:00 blocks sending from just after
            // 10:15.
            if (!job.ManuallyApproved && conversation.WorkBinding is { } binding &&
                (binding.ObservedAt is null || binding.ObservedAt.Value.AddMinutes(15) < _clock()))
                throw new ResponderException("work_stale", "Linked work status needs refreshing before automatic sending.");
            if (conversation.Mode == ResponderMode.PrepareDrafts && !job.ManuallyApproved)
                throw new ResponderException("review_required", "Approve this draft before sending.");
            bool workFollowUp = job.TriggerKey.StartsWith("work/", StringComparison.Ordinal);
            // Held drafts are committed as AwaitingReview and the method returns null, so no
            // Sending entry is written. Saved responses that are not work follow-ups skip this
            // check, as do approved jobs.
            if (!job.ManuallyApproved && (conversation.Mode != ResponderMode.SavedResponse || workFollowUp) &&
                PrivateNoteReview.Required(conversation.PrivateNotes, job.Draft))
            {
                ResponderReplyJob held = job with
                {
                    State = ResponderJobState.AwaitingReview,
                    Explanation = "This draft contains wording from private notes. Review it before sending."
                };
                return (Activity(state with { Jobs = state.Jobs.Select(j => j.Id == job.Id ? held : j).ToArray() },
                    conversation.Id, "This draft contains wording from private notes. Review it before sending.", "AwaitingReview"), null);
            }
            // Only one job may be Sending per mailbox, counting jobs from any conversation in that
            // mailbox.
            if (state.Jobs.Any(j => j.Id != job.Id && j.State == ResponderJobState.Sending &&
                    state.Conversations.Any(c => c.Id == j.ConversationId && c.MailboxId == conversation.MailboxId)))
                throw new ResponderException("mailbox_busy", "Another response is being sent from this mailbox.");
            // A work follow-up answers the last incoming or owner-confirmed form message and
            // ignores later outgoing replies. A message-triggered reply requires the very last
            // message to qualify.
            ResponderMessage? latest = workFollowUp
                ? conversation.Messages.LastOrDefault(m => !m.IsOutgoing || m.Id == conversation.OwnerConfirmedFormMessageId)
                : conversation.Messages.LastOrDefault();
            bool confirmedForm = latest is not null && latest.Id == conversation.OwnerConfirmedFormMessageId;
            // Because && binds tighter than ||, an outgoing or automated latest message fails only
            // when it is not the confirmed form. Mailing-list, junk and incomplete messages always
            // fail. A sender other than the recipient fails unless the message is the confirmed
            // form.
            if (latest is null || latest.IsOutgoing && !confirmedForm || latest.IsAutomated && !confirmedForm ||
                latest.IsMailingList || latest.IsJunk || !latest.ContentComplete ||
                !confirmedForm && !SameSender(latest.Sender, conversation.Recipient))
                throw new ResponderException("message_changed", "The latest message is no longer eligible for an automatic response.");
            // This Sending state is the ledger entry that is committed before delivery.
            // CancelAsync and RenewConversationAsync refuse to act while a job is in this state.
            ResponderReplyJob sending = job with { State = ResponderJobState.Sending };
            // The subject gets "Re: " unless it already starts with "Re:" in any case. For
            // example, "Quote" becomes "Re: Quote", while "RE: Quote" is kept. References are the
            // latest message's references plus its Message-ID, with blanks and repeats dropped and
            // the newest 100 kept. The mailbox scopes cover this conversation and its related
            // ones, deduplicated and sorted.
            var outgoing = new ResponderDeliveryRequest(
                job.Id,
                conversation.Id,
                conversation.MailboxId,
                conversation.ConnectionId,
                conversation.Recipient,
                conversation.Subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? conversation.Subject : "Re: " + conversation.Subject,
                job.Draft,
                latest.MessageId,
                (latest.References ?? []).Append(latest.MessageId ?? "").Where(x => x.Length > 0)
                    .Distinct(StringComparer.Ordinal).TakeLast(100).ToArray(),
                state.Conversations
                    .Where(c => c.Id == conversation.Id || conversation.RelatedConversationIds.Contains(c.Id))
                    .Select(c => new ResponderMailboxScope(c.MailboxId, c.ConnectionId))
                    .Distinct()
                    .OrderBy(s => s.MailboxId)
                    .ThenBy(s => s.ConnectionId)
                    .ToArray(),
                latest.Source);
            return (Activity(state with { Jobs = state.Jobs.Select(j => j.Id == jobId ? sending : j).ToArray() },
                conversation.Id, "Sending the approved response.", "Sending"), outgoing);
        }, token).ConfigureAwait(false);
        if (request is null) return;
        ResponderDeliveryResult result;
        try
        {
            // Any exception from delivery, cancellation included, becomes Uncertain rather than a
            // failure, because the submission may already have reached the server.
            result = await _delivery.SendAsync(request, token).ConfigureAwait(false);
        }
        catch
        {
            result = new ResponderDeliveryResult(ResponderDeliveryOutcome.Uncertain, null,
                "The send outcome is unconfirmed. Check sent mail before resolving this attempt.", null);
        }
        // The outcome is written with CancellationToken.None, so a cancelled send token cannot
        // stop the result from being recorded.
        await ChangeAsync(state =>
        {
            ResponderReplyJob job = Need(state.Jobs, j => j.Id == jobId, "Reply");
            // Only a job still in Sending accepts an outcome. Any other state throws, and nothing
            // is written.
            if (job.State != ResponderJobState.Sending)
                throw new ResponderException("delivery_state", "The sending ledger changed unexpectedly.");
            // A deferred delivery returns the job to Ready with DueAt set to now plus 5 seconds,
            // provided the conversation is still Active, unexpired and on the same revisions.
            // Otherwise the job is Cancelled. Eligibility limits are not rechecked here, because
            // SendAsync runs them again on the next attempt.
            if (result.Outcome == ResponderDeliveryOutcome.Deferred)
            {
                ResponderConversation conversation = Need(state.Conversations, c => c.Id == job.ConversationId, "Conversation");
                ResponderDefinition definition = Need(state.Responders, r => r.Id == conversation.ResponderId, "Responder");
                KnowledgeProfile? profile = state.Profiles.SingleOrDefault(p => p.Id == definition.KnowledgeProfileId);
                bool stillCurrent = conversation.State == ResponderConversationState.Active && conversation.ExpiresAt > _clock() &&
                    job.ConversationRevision == conversation.Revision && job.ResponderRevision == definition.Revision &&
                    job.KnowledgeRevision == (profile?.Revision ?? 0);
                ResponderReplyJob waiting = job with
                {
                    State = stillCurrent ? ResponderJobState.Ready : ResponderJobState.Cancelled,
                    DueAt = _clock().AddSeconds(5),
                    Issue = stillCurrent ? result.Message : "Conversation changed while waiting; no reply was sent."
                };
                return (Activity(state with { Jobs = state.Jobs.Select(j => j.Id == jobId ? waiting : j).ToArray() },
                    job.ConversationId, waiting.Issue, stillCurrent ? "Waiting" : "Cancelled"), true);
            }
            // Accepted maps to Sent and Rejected maps to NeedsAttention. Every other non-deferred
            // outcome, including Uncertain, maps to Uncertain. SentAt is set only on acceptance.
            bool accepted = result.Outcome == ResponderDeliveryOutcome.Accepted;
            ResponderReplyJob next = job with
            {
                State = accepted
                    ? ResponderJobState.Sent
                    : result.Outcome == ResponderDeliveryOutcome.Rejected ? ResponderJobState.NeedsAttention : ResponderJobState.Uncertain,
                Receipt = result.Receipt,
                Issue = accepted ? null : result.Message,
                SentAt = accepted ? _clock() : job.SentAt
            };
            // AcceptedReplies grows only on acceptance, and Eligibility adds it to pending jobs
            // when enforcing MaximumReplies.
            state = state with
            {
                Jobs = state.Jobs.Select(j => j.Id == jobId ? next : j).ToArray(),
                Conversations = accepted
                    ? state.Conversations.Select(c => c.Id == job.ConversationId ? c with { AcceptedReplies = c.AcceptedReplies + 1 } : c).ToArray()
                    : state.Conversations
            };
            // The sent reply is added to the conversation only when the server returned a
            // Message-ID of 1–998 characters with no control characters that is not already
            // stored.
            if (accepted && result.OutgoingMessageId is { Length: > 0 and <= 998 } outgoingId && !outgoingId.Any(char.IsControl))
            {
                ResponderConversation current = Need(state.Conversations, c => c.Id == job.ConversationId, "Conversation");
                if (!current.Messages.Any(m => m.MessageId == outgoingId))
                {
                    // The "responder-sent/" id prefix is what ObserveIncomingAsync checks to
                    // recognize the mailbox copy of this reply, so that copy is not treated as a
                    // human reply.
                    var sent = new ResponderMessage("responder-sent/" + job.Id.ToString("N"), "", request.Subject, request.Body,
                        next.SentAt!.Value, true, true, false, false, true, outgoingId, request.InReplyTo, request.References, null);
                    // Conversations that list this one as related are included, so their open jobs
                    // are cancelled and their revisions rise along with this conversation's.
                    HashSet<Guid> affected = state.Conversations
                        .Where(c => c.Id == current.Id || c.RelatedConversationIds.Contains(current.Id))
                        .Select(static c => c.Id)
                        .ToHashSet();
                    state = Invalidate(state, affected, "An accepted response updated the conversation context.");
                    ResponderMessage[] messages = current.Messages.Append(sent)
                        .OrderBy(m => m.ReceivedAt)
                        .ThenBy(m => m.Id, StringComparer.Ordinal)
                        .ToArray();
                    // The context is capped at 64 messages. For example, 64 stored messages plus
                    // the sent one give 65: the oldest is dropped, and an Active conversation
                    // moves to NeedsAttention with an issue.
                    bool bounded = messages.Length <= 64;
                    state = state with
                    {
                        Conversations = state.Conversations.Select(c =>
                            c.Id == current.Id
                                ? c with
                                {
                                    Revision = c.Revision + 1,
                                    Messages = messages.TakeLast(64).ToArray(),
                                    State = !bounded && c.State == ResponderConversationState.Active ? ResponderConversationState.NeedsAttention : c.State,
                                    Issue = bounded ? c.Issue : "This conversation reached its context limit. Review it before continuing."
                                }
                                : affected.Contains(c.Id) ? c with { Revision = c.Revision + 1 } : c).ToArray()
                    };
                }
            }
            return (Activity(state, job.ConversationId, accepted ? "Mail server accepted the reply." : result.Message, next.State.ToString()), true);
        }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// The snapshot must belong to the linked task and, when expectedOrigin is given, to the same
    /// origin. StatusEndpointReconciler merges it with the saved checkpoint. The binding then
    /// stores the new cursor, generation, revision and ObservedAt, the timestamp that the 15-minute
    /// freshness checks rely on.
    /// </summary>
    public Task ObserveWorkSnapshotAsync(Guid conversationId, StatusEndpointSnapshot snapshot, CancellationToken token = default, string? expectedOrigin = null)
    {
        return ChangeAsync(state =>
        {
            ResponderConversation conversation = Need(state.Conversations, c => c.Id == conversationId, "Conversation");
            ResponderWorkBinding binding = conversation.WorkBinding ?? throw new ResponderException("work_not_linked", "Link this task before reading its status.");
            if (binding.TaskId != snapshot.TaskId || expectedOrigin is not null && !new Uri(binding.Origin).Equals(new Uri(expectedOrigin)))
                throw new ResponderException("work_identity", "This result belongs to another task or endpoint.");
            // With no stored cursor, no checkpoint is passed, which marks this as the first
            // observation.
            StatusEndpointCheckpoint? saved = binding.Cursor is null ? null : new(binding.TaskId, binding.LastGeneration, binding.LastRevision, binding.Cursor);
            StatusEndpointReconciliation reconciliation = StatusEndpointReconciler.Reconcile(snapshot, saved);
            // These checks run after reconciliation and before anything is stored. The cursor must
            // be 1–8192 characters, the generation at least 1 and the revision at least 0. A
            // result fact must echo the snapshot's generation, revision, producer and status, have
            // no WorkItemId, and be of kind task.result or task.reopened.
            if (reconciliation.Checkpoint.Cursor.Length is < 1 or > 8192 || snapshot.Generation < 1 || snapshot.ResultRevision < 0 ||
                snapshot.Result is { } fact && (fact.Generation != snapshot.Generation || fact.Revision != snapshot.ResultRevision ||
                    fact.Producer != snapshot.AuthorityProducerId || fact.WorkItemId is not null ||
                    fact.Kind is not ("task.result" or "task.reopened") || fact.Status != snapshot.Status))
                throw new ResponderException("work_invalid", "The task result is inconsistent. Existing context is preserved.");
            if (reconciliation.Fact is { } observed)
            {
                Text(observed.Summary, 4096, "Work summary", required: true);
                Text(observed.Producer, 256, "Work producer", required: true);
                Text(observed.Source, 512, "Work source", required: true);
            }
            ResponderWorkBinding updated = binding with
            {
                Cursor = reconciliation.Checkpoint.Cursor,
                LastGeneration = reconciliation.Checkpoint.Generation,
                LastRevision = reconciliation.Checkpoint.ResultRevision,
                ObservedAt = _clock()
            };
            // A new overall result or a reopen cancels open jobs, raises the revision and clears
            // the assessment. Any other snapshot only advances the binding.
            if (reconciliation.NewOverallResult || reconciliation.Reopened)
            {
                state = Invalidate(state, [conversationId], "Linked work status changed.");
                // The trigger combines a hash of the origin's scheme and authority with the task
                // id, generation and result revision. For example, generation 2 and revision 5 end
                // in "/2/5", so each result revision yields a distinct trigger.
                string originHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(new Uri(binding.Origin).GetLeftPart(UriPartial.Authority))));
                string pendingTrigger = $"work/{originHash}/{binding.TaskId:N}/{snapshot.Generation}/{snapshot.ResultRevision}";
                // A follow-up is queued only when this is not the first observation, notifications
                // are on, the status is "verified", and the conversation is Active and unexpired.
                // Otherwise any pending trigger is cleared.
                updated = updated with
                {
                    PendingTrigger = saved is not null && binding.NotifyWhenReady && snapshot.Status == "verified" &&
                        conversation.State == ResponderConversationState.Active && conversation.ExpiresAt > _clock()
                        ? pendingTrigger
                        : null
                };
                conversation = conversation with
                {
                    Revision = conversation.Revision + 1,
                    LastAssessment = ""
                };
            }
            // WorkStatus is replaced on every observation: it holds the reconciled fact, or
            // becomes empty when there is none.
            ResponderConversation next = conversation with
            {
                WorkBinding = updated,
                WorkStatus = reconciliation.Fact is null ? [] : [reconciliation.Fact]
            };
            state = state with
            {
                Conversations = state.Conversations.Select(c => c.Id == conversationId ? next : c).ToArray()
            };
            // Only a new overall result adds an activity entry. The updated binding is committed
            // either way.
            return (reconciliation.NewOverallResult
                    ? Activity(state, conversationId, $"Linked work reported {snapshot.Status}.", "Work status")
                    : state, true);
        }, token);
    }
}

/*
 * Owns the store, generator, delivery service and clock, and sends every write through
 * ChangeAsync. This part handles activation rules (saving them, disabling them on failure,
 * activating a new matching message), registration and renewal of conversations, and observation
 * of message snapshots or single incoming messages. Observation can pause a conversation after a
 * human reply or flag an unexpected participant. Conversation ids are derived from mailbox,
 * connection and thread key, so registering the same thread again updates the existing
 * conversation instead of adding a second one.
 */
using System.Net.Mail;
using System.Security.Cryptography;

namespace SelveNex.Responders;

/// <summary>
/// Owns the durable Auto-Respond ledger for one application instance.
/// </summary>
/// <remarks>
/// Sending can only continue after its sending ledger entry has been committed.
/// If the process disappears while waiting for SMTP, the next run reconciles the
/// entry instead of assuming whether the message was submitted.
/// </remarks>
internal sealed partial class ResponderWorkspace : IResponderWorkspace, IAsyncDisposable
{
    private readonly ResponderStore _store;
    private readonly IResponderReplyGenerator _generator;
    private readonly IResponderDelivery _delivery;
    /// <summary>
    /// All expiry, due-time, cooldown and freshness checks read this injectable clock, which
    /// defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Set once by DisposeAsync. After that, ChangeAsync throws.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// The rotating start index that ProcessDueAsync uses to pick its batch of up to 8 active
    /// conversations.
    /// </summary>
    private int _scanOffset;

    private ResponderWorkspace(ResponderStore store, IResponderReplyGenerator generator, IResponderDelivery delivery, Func<DateTimeOffset>? clock)
    {
        _store = store;
        _generator = generator;
        _delivery = delivery;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The store is opened before the instance exists, and the private constructor is reached only
    /// through this method.
    /// </summary>
    internal static async Task<ResponderWorkspace> OpenAsync(
        string path, IResponderReplyGenerator generator, IResponderDelivery delivery,
        SelveNex.LocalStore.ILocalMailProtection? protection = null, Func<DateTimeOffset>? clock = null,
        CancellationToken token = default, string? deviceIdentity = null) =>
        new(await ResponderStore.OpenAsync(path, protection, token, deviceIdentity).ConfigureAwait(false), generator, delivery, clock);

    /// <summary>
    /// Returns the whole snapshot as stored. The records are immutable, so callers see a consistent
    /// state.
    /// </summary>
    public Task<ResponderSnapshot> SnapshotAsync(CancellationToken token = default) =>
        _store.ReadAsync(static s => s, token);

    public Task<ResponderGeneratorCapability> CapabilityAsync(CancellationToken token = default) =>
        _generator.GetCapabilityAsync(token);

    /// <summary>
    /// Coordinates activation-rule, ledger, generation, and delivery
    /// invalidation inside the workspace and its durable store.
    /// </summary>
    public async Task<ResponderActivationRule> SaveActivationRuleAsync(ResponderActivationRule rule, CancellationToken token = default)
    {
        // A rule needs a mailbox, connection, UID epoch and creation time that fix its baseline.
        // Only messages after that baseline can activate it.
        if (rule.Id == Guid.Empty || rule.Revision < 0 || rule.MailboxId == Guid.Empty || rule.ConnectionId == Guid.Empty || rule.UidEpoch == 0 || rule.CreatedAt == default)
            throw new ResponderException("invalid_rule", "A captured mailbox and folder baseline is required.");
        Text(rule.Name, 120, "Activation rule name", required: true); Text(rule.Folder, 2048, "Folder", required: true);
        Address(rule.ExactSenderAddress);
        string? processingOwner = null;
        // The generator account is asked only when the rule is being enabled with AI
        // authorization, and its subject becomes the rule's processing owner.
        if (rule.Enabled && rule.MessageProcessingAuthorized)
        {
            ResponderGeneratorCapability capability = await _generator.GetCapabilityAsync(token).ConfigureAwait(false);
            if (!capability.Available || string.IsNullOrWhiteSpace(capability.VerifiedOwnerSubject))
                throw new ResponderException("ai_unavailable", capability.Message);
            processingOwner = capability.VerifiedOwnerSubject;
        }
        return await ChangeAsync(state =>
        {
            ResponderDefinition responder = Need(state.Responders, r => r.Id == rule.ResponderId, "Responder");
            // AI modes can be enabled only with authorization. SavedResponse rules may be enabled
            // without it.
            if (rule.Enabled && responder.Mode != ResponderMode.SavedResponse && !rule.MessageProcessingAuthorized)
                throw new ResponderException("consent_required", "Authorize AI use of matching conversations before enabling this activation rule.");
            ResponderActivationRule[] rules = state.ActivationRules ?? [];
            ResponderActivationRule? current = rules.SingleOrDefault(r => r.Id == rule.Id);
            // A rule that already recorded an owner cannot be re-authorized under a different
            // account. The owner is compared only when the rule is enabled with authorization.
            if (rule.Enabled && rule.MessageProcessingAuthorized && current?.MessageProcessingOwner is { } savedOwner && processingOwner != savedOwner)
                throw new ResponderException("owner_changed", "Recreate this activation rule after changing your IxberexAI account.");
            // Two enabled rules may not share mailbox, connection and folder (compared ordinally)
            // together with a sender address (compared ignoring case).
            if (rule.Enabled && rules.Any(r => r.Id != rule.Id && r.Enabled && r.MailboxId == rule.MailboxId && r.ConnectionId == rule.ConnectionId && r.Folder == rule.Folder && r.ExactSenderAddress.Equals(rule.ExactSenderAddress, StringComparison.OrdinalIgnoreCase)))
                throw new ResponderException("overlapping_rule", "An enabled responder activation rule already matches this sender and folder.");
            if ((current?.Revision ?? 0) != rule.Revision)
                throw new ResponderException("conflict", "This activation rule changed. Refresh before saving.");
            // The mailbox, connection, folder, epoch, baseline UID and creation time cannot be
            // changed on an existing rule.
            if (current is not null && (current.MailboxId != rule.MailboxId || current.ConnectionId != rule.ConnectionId || current.Folder != rule.Folder || current.UidEpoch != rule.UidEpoch || current.BaselineUid != rule.BaselineUid || current.CreatedAt != rule.CreatedAt))
                throw new ResponderException("baseline_changed", "Create a new activation rule to change its mailbox baseline.");
            // An enabled rule takes the requested authorization. A disabled rule keeps
            // authorization only when it was requested and was already granted. For example, a new
            // disabled rule asking for authorization is saved without it.
            bool contentAuthorization = rule.Enabled
                ? rule.MessageProcessingAuthorized
                : rule.MessageProcessingAuthorized && (current?.MessageProcessingAuthorized ?? false);
            // An enabled rule stores the newly verified owner, or null without authorization. A
            // disabled rule keeps its previous owner only while its authorization survives.
            ResponderActivationRule saved = rule with
            {
                Revision = rule.Revision + 1,
                MessageProcessingAuthorized = contentAuthorization,
                MessageProcessingOwner = rule.Enabled ? processingOwner : contentAuthorization ? current?.MessageProcessingOwner : null
            };
            // Every save, even a rename, cancels open jobs of the rule's conversations, pauses the
            // Active ones and raises their revisions.
            HashSet<Guid> owned = state.Conversations
                .Where(c => c.ActivationRuleId == rule.Id)
                .Select(static c => c.Id)
                .ToHashSet();
            state = Invalidate(state, owned, "The activation rule changed. Review this conversation before resuming.");
            state = state with
            {
                Conversations = state.Conversations.Select(c =>
                    owned.Contains(c.Id)
                        ? c with { State = c.State == ResponderConversationState.Active ? ResponderConversationState.Paused : c.State, Revision = c.Revision + 1, Issue = "The activation rule changed. Review this conversation before resuming." }
                        : c).ToArray(),
                ActivationRules = rules.Where(r => r.Id != rule.Id).Append(saved).ToArray()
            };
            return (Activity(state, null, $"Activation rule saved: {saved.Name}", "Saved"), saved);
        }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Disables an activation rule when prerequisites were unsafe or unavailable.
    /// The message remains in the mailbox and can be reviewed by the owner.
    /// </summary>
    public Task RecordActivationRuleFailureAsync(Guid ruleId, string code, CancellationToken token = default, long? expectedRevision = null) => ChangeAsync(state =>
    {
        // A missing rule, an already disabled rule or a revision mismatch leaves the state
        // unchanged, so repeated failure reports do nothing.
        ResponderActivationRule[] activationRules = state.ActivationRules ?? [];
        ResponderActivationRule? current = activationRules.SingleOrDefault(r => r.Id == ruleId);
        if (current is null || !current.Enabled || expectedRevision is long saved && saved != current.Revision)
            return (state, true);
        // Known failure codes get specific reasons, and any other code gets the generic one.
        string reason = code switch
        {
            "ai_unavailable" => "AI access is unavailable. Authorize AI and review the rule before enabling it again.",
            "owner_changed" => "The signed-in IxberexAI account changed. Review the rule's authorization.",
            "consent_required" => "AI message processing needs your authorization.",
            "responder_disabled" => "Its responder is disabled.",
            "ambiguous_conversation" => "The message matched more than one conversation and needs your review.",
            _ => "A matching message could not safely activate the responder. Review the rule before enabling it again."
        };
        // The rule's conversations are invalidated, and the Active ones are paused with the reason
        // as their issue, just as when the rule is saved.
        HashSet<Guid> owned = state.Conversations.Where(c => c.ActivationRuleId == ruleId).Select(static c => c.Id).ToHashSet();
        state = Invalidate(state, owned, $"Activation rule disabled: {reason}");
        state = state with
        {
            ActivationRules = activationRules.Select(r => r.Id == ruleId ? r with { Enabled = false, Revision = r.Revision + 1 } : r).ToArray(),
            Conversations = state.Conversations.Select(c => owned.Contains(c.Id) ? c with
            {
                State = c.State == ResponderConversationState.Active ? ResponderConversationState.Paused : c.State,
                Revision = c.Revision + 1,
                Issue = $"Activation rule disabled: {reason}"
            } : c).ToArray()
        };
        return (Activity(state, null, $"Activation rule \"{current.Name}\" was disabled. {reason} The matching message remains in your mail for review; no response was sent by this failed activation.", "Needs attention"), true);
    }, token);

    /// <summary>
    /// Activates a verified future customer message. The caller supplies a
    /// complete message snapshot; the folder's UID epoch and baseline UID are
    /// checked before the conversation is registered.
    /// </summary>
    public async Task<ResponderConversation?> ActivateFromRuleAsync(
        Guid ruleId, ResponderActivation activation, string folder, uint epoch, uint uid, CancellationToken token = default)
    {
        // The rule and message checks run in a read, and the write happens later in RegisterAsync,
        // which confirms the rule is unchanged.
        var current = await _store.ReadAsync<(bool Accepted, ResponderDefinition? Responder, ResponderConversation? Existing, ResponderActivationRule? Rule)>(state =>
        {
            ResponderActivationRule rule = Need(state.ActivationRules ?? [], r => r.Id == ruleId, "Activation rule");
            // The message must come from the rule's mailbox, connection and folder under the same
            // UID epoch, with a UID above the baseline. Otherwise null is returned.
            if (!rule.Enabled || rule.MailboxId != activation.MailboxId || rule.ConnectionId != activation.ConnectionId || rule.Folder != folder || rule.UidEpoch != epoch || uid <= rule.BaselineUid)
                return (Accepted: false, Responder: null, Existing: null, Rule: rule);
            ResponderMessage? latest = activation.Messages.LastOrDefault();
            // The latest message must be incoming, received at or after the rule's creation and
            // sent by the rule's exact sender, and the activation recipient must be that same
            // address.
            if (latest is null || latest.IsOutgoing || latest.ReceivedAt < rule.CreatedAt || !SameSender(latest.Sender, rule.ExactSenderAddress) || !rule.ExactSenderAddress.Equals(activation.Recipient, StringComparison.OrdinalIgnoreCase))
                return (false, null, null, rule);
            ResponderDefinition responder = Need(state.Responders, r => r.Id == rule.ResponderId, "Responder");
            // In-Reply-To is treated as one more reference.
            HashSet<string> references = (latest.References ?? []).Append(latest.InReplyTo ?? "").Where(r => r.Length > 0).ToHashSet(StringComparer.Ordinal);
            // A conversation matches when it has the same thread key, or when it holds this
            // message by Id or Message-ID, or holds a message that this message references.
            ResponderConversation[] matches = state.Conversations.Where(c =>
                c.MailboxId == activation.MailboxId && c.ConnectionId == activation.ConnectionId &&
                (c.ThreadKey == activation.ThreadKey || c.Messages.Any(m => m.Id == latest.Id || (latest.MessageId is not null && m.MessageId == latest.MessageId) || (m.MessageId is not null && references.Contains(m.MessageId))))).ToArray();
            // More than one match throws ambiguous_conversation, so no conversation is created or
            // changed.
            if (matches.Length > 1) throw new ResponderException("ambiguous_conversation", "This message matches more than one conversation. Review its identity before enabling a responder.");
            ResponderConversation? existing = matches.SingleOrDefault();
            return (true, Responder: responder, Existing: existing, Rule: rule);
        }, token).ConfigureAwait(false);
        if (!current.Accepted) return null;
        // An existing match is returned unchanged. A rule never re-registers or re-activates a
        // known conversation.
        if (current.Existing is not null)
        {
            return current.Existing;
        }
        // The responder's mode and the rule's authorization and owner replace whatever the caller
        // supplied. OwnerConfirmedForm is always off for rule activations.
        return await RegisterAsync(
            activation with
            {
                ResponderId = current.Responder!.Id,
                Mode = current.Responder.Mode,
                MessageProcessingAuthorized = current.Rule!.MessageProcessingAuthorized,
                MessageProcessingOwner = current.Rule.MessageProcessingOwner,
                OwnerConfirmedForm = false
            },
            contextOnly: false, token, current.Rule).ConfigureAwait(false);
    }

    /// <summary>Registers an activation, clears stale pending work, and queues a first response when needed.</summary>
    public Task<ResponderConversation> ActivateAsync(ResponderActivation activation, CancellationToken token = default) =>
        RegisterAsync(activation, contextOnly: false, token);

    /// <summary>Registers the selected messages for later manual review without making any generation or send request.</summary>
    public Task<ResponderConversation> RegisterContextAsync(ResponderActivation activation, CancellationToken token = default) =>
        RegisterAsync(activation, contextOnly: true, token);

    /// <summary>
    /// Starts a bounded new response period for an existing customer conversation.
    /// Historical messages are retained as context, but no earlier message is queued.
    /// </summary>
    public async Task<ResponderConversation> RenewConversationAsync(
        Guid conversationId, bool authorizeContentProcessing, string? expectedOwnerSubject, CancellationToken token = default)
    {
        // The conversation is read before the generator call. The revision check in the
        // transaction rejects a renewal if the conversation changed in between.
        ResponderConversation original = await _store.ReadAsync(state =>
            Need(state.Conversations, c => c.Id == conversationId, "Conversation"), token).ConfigureAwait(false);
        if (original.ResponderId == Guid.Empty)
            throw new ResponderException("activation_required", "Choose a responder before starting a response period.");

        string? owner = null;
        // SavedResponse conversations renew without consent or an owner. Every other mode needs
        // consent and an available generator account, which must match expectedOwnerSubject when
        // one is given.
        if (original.Mode != ResponderMode.SavedResponse)
        {
            if (!authorizeContentProcessing)
                throw new ResponderException("consent_required", "Allow AI to use this conversation and selected knowledge for the new response period.");
            ResponderGeneratorCapability capability = await _generator.GetCapabilityAsync(token).ConfigureAwait(false);
            if (!capability.Available || string.IsNullOrWhiteSpace(capability.VerifiedOwnerSubject))
                throw new ResponderException("ai_unavailable", capability.Message);
            if (expectedOwnerSubject is not null && expectedOwnerSubject != capability.VerifiedOwnerSubject)
                throw new ResponderException("owner_changed", "The IxberexAI account changed. Review and authorize the new response period again.");
            owner = capability.VerifiedOwnerSubject;
        }

        return await ChangeAsync(state =>
        {
            ResponderConversation current = Need(state.Conversations, c => c.Id == conversationId, "Conversation");
            if (current.Revision != original.Revision)
                throw new ResponderException("conflict", "This conversation changed. Review it before starting a new period.");
            // A job in Sending or Uncertain blocks renewal, because its delivery outcome must be
            // resolved first.
            if (state.Jobs.Any(j => j.ConversationId == conversationId && j.State is ResponderJobState.Sending or ResponderJobState.Uncertain))
                throw new ResponderException("delivery_unresolved", "Resolve the in-flight or unconfirmed delivery before renewing this conversation.");
            ResponderDefinition definition = Need(state.Responders, r => r.Id == current.ResponderId, "Responder");
            if (!definition.Enabled)
                throw new ResponderException("responder_disabled", "Enable this responder before starting a new period.");
            KnowledgeProfile? profile = state.Profiles.SingleOrDefault(p => p.Id == definition.KnowledgeProfileId);
            if (current.Mode != ResponderMode.SavedResponse && profile?.IsReady != true)
                throw new ResponderException("context_not_ready", "Resolve knowledge-profile issues before starting a new period.");
            if (current.Mode == ResponderMode.SavedResponse && string.IsNullOrWhiteSpace(definition.SavedResponse))
                throw new ResponderException("template_missing", "Write the saved response before starting a new period.");

            DateTimeOffset now = _clock();
            // The latest incoming or owner-confirmed form message becomes the first-review marker,
            // and is reserved so it is not answered automatically.
            ResponderMessage? latest = current.Messages.LastOrDefault(m => !m.IsOutgoing || m.Id == current.OwnerConfirmedFormMessageId);
            state = Invalidate(state, [conversationId], "A new response period replaced pending drafts.");
            // A renewal starts a new expiry window of ExpiryDays from now and resets
            // AcceptedReplies to 0. It also detaches the conversation from its activation rule and
            // drops any pending work trigger.
            var renewed = current with
            {
                Revision = current.Revision + 1,
                ActivatedAt = now,
                ExpiresAt = now.AddDays(definition.ExpiryDays),
                State = ResponderConversationState.Active,
                AcceptedReplies = 0,
                Issue = null,
                LastAssessment = "",
                MessageProcessingAuthorized = owner is not null,
                MessageProcessingOwner = owner,
                ActivationRuleId = null,
                ActivationRuleRevision = null,
                InitialReviewMessageId = latest?.Id,
                WorkBinding = current.WorkBinding is null
                    ? null
                    : current.WorkBinding with { PendingTrigger = null }
            };
            state = state with
            {
                Conversations = state.Conversations.Select(c => c.Id == conversationId ? renewed : c).ToArray()
            };
            // The Skipped InitialSelection job reserves the existing message unless a reserving
            // job already exists. A later manual GenerateAsync may still replace it, but a
            // background run returns it without generating.
            if (latest is not null && !state.Jobs.Any(j =>
                    j.ConversationId == conversationId && (j.TriggerKey == MessageTrigger(latest) || j.IncomingId == latest.Id) && Reserves(j)))
            {
                state = state with
                {
                    Jobs = state.Jobs.Append(new ResponderReplyJob(
                        Guid.NewGuid(), conversationId, MessageTrigger(latest), renewed.Revision, definition.Revision,
                        profile?.Revision ?? 0, ResponderJobState.Skipped, "",
                        "New period started. Waiting for a new customer message.", now, now,
                        IncomingId: latest.Id, SkipReason: ResponderSkipReason.InitialSelection)).ToArray()
                };
            }
            return (Activity(state, conversationId, $"A new response period started for {definition.ExpiryDays} days and up to {definition.MaximumReplies} replies. Previous deliveries remain recorded; existing messages will not be answered automatically.", "Renewed"), renewed);
        }, token).ConfigureAwait(false);
    }

    private async Task<ResponderConversation> RegisterAsync(ResponderActivation activation, bool contextOnly, CancellationToken token, ResponderActivationRule? activationRule = null)
    {
        // Validation runs before any store access. The recipient must be a bare address, and the
        // messages are checked and sorted by Messages.
        if (activation.MailboxId == Guid.Empty || activation.ConnectionId == Guid.Empty || !Enum.IsDefined(activation.Mode))
            throw new ResponderException("invalid_activation", "Choose a mailbox and response mode.");
        Address(activation.Recipient); Text(activation.ThreadKey, 2048, "Conversation identity", required: true);
        Text(activation.Subject, 2048, "Subject"); Text(activation.PrivateNotes, 16000, "Private notes");
        ResponderMessage[] messages = Messages(activation.Messages);
        DateTimeOffset now = _clock();
        // When the owner confirmed a form, the form is the last message of the sorted snapshot.
        ResponderMessage? form = activation.OwnerConfirmedForm ? messages.LastOrDefault() : null;
        // The confirmed form must be the message being answered and must be complete, not junk and
        // not from a mailing list.
        if (activation.OwnerConfirmedForm && (form is null || !activation.ReplyToLatest || !form.ContentComplete || form.IsJunk || form.IsMailingList))
            throw new ResponderException("invalid_form", "Only the selected complete form request can use the recipient you explicitly confirmed.");
        string? processingOwner = null;
        // Context-only registrations and unauthorized activations skip the generator check and
        // store no processing owner.
        if (!contextOnly && activation.MessageProcessingAuthorized)
        {
            ResponderGeneratorCapability capability = await _generator.GetCapabilityAsync(token).ConfigureAwait(false);
            if (!capability.Available || string.IsNullOrWhiteSpace(capability.VerifiedOwnerSubject))
                throw new ResponderException("ai_unavailable", capability.Message);
            var saved = activation.MessageProcessingOwner;
            if (saved is not null && capability.VerifiedOwnerSubject != saved)
                throw new ResponderException("owner_changed", "Authorize message processing again for the current IxberexAI account.");
            processingOwner = capability.VerifiedOwnerSubject;
        }
        // The id is the first 16 bytes of the SHA-256 of "mailbox/connection/threadKey", so the
        // same thread in the same mailbox and connection always maps to the same conversation.
        Guid id = new(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"{activation.MailboxId:N}/{activation.ConnectionId:N}/{activation.ThreadKey}")).AsSpan(0, 16));
        return await ChangeAsync(state =>
        {
            // The rule captured by ActivateFromRuleAsync must still equal a stored, enabled rule.
            // Any save or disable in between throws rule_changed.
            if (activationRule is not null && !(state.ActivationRules ?? []).Any(r => r == activationRule && r.Enabled))
                throw new ResponderException("rule_changed", "The activation rule changed before the conversation could be enabled.");
            // A context-only registration may have no responder. Every other registration requires
            // an existing, enabled responder.
            ResponderDefinition? responder = contextOnly && activation.ResponderId == Guid.Empty
                ? null
                : Need(state.Responders, r => r.Id == activation.ResponderId, "Responder");
            if (!contextOnly && responder?.Enabled != true) throw new ResponderException("responder_disabled", "Enable this responder before activating a conversation.");
            if (!contextOnly && activation.Mode != ResponderMode.SavedResponse && !activation.MessageProcessingAuthorized)
                throw new ResponderException("consent_required", "Allow AI to use this conversation and selected knowledge before enabling it.");
            if (!contextOnly && activation.Mode == ResponderMode.SavedResponse && string.IsNullOrWhiteSpace(responder?.SavedResponse))
                throw new ResponderException("template_missing", "Write a saved response first.");
            var current = state.Conversations.SingleOrDefault(c => c.Id == id);
            // Rule activations never overwrite an existing conversation and return it unchanged.
            // Context-only registrations do the same, after the recipient check.
            if (current is not null && activationRule is not null) return (state, current);
            // An existing conversation cannot be rebound to a different recipient.
            if (current is not null && !current.Recipient.Equals(activation.Recipient, StringComparison.OrdinalIgnoreCase))
                throw new ResponderException("recipient_conflict", "This conversation is already bound to another recipient. Review its identity first.");
            if (current is not null && contextOnly) return (state, current);
            // Re-registration keeps the existing activation time, expiry, reply count, related
            // links and work binding, and raises the revision. A new conversation expires after
            // the responder's ExpiryDays, or after 7 days with no responder. The first-review
            // marker goes to the latest message when review is required or the latest is not being
            // answered.
            var registered = new ResponderConversation(id, (current?.Revision ?? 0) + 1,
                activation.MailboxId, activation.ConnectionId, activation.ThreadKey, activation.Subject, activation.Recipient,
                activation.ResponderId, activation.Mode, current?.ActivatedAt ?? now, current?.ExpiresAt ?? now.AddDays(responder?.ExpiryDays ?? 7),
                contextOnly ? ResponderConversationState.Paused : ResponderConversationState.Active,
                messages, activation.PrivateNotes, current?.RelatedConversationIds ?? [],
                activation.MessageProcessingAuthorized, current?.AcceptedReplies ?? 0,
                contextOnly ? "Context only. No replies will be generated or sent." : null,
                current?.WorkBinding, current?.WorkStatus, processingOwner, activationRule?.Id,
                activationRule?.Revision, form?.Id ?? current?.OwnerConfirmedFormMessageId,
                form?.Sender ?? current?.ConfirmedFormSourceSender, "",
                current?.InitialReviewMessageId
                    ?? (activation.InitialReplyRequiresReview || !activation.ReplyToLatest
                        ? messages.LastOrDefault()?.Id : null));
            // Open jobs for this id are cancelled before the conversation is replaced, so jobs
            // built on older settings cannot be sent.
            state = Invalidate(state, [id], "Conversation settings changed.");
            state = state with { Conversations = state.Conversations.Where(c => c.Id != id).Append(registered).ToArray() };
            // When the latest message is not to be answered, a Skipped InitialSelection job
            // reserves its trigger, and only a newer message leads to an automatic reply.
            if (!contextOnly && !activation.ReplyToLatest)
            {
                ResponderMessage? latest = messages.LastOrDefault(m => !m.IsOutgoing);
                if (latest is not null && !state.Jobs.Any(j => j.ConversationId == id && j.TriggerKey == MessageTrigger(latest)))
                {
                    state = state with
                    {
                        Jobs = state.Jobs.Append(new ResponderReplyJob(
                            Guid.NewGuid(), id, MessageTrigger(latest), registered.Revision, responder!.Revision,
                            0, ResponderJobState.Skipped, "",
                            "Waiting for a new customer message. No initial reply was requested.",
                            now, now, IncomingId: latest.Id, SkipReason: ResponderSkipReason.InitialSelection)).ToArray()
                    };
                }
            }
            return (Activity(state, id, contextOnly ? "Conversation added as context only." : $"Conversation enabled: {registered.StateDisplay}", contextOnly ? "Context" : "Enabled"), registered);
        }, token).ConfigureAwait(false);
    }

    /// <summary>Replaces the stored messages of a conversation with a validated snapshot.</summary>
    public Task ObserveAsync(Guid conversationId, ResponderMessage[] messages, CancellationToken token = default)
    {
        // The snapshot is validated and sorted before the transaction, and ObserveConversation
        // replaces the stored messages with it.
        ResponderMessage[] prepared = Messages(messages);
        return ChangeAsync(state => (ObserveConversation(state, conversationId, prepared), true), token);
    }

    private ResponderSnapshot ObserveConversation(ResponderSnapshot state, Guid conversationId, ResponderMessage[] prepared)
    {
        ResponderConversation current = Need(state.Conversations, c => c.Id == conversationId, "Conversation");
        // Identical sorted snapshots leave the state untouched, with no invalidation and no
        // revision change.
        if (current.Messages.AsSpan().SequenceEqual(prepared)) return state;
        // Conversations that list this one as related are invalidated too, and their revisions are
        // raised.
        HashSet<Guid> affected = state.Conversations
            .Where(c => c.Id == conversationId || c.RelatedConversationIds.Contains(conversationId))
            .Select(static c => c.Id)
            .ToHashSet();
        state = Invalidate(state, affected, "The conversation changed. A fresh response is required.");
        // A human reply is an outgoing, non-automated message received at or after activation that
        // is not yet stored by Id or Message-ID. Replies recorded by SendAsync are stored already,
        // so they do not count.
        bool humanReply = prepared.Any(m => m.IsOutgoing && !m.IsAutomated && m.ReceivedAt >= current.ActivatedAt &&
            !current.Messages.Any(known => known.Id == m.Id || (m.MessageId is { Length: > 0 } messageId && known.MessageId == messageId)));
        // A human reply pauses an Active conversation. Otherwise an Active conversation's issue is
        // cleared, and an inactive one keeps its issue.
        ResponderConversation updated = current with
        {
            Revision = current.Revision + 1,
            Messages = prepared,
            State = humanReply && current.State == ResponderConversationState.Active ? ResponderConversationState.Paused : current.State,
            Issue = humanReply
                ? "A human reply was observed. Auto-Respond is paused; pending responses were cancelled."
                : current.State == ResponderConversationState.Active ? null : current.Issue,
            LastAssessment = ""
        };
        state = state with
        {
            Conversations = state.Conversations.Select(c =>
                c.Id == conversationId ? updated
                : affected.Contains(c.Id) ? c with { Revision = c.Revision + 1 }
                : c).ToArray()
        };
        return Activity(state, conversationId, humanReply ? "Human response observed; Auto-Respond paused." : "Conversation context updated.", "Context updated");
    }

    /// <summary>
    /// Observes an incoming message between polling cycles. Only a strong
    /// References/In-Reply-To link to an active conversation triggers this path.
    /// </summary>
    public async Task ObserveIncomingAsync(Guid mailboxId, Guid connectionId, ResponderMessage message, CancellationToken token = default)
    {
        // The single message goes through the same validation as a snapshot, and an invalid one
        // throws before any read.
        Messages([message]);
        // Candidates share the mailbox and connection, and either already hold this message or
        // were activated no later than its arrival.
        ResponderConversation[] active = await _store.ReadAsync(state => state.Conversations.Where(c => c.MailboxId == mailboxId && c.ConnectionId == connectionId && (c.Messages.Any(m => m.Id == message.Id) || message.ReceivedAt >= c.ActivatedAt)).ToArray(), token).ConfigureAwait(false);
        HashSet<string> references = (message.References ?? []).Append(message.InReplyTo ?? "").Where(s => s.Length > 0).ToHashSet(StringComparer.Ordinal);
        // A link requires the conversation's recipient as sender, or an outgoing message, plus the
        // message being known there or referencing a stored Message-ID.
        ResponderConversation[] linked = active.Where(c =>
            (message.IsOutgoing || SameSender(message.Sender, c.Recipient)) &&
            (c.Messages.Any(m => m.Id == message.Id || (message.MessageId is not null && m.MessageId == message.MessageId)) ||
             c.Messages.Any(m => m.MessageId is { } id && references.Contains(id)))).ToArray();
        // An incoming message from an unexpected sender that references exactly one candidate puts
        // that conversation into NeedsAttention instead of adding the message to it.
        if (linked.Length == 0 && !message.IsOutgoing)
        {
            ResponderConversation[] awaitingInitial = active.Where(c =>
                c.Messages.Any(m => m.MessageId is { } id && references.Contains(id))).ToArray();
            if (awaitingInitial.Length == 1)
            {
                Guid referencedId = awaitingInitial[0].Id;
                await ChangeAsync(state =>
                {
                    // The reference is checked again inside the transaction, and the state is left
                    // unchanged if the referenced message is gone.
                    if (!Need(state.Conversations, c => c.Id == referencedId, "Conversation").Messages.Any(m => m.MessageId is { } id && references.Contains(id)))
                        return (state, true);
                    HashSet<Guid> affected = state.Conversations
                        .Where(c => c.Id == referencedId || c.RelatedConversationIds.Contains(referencedId))
                        .Select(static c => c.Id)
                        .ToHashSet();
                    state = Invalidate(state, affected, "A participant in linked conversation context requires review before replying.");
                    state = state with
                    {
                        Conversations = state.Conversations.Select(c =>
                            c.Id == referencedId
                                ? c with
                                {
                                    State = ResponderConversationState.NeedsAttention,
                                    Revision = c.Revision + 1,
                                    Issue = "A message references this conversation from an unexpected participant. Review it before resuming; no recipient was added."
                                }
                                : affected.Contains(c.Id)
                                    ? c with { Revision = c.Revision + 1, Issue = "Linked conversation context needs attention before another automatic reply." }
                                    : c).ToArray()
                    };
                    return (Activity(state, referencedId, "Unexpected participant; pending responses cancelled for review.", "Needs attention"), true);
                }, token).ConfigureAwait(false);
            }
            return;
        }
        // Zero or several links leave the state unchanged.
        if (linked.Length != 1) return;
        ResponderConversation conversation = linked[0];
        // The mailbox copy of a reply already recorded by SendAsync (Id prefix "responder-sent/")
        // is ignored, so it cannot register as a human reply.
        if (message.IsOutgoing && conversation.Messages.Any(m => m.IsOutgoing && m.IsAutomated && m.Id.StartsWith("responder-sent/", StringComparison.Ordinal) &&
                m.MessageId is { Length: > 0 } sent && m.MessageId == message.MessageId))
            return;
        // The same Message-ID with identical sender and body under another source Id counts as a
        // duplicate and is ignored.
        if (conversation.Messages.Any(m => m.Id != message.Id && message.MessageId is not null && m.MessageId == message.MessageId &&
                m.Sender == message.Sender && m.Body == message.Body))
            return;
        // A full 64-message conversation that receives an unknown message goes to NeedsAttention
        // without storing that message.
        if (conversation.Messages.Length >= 64 && !conversation.Messages.Any(m => m.Id == message.Id))
        {
            await SetConversationStateAsync(conversation.Id, ResponderConversationState.NeedsAttention, token).ConfigureAwait(false);
            return;
        }
        ResponderMessage? current = conversation.Messages.SingleOrDefault(m => m.Id == message.Id);
        if (current == message) return;
        await ChangeAsync(state =>
        {
            ResponderConversation stored = Need(state.Conversations, c => c.Id == conversation.Id, "Conversation");
            // The checks are repeated against the stored conversation, because the store may have
            // changed since the read above.
            if (stored.Messages.Any(m => (m.Id == message.Id && m == message) ||
                    (message.IsOutgoing && m.IsOutgoing && m.IsAutomated && m.Id.StartsWith("responder-sent/", StringComparison.Ordinal) &&
                     message.MessageId is { Length: > 0 } && m.MessageId == message.MessageId)))
                return (state, true);
            // The incoming message replaces any stored copy with the same Id, and the merged list
            // is validated and sorted again before ObserveConversation applies it.
            ResponderMessage[] merged = Messages(stored.Messages.Where(m => m.Id != message.Id).Append(message).ToArray());
            return (ObserveConversation(state, stored.Id, merged), true);
        }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike LooksLikeAddress, a display-name sender is accepted here, because only its parsed
    /// address is compared, ignoring case.
    /// </summary>
    private static bool SameSender(string? sender, string recipient) =>
        MailAddress.TryCreate(sender, out MailAddress? address) &&
        address.Address.Equals(recipient, StringComparison.OrdinalIgnoreCase);
}

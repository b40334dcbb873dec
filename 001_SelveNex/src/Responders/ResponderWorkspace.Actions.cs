/*
 * Owner commands that change a conversation's private notes and related links, switch one
 * conversation's state, or pause all automation. Each runs as one ChangeAsync transaction that
 * first cancels open jobs through Invalidate and then raises the conversation Revision, so a job
 * prepared against the old revision no longer matches. MessageTrigger builds the per-message key
 * that generation, registration and renewal use to reserve at most one reply for an incoming
 * message.
 */
using System.Net.Mail;
using System.Security.Cryptography;

namespace SelveNex.Responders;

/// <summary>
/// Owner context and conversation-state commands.
/// </summary>
/// <remarks>
/// Sending can only continue after its sending ledger entry has been committed.
/// If the process disappears while waiting for SMTP, the next run reconciles the
/// entry instead of assuming whether the message was submitted.
/// </remarks>
internal sealed partial class ResponderWorkspace
{
    /// <summary>
    /// Input is validated before ChangeAsync, so bad notes or links throw without entering a store
    /// update.
    /// </summary>
    public Task UpdateContextAsync(Guid conversationId, string notes, Guid[]? relatedConversationIds, CancellationToken token = default)
    {
        Text(notes, 16000, "Private notes");
        // The related list must be non-null, hold at most ten ids, exclude this conversation and
        // have no repeats. For example, [A, A] fails because Distinct yields 1 against a length of
        // 2. An empty array passes and clears the links.
        if (relatedConversationIds is null || relatedConversationIds.Length > 10 || relatedConversationIds.Contains(conversationId) ||
            relatedConversationIds.Distinct().Count() != relatedConversationIds.Length)
            throw new ResponderException("invalid_context", "Choose up to ten distinct related conversations.");
        return ChangeAsync(state =>
        {
            ResponderConversation current = Need(state.Conversations, c => c.Id == conversationId, "Conversation");
            // Every related id must exist when the update runs. Need throws not_found for a
            // missing one, and the exception leaves ChangeAsync before any new state is returned.
            foreach (Guid id in relatedConversationIds) Need(state.Conversations, c => c.Id == id, "Related conversation");
            state = Invalidate(state, [conversationId], "Private notes or related context changed.");
            // This builds from `current`, which was read before Invalidate. That is harmless:
            // Invalidate only clears LastAssessment, and this line sets it to "" anyway.
            state = state with { Conversations = state.Conversations.Select(c =>
                c.Id == conversationId ? current with { Revision = current.Revision + 1, PrivateNotes = notes, RelatedConversationIds = relatedConversationIds, LastAssessment = "" } : c).ToArray() };
            return (Activity(state, conversationId, "Context updated. Related conversations remain context-only.", "Context updated"), true);
        }, token);
    }

    public Task SetConversationStateAsync(Guid conversationId, ResponderConversationState value, CancellationToken token = default)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no named state.
        if (!Enum.IsDefined(value)) throw new ResponderException("invalid_state", "Choose a valid conversation state.");
        return ChangeAsync(state =>
        {
            ResponderConversation conversation = Need(state.Conversations, c => c.Id == conversationId, "Conversation");
            // Only activation is gated: it needs a chosen responder and an ExpiresAt still in the
            // future. Pausing or any other state is always allowed.
            if (value == ResponderConversationState.Active && (conversation.ResponderId == Guid.Empty || conversation.ExpiresAt <= _clock()))
                throw new ResponderException("activation_required", "Review the responder and expiry before enabling this conversation.");
            state = Invalidate(state, [conversationId], "Conversation state changed.");
            state = state with { Conversations = state.Conversations.Select(c =>
                c.Id == conversationId ? c with { Revision = c.Revision + 1, State = value } : c).ToArray() };
            return (Activity(state, conversationId, $"Conversation {value.ToString().ToLowerInvariant()}.", value.ToString()), true);
        }, token);
    }

    /// <summary>
    /// Every conversation's open jobs are cancelled, but only Active ones move to Paused and get a
    /// revision bump.
    /// </summary>
    public Task PauseAllAsync(CancellationToken token = default) => ChangeAsync(state =>
    {
        state = Invalidate(state, state.Conversations.Select(static c => c.Id), "All automation was paused.");
        state = state with
        {
            Conversations = state.Conversations.Select(c => c.State == ResponderConversationState.Active ? c with { Revision = c.Revision + 1, State = ResponderConversationState.Paused } : c).ToArray(),
            // Pausing everything also disables every enabled activation rule.
            ActivationRules = (state.ActivationRules ?? []).Select(r => r.Enabled ? r with { Enabled = false, Revision = r.Revision + 1 } : r).ToArray()
        };
        return (Activity(state, null, "All active conversations paused and activation rules disabled.", "Paused"), true);
    }, token);

    /// <summary>
    /// When the message has an RFC Message-ID, the key basis is the lowercased parsed sender plus
    /// that id, so one message seen under two source ids gets one key. Otherwise the source id is
    /// used. An unparsable sender is used as written. The basis is SHA-256 hashed and hex encoded,
    /// giving a fixed-length key behind the "message/" prefix.
    /// </summary>
    private static string MessageTrigger(ResponderMessage message)
    {
        string normalizedSender = MailAddress.TryCreate(message.Sender, out MailAddress? sender)
            ? sender.Address.ToLowerInvariant()
            : message.Sender;
        string basis = message.MessageId is { Length: > 0 }
            ? $"rfc/{normalizedSender}/{message.MessageId}"
            : $"source/{message.Id}";
        return "message/" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(basis)));
    }
}

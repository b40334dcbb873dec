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
    /// Cancels pending work of expired conversations, prepares due replies,
    /// and sends ready ones outside the UI thread.
    /// </summary>
    public async Task ProcessDueAsync(CancellationToken token = default)
    {
        // Zero wait: a cycle already running makes this call return instead of queueing.
        if (!await _processing.WaitAsync(0, token).ConfigureAwait(false)) return;
        try
        {
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
            token = linked.Token;
            HashSet<Guid> expired = await _store.ReadAsync(state => state.Conversations.Where(c => c.ExpiresAt <= _clock()).Select(static c => c.Id).ToHashSet(), token).ConfigureAwait(false);
            if (expired.Count > 0 &&
                await _store.ReadAsync(state => state.Jobs.Any(j => expired.Contains(j.ConversationId) && j.State is ResponderJobState.Generating or ResponderJobState.AwaitingReview or ResponderJobState.Ready), token).ConfigureAwait(false))
                await ChangeAsync(state => (Invalidate(state, expired, "Conversation expired before sending."), true), token).ConfigureAwait(false);
            ResponderConversation[] conversations = await _store.ReadAsync(state =>
            {
                ResponderConversation[] eligible = state.Conversations.Where(c =>
                    c.State == ResponderConversationState.Active && c.ExpiresAt > _clock()).ToArray();
                if (eligible.Length == 0) return [];
                // Rotate the scan start so a bounded batch does not starve
                // the remaining conversations.
                int start = _scanOffset % eligible.Length;
                // Example: 20 eligible and offset 16 scans 16–19 then 0–3, and next starts at 4.
                _scanOffset = (start + Math.Min(8, eligible.Length)) % eligible.Length;
                return eligible.Skip(start).Concat(eligible.Take(start))
                    .Take(8).ToArray();
            }, token).ConfigureAwait(false);
            foreach (ResponderConversation conversation in conversations)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    if (conversation.WorkBinding?.PendingTrigger is { } workTrigger)
                    {
                        await GenerateCoreAsync(conversation.Id, workTrigger, automatic: true, token).ConfigureAwait(false);
                        // The trigger is cleared only if unchanged, so a newer one arriving
                        // meanwhile still runs.
                        await ChangeAsync(state => (state with
                        {
                            Conversations = state.Conversations.Select(c => c.Id != conversation.Id || c.WorkBinding?.PendingTrigger != workTrigger ? c :
                                c with { WorkBinding = c.WorkBinding with { PendingTrigger = null } }).ToArray()
                        }, true), token).ConfigureAwait(false);
                        continue;
                    }
                    await GenerateCoreAsync(conversation.Id, workTrigger: null, automatic: true, token).ConfigureAwait(false);
                }
                catch (ResponderException error)
                {
                    await ReportIssueAsync(conversation.Id, error.Message, token).ConfigureAwait(false);
                }
            }
            Guid[] due = await _store.ReadAsync(state =>
                state.Jobs.Where(j => j.State == ResponderJobState.Ready && j.DueAt <= _clock() &&
                    state.Conversations.Any(c => c.Id == j.ConversationId && c.State == ResponderConversationState.Active && c.ExpiresAt > _clock()))
                          .OrderBy(static j => j.DueAt).Take(8).Select(static j => j.Id).ToArray(),
                token).ConfigureAwait(false);
            foreach (Guid id in due)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await SendAsync(id, token).ConfigureAwait(false);
                }
                catch (ResponderException error)
                {
                    Guid conversationId = await _store.ReadAsync(s => s.Jobs.Single(j => j.Id == id).ConversationId, token).ConfigureAwait(false);
                    await ReportIssueAsync(conversationId, error.Message, token).ConfigureAwait(false);
                }
            }
        }
        finally { _processing.Release(); }
    }

    /// <summary>
    /// Reports an automatic-processing failure. Equal failures are not rewritten
    /// on every cycle, so no-op bounded processing does not churn the store.
    /// </summary>
    private async Task ReportIssueAsync(Guid conversationId, string message, CancellationToken token)
    {
        // Skips the write when the same issue is already recorded.
        if (await _store.ReadAsync(s => s.Conversations.Single(c => c.Id == conversationId).Issue == message, token).ConfigureAwait(false)) return;
        await ChangeAsync(state =>
        {
            state = state with
            {
                Conversations = state.Conversations.Select(c =>
                    c.Id == conversationId ? c with { Issue = message } : c).ToArray()
            };
            return (Activity(state, conversationId, message, "Needs attention"), true);
        }, token).ConfigureAwait(false);
    }
}

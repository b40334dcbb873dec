using System.Security.Cryptography;
using Ixberex.Editor.Email.Composer;
using MimeKit;
using SelveNex.Composition;
using SelveNex.Responders;

namespace SelveNex.Providers;

// The outbox around SendPreparedAsync (ProviderMailboxManager.SendPrepared.cs): a saved draft is queued with
// the MIME the composer host builds, one worker per mailbox sends the queued drafts over SMTP and
// saves the sent copy, and a responder reply goes out on the same path at once.
internal sealed partial class ProviderMailboxManager
{
    /// <summary>How long the outbox worker waits before it looks at the queue again unwoken.</summary>
    private static readonly TimeSpan OutgoingRetryInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Queues a saved draft: its MIME is built from the stored snapshot and kept as the outgoing
    /// payload, and the move to Queued only succeeds while the saved draft still has the
    /// fingerprint the composer sent.
    /// </summary>
    internal async Task<MailDraftInfo> QueueOutgoingAsync(ProviderMailbox box, string id, string fingerprint,
        CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsLocallyRemoved(box)) throw new ProviderMailboxException("mailbox_removed");
        var info = await _catalog.DraftInfoAsync(box, id, token).ConfigureAwait(false) ??
            throw new ProviderMailboxException("draft_missing");
        var saved = await ProviderComposerDrafts.ReadSnapshotAsync(this, box, id, token).ConfigureAwait(false);
        var host = new ProviderComposerHost(this, box, EmailDraftId.Parse(saved.Id), saved.MessageId,
            saved.InReplyTo, saved.References ?? [], saved.Files);
        var mime = await host.BuildMimeAsync(saved, token).ConfigureAwait(false);
        try
        {
            var queued = await _catalog.ChangeDraftStateAsync(box, id, info.State, "Queued", mime, null, token,
                fingerprint).ConfigureAwait(false);
            WakeOutgoing(box);
            return queued;
        }
        finally { CryptographicOperations.ZeroMemory(mime); }
    }

    /// <summary>The queued or sent message as it goes out, from its stored outgoing MIME.</summary>
    internal async Task<ProviderOpenedMessage> ReadOutgoingAsync(ProviderMailbox box, string id, CancellationToken token)
    {
        var bytes = await _catalog.ReadPayloadAsync(box, "outgoing", id, token).ConfigureAwait(false) ??
            throw new ProviderMailboxException("draft_missing");
        try
        {
            using var stream = new MemoryStream(bytes, false);
            using var message = await MimeMessage.LoadAsync(stream, token).ConfigureAwait(false);
            var html = message.HtmlBody is null ? null : ReadHtmlPresentation(bytes);
            return new ProviderOpenedMessage(message.Subject ?? "", message.From.ToString(),
                string.Join(", ", message.To.Concat(message.Cc).Select(a => a.ToString())), message.TextBody ?? "",
                message.Attachments.Count(), true, html);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Takes a queued, failed or unconfirmed item out of the outbox back to the drafts, keeping
    /// its reason. A draft being sent right now is refused.
    /// </summary>
    internal async Task<MailDraftInfo> ReturnOutgoingToDraftAsync(ProviderMailbox box, string id, CancellationToken token)
    {
        var info = await _catalog.DraftInfoAsync(box, id, token).ConfigureAwait(false) ??
            throw new ProviderMailboxException("draft_missing");
        if (info.State is not ("Queued" or "SendFailed" or "Uncertain"))
            throw new ProviderMailboxException("draft_conflict");
        return await _catalog.ChangeDraftStateAsync(box, id, info.State, "Draft", null, info.Notice, token)
            .ConfigureAwait(false);
    }

    /// <summary>Starts the mailbox's outbox worker unless one runs; a new worker looks at the queue at once.</summary>
    private void StartOutgoing(ProviderMailbox box)
    {
        var wake = new SemaphoreSlim(0, 1);
        if (_disposed || IsLocallyRemoved(box) || !_outboxWorkers.TryAdd(box.Id, wake))
        {
            wake.Dispose();
            return;
        }
        Track(Task.Run(() => RunOutgoingAsync(box, wake)), CancellationToken.None);
    }

    private async Task RunOutgoingAsync(ProviderMailbox box, SemaphoreSlim wake)
    {
        try
        {
            while (!_lifetime.IsCancellationRequested && !IsLocallyRemoved(box))
            {
                try { await SendQueuedAsync(box).ConfigureAwait(false); }
                catch (Exception) when (!_lifetime.IsCancellationRequested)
                {
                    SyncStatus(box, "Outbox is waiting for the mailbox. Mail will try again.");
                }
                await wake.WaitAsync(OutgoingRetryInterval, _lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        finally { _outboxWorkers.TryRemove(new KeyValuePair<Guid, SemaphoreSlim>(box.Id, wake)); }
    }

    /// <summary>
    /// Sends every queued draft, oldest first, over the live session's SMTP secret. Drafts wait in
    /// the queue while the mailbox has no session; a reconnect wakes the worker again.
    /// </summary>
    private async Task SendQueuedAsync(ProviderMailbox box)
    {
        var token = _lifetime.Token;
        var queued = (await _catalog.OutgoingDraftsAsync(box, token).ConfigureAwait(false))
            .Where(d => d.State == "Queued").OrderBy(d => d.UpdatedAt).ToArray();
        if (queued.Length == 0 || !_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box) return;
        var submission = _submissionGates.GetOrAdd(box.Id, static _ => new SemaphoreSlim(1, 1));
        await submission.WaitAsync(token).ConfigureAwait(false);
        try
        {
            foreach (var draft in queued)
            {
                RequireSession(box, session);
                // A draft taken back to Drafts meanwhile is no longer Queued and is skipped.
                try { await _catalog.ChangeDraftStateAsync(box, draft.Id, "Queued", "Sending", null, null, token).ConfigureAwait(false); }
                catch (ProviderMailboxException e) when (e.Code == "draft_conflict") { continue; }
                var mime = await _catalog.ReadPayloadAsync(box, "outgoing", draft.Id, token).ConfigureAwait(false);
                if (mime is null)
                {
                    await _catalog.ChangeDraftStateAsync(box, draft.Id, "Sending", "SendFailed", null, "draft_corrupt",
                        CancellationToken.None).ConfigureAwait(false);
                    continue;
                }
                try
                {
                    var result = await SendPreparedAsync(box, session.SendingSecret, mime, true, draft.Id, token)
                        .ConfigureAwait(false);
                    if (result.State == "Sent") await SaveSentCopyAsync(box, session, mime).ConfigureAwait(false);
                }
                finally { CryptographicOperations.ZeroMemory(mime); }
            }
        }
        finally { submission.Release(); }
    }

    /// <summary>Saves the sent message in Sent Items; a failure leaves the delivery as it is.</summary>
    private async Task SaveSentCopyAsync(ProviderMailbox box, Session session, byte[] mime)
    {
        if (session.Provider is not IWritableMailProvider writer) return;
        try { await writer.AppendSentAsync(mime, _lifetime.Token).ConfigureAwait(false); }
        catch (Exception) when (!_lifetime.IsCancellationRequested)
        {
            SyncStatus(box, "The message was sent, but its copy could not be saved in Sent Items.");
        }
    }

    /// <summary>
    /// Sends a responder reply at once over the mailbox's send path: the source message is held
    /// unchanged while an automatic-reply draft records the send, the MIME goes out over SMTP and
    /// the sent copy is saved. Throws the send's code when it was refused or is unconfirmed.
    /// </summary>
    internal async Task<MailDraftInfo> SendAutomaticReplyAsync(ProviderMailbox box, ResponderSourceIdentity source,
        string id, string subject, string messageId, byte[] mime, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box)
            throw new ProviderMailboxException("connect_required");
        var submission = _submissionGates.GetOrAdd(box.Id, static _ => new SemaphoreSlim(1, 1));
        await submission.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using (await AcquireResponderSourceGuardAsync(box, source, token).ConfigureAwait(false))
            {
                RequireSession(box, session);
                var fingerprint = Convert.ToHexString(SHA256.HashData(mime));
                await _catalog.SaveDraftAsync(box, new MailDraftInfo(id, 0, subject, fingerprint, "Draft", messageId,
                    DateTimeOffset.UtcNow, IsAutomaticReply: true, AutomaticSource: ResponderSubmissionSource(source)),
                    null, mime, token).ConfigureAwait(false);
                await _catalog.ChangeDraftStateAsync(box, id, "Draft", "Sending", mime, null, token, fingerprint)
                    .ConfigureAwait(false);
                var sent = await SendPreparedAsync(box, session.SendingSecret, mime, false, id, token).ConfigureAwait(false);
                await SaveSentCopyAsync(box, session, mime).ConfigureAwait(false);
                return sent;
            }
        }
        finally { submission.Release(); }
    }
}

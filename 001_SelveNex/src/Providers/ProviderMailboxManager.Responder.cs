/*
 * Implements mailbox removal, responder integration and retention status for the provider mailbox
 * manager. Removal takes the per-mailbox submission, connection and action gates, then the shared
 * configuration gate, and releases them in reverse before the slower cleanup runs. Responder code
 * turns retained messages into ResponderMessage values: CaptureResponderAsync handles one chosen
 * message, and ObserveResponderMessagesAsync reads stored messages past a catalog cursor and
 * passes them to workspace activation rules. AcquireResponderSourceGuardAsync checks that a
 * captured source is unchanged and holds the action gate while a reply is sent. Shared state is
 * kept in dictionaries keyed by box.Id, and retention runs are read under _retentionLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Proxy;
using MailKit.Security;
using MimeKit;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using SelveNex.Responders;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    /// <summary>
    /// Removes a mailbox in two phases. Under the gates it withdraws uploads, commits the catalog
    /// removal and clears per-mailbox state. After the gates are released it disposes the session
    /// and forgets credentials. A cleanup failure surfaces as one exception only after every
    /// notification has run.
    /// </summary>
    private async Task RemoveMailboxCoreAsync(ProviderMailbox box, CancellationToken caller)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_readOnlyCoverage) throw new ProviderMailboxException("not_enabled");
        caller.ThrowIfCancellationRequested();
        // The catalog check runs here and again after each gate is acquired, so it sees any state
        // that changed while this call was waiting.
        await _catalog.IsRemovedAsync(box, caller).ConfigureAwait(false);
        // Submission gates are created on first use, one single-holder semaphore per mailbox id,
        // and are kept after the mailbox is removed.
        var submission = _submissionGates.GetOrAdd(box.Id, static _ => new SemaphoreSlim(1, 1));
        var connection = ConnectionGate(box);
        var actions = ActionGate(box);
        // These flags make the finally block release only the gates this call actually acquired.
        // committed marks the point after which the removal pin must stay.
        bool ownsSubmission = false, ownsConnection = false, ownsActions = false, ownsConfiguration = false, committed = false;
        Session? retired = null;
        RetentionRun? capture = null;
        try
        {
            // Only this wait and the check at 46 honour the caller's token. Every step after the
            // pin uses CancellationToken.None, so a cancelled caller cannot abandon removal
            // between the pin and the catalog commit.
            await submission.WaitAsync(caller).ConfigureAwait(false);
            ownsSubmission = true;
            await _catalog.IsRemovedAsync(box, caller).ConfigureAwait(false);
            caller.ThrowIfCancellationRequested();
            // The pin is set before pending connects are cancelled. If removal fails before
            // committing, the catch block takes the pin away again.
            _removedMailboxPins[box.Id] = box;
            // Cancelling an in-progress connect lets the connection gate below be acquired sooner.
            // The token source may already be disposed, and that exception is ignored.
            if (_connectingMailboxes.TryGetValue(box.Id, out var connecting))
                try { connecting.Cancel(); } catch (ObjectDisposedException) { }
            await connection.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            ownsConnection = true;
            await actions.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            ownsActions = true;
            await _catalog.IsRemovedAsync(box, CancellationToken.None).ConfigureAwait(false);
            // A store is opened only when one is already cached or retained data exists, so that
            // queued uploads are withdrawn before the catalog forgets the mailbox.
            if (_stores.TryGetValue(box.Id, out var store) || HasRetainedStore(box))
            {
                store ??= await StoreAsync(box).ConfigureAwait(false);
                await store.WithdrawUploadsAsync(box.Id, CancellationToken.None).ConfigureAwait(false);
            }
            await _configuration.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            ownsConfiguration = true;
            // Once this call returns, the removal counts as committed: later failures keep the pin
            // and only run the remaining cleanup.
            await _catalog.RemoveMailboxAsync(box, CancellationToken.None).ConfigureAwait(false);
            committed = true;
            _disconnected[box.Id] = 0;
            _paused[box.Id] = 0;
            _syncRestartRequested.TryRemove(box.Id, out _);
            // The session is taken out only if it still belongs to this exact box instance. It is
            // disposed later, outside the gates.
            if (_sessions.TryGetValue(box.Id, out var current) && current.Mailbox == box &&
                _sessions.TryRemove(box.Id, out current)) retired = current;
            if (_recoverySecrets.TryRemove(box.Id, out var recovery)) recovery.Secret.Dispose();
            // The running retention pass is only flagged to pause here. Its task is awaited at
            // 101, after the gates are released.
            lock (_retentionLock)
            {
                _retentionRuns.TryGetValue(box.Id, out capture);
                if (capture is not null) capture.Pause = true;
            }
            // Keys are copied with ToArray first because entries cannot be removed from a
            // dictionary while it is being enumerated.
            lock (_folderPlansLock)
                foreach (var id in _folderPlans.Where(pair => pair.Value.Plan.Mailbox == box)
                    .Select(pair => pair.Key).ToArray()) _folderPlans.Remove(id);
            _syncStatus[box.Id] = "Mailbox removed. Retained mail remains available in your local archive.";
            WakeAutomaticSync(box);
        }
        catch
        {
            // Before the commit a failure leaves the mailbox registered, so the removal pin is
            // withdrawn before the exception is rethrown.
            if (!committed) _removedMailboxPins.TryRemove(box.Id, out _);
            throw;
        }
        finally
        {
            // Gates are released in the reverse of the order they were taken.
            if (ownsConfiguration) _configuration.Release();
            if (ownsActions) actions.Release();
            if (ownsConnection) connection.Release();
            if (ownsSubmission) submission.Release();
        }

        // If provider disposal or credential forgetting throws, cleanupFailed is set. The sending
        // secret is disposed even when provider disposal throws.
        var cleanupFailed = false;
        if (retired is not null)
            try { await retired.Provider.DisposeAsync().ConfigureAwait(false); }
            catch { cleanupFailed = true; }
            finally { retired.SendingSecret.Dispose(); }
        if (_credentials is not null) try { await _credentials.ForgetAsync(box, CancellationToken.None).ConfigureAwait(false); }
            catch { cleanupFailed = true; }
        // Faults from the paused retention task are ignored; only completion is awaited.
        if (capture is not null) try { await capture.Task.ConfigureAwait(false); } catch { }
        NotifyConnections(); NotifyHeaders(); NotifyRetention();
        try { PresentationChanged?.Invoke(this, EventArgs.Empty); } catch { }
        // This is raised only after the notifications and the presentation event have run, so
        // listeners see the removal even when cleanup partly failed.
        if (cleanupFailed) throw new ProviderMailboxException("mailbox_removed_cleanup_failed");
    }

    /// <summary>
    /// Builds a minimal header holding just the parsed folder, UID validity, UID and stored message
    /// id. For example, "v=7;u=42;f=INBOX" gives folder INBOX, validity 7 and UID 42. An
    /// unparseable id throws responder_source_changed.
    /// </summary>
    internal static ProviderHeader ResponderSubmissionSource(ResponderSourceIdentity source)
    {
        var location = ParseResponderLocation(source.SourceId) ??
                       throw new ProviderMailboxException("responder_source_changed");
        return new ProviderHeader(location.Folder, location.UidValidity, location.Uid, "", "", "", "", null, 0, false, false,
            source.StoredMessageId, null, null, null, null, true);
    }

    /// <summary>
    /// Checks that a captured responder source still matches the retained copy and the catalog. On
    /// success it returns with the mailbox action gate still held, handed to the returned lease.
    /// Every failure path releases the gate first.
    /// </summary>
    internal async Task<IDisposable> AcquireResponderSourceGuardAsync(ProviderMailbox box,
        ResponderSourceIdentity source, CancellationToken token)
    {
        // These cheap checks run before any gate is taken: a non-empty stored id, a revision of at
        // least 1, a matching namespace, a SourceId of 1 to 4096 characters, and a retained store.
        if (source is null || source.StoredMessageId == Guid.Empty ||
            source.ContentRevision < 1 || source.SourceNamespace != WorkMailEndpoint.SourceNamespace(box) ||
            source.SourceId is not { Length: > 0 and <= 4096 } || !HasRetainedStore(box))
            throw new ProviderMailboxException("responder_source_changed");
        var store = await StoreAsync(box).ConfigureAwait(false);
        var gate = ActionGate(box);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var stored = await store.GetAsync(box.Id, source.StoredMessageId, token).ConfigureAwait(false);
            // The stored copy must match the identity field for field. It also must not be missing
            // at the provider, must not be in Sent or Drafts, and must carry a raw MIME hash.
            if (stored is null || stored.AccountId != box.Id ||
                stored.Content.SourceNamespace != source.SourceNamespace ||
                stored.Content.SourceId != source.SourceId || stored.ContentRevision != source.ContentRevision ||
                stored.ProviderMissing || stored.Folder is LocalMailFolder.Sent or LocalMailFolder.Drafts ||
                stored.Content.RawMimeHash is null)
                throw new ProviderMailboxException("responder_source_changed");
            var location = ParseResponderLocation(source.SourceId);
            // Sources whose folder path has a trash, deleted, junk or spam segment are rejected,
            // just as during observation.
            if (location is null || IsResponderJunk(location.Value.Folder))
                throw new ProviderMailboxException("responder_source_changed");
            var header = new ProviderHeader(location.Value.Folder, location.Value.UidValidity, location.Value.Uid,
                "", "", "", "", null, 0, false, false, null, null, null, null, null, true);
            // The catalog calls check that the header is current for this stored id and that no
            // uncertain folder move is pending. Any ProviderMailboxException they throw is
            // reported as responder_source_changed.
            var current = await _catalog.RequireResponderHeaderCurrentAsync(box, header, stored.Id, token).ConfigureAwait(false);
            await _catalog.RequireNoUncertainFolderMoveAsync(box, current, token).ConfigureAwait(false);
            return new ResponderSourceLease(gate);
        }
        catch (OperationCanceledException) { gate.Release(); throw; }
        catch (ProviderMailboxException) { gate.Release(); throw new ProviderMailboxException("responder_source_changed"); }
        catch { gate.Release(); throw new ProviderMailboxException("responder_source_unavailable"); }
    }

    /// <summary>
    /// Gives null for a blank value, a value of 998 or more characters, or one containing any
    /// whitespace or control character. Otherwise the value is returned unchanged.
    /// </summary>
    private static string? ThreadId(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Length >= 998 ||
        value.Any(char.IsWhiteSpace) || value.Any(char.IsControl) ? null : value;

    /// <summary>
    /// Reduces a MIME message to the threading and classification fields the responder uses.
    /// </summary>
    private static MailThreadHeaders CaptureThreadHeaders(MimeMessage mime)
    {
        // Taking two From mailboxes is enough to tell exactly one sender from several. Any count
        // other than one leaves the sender empty.
        var fromMailboxes = mime.From.Mailboxes.Take(2).ToArray();
        var automatic = mime.Headers["Auto-Submitted"];
        var precedence = mime.Headers["Precedence"];
        var returnPath = mime.Headers["Return-Path"];
        var messageId = ThreadId(mime.MessageId);
        var inReplyTo = ThreadId(mime.InReplyTo);
        // Invalid reference ids are dropped, and only the last 32 valid ones are kept.
        var references = mime.References.Where(v => ThreadId(v) is not null).TakeLast(32).ToArray();
        var sender = fromMailboxes.Length == 1 ? fromMailboxes[0].Address : "";
        var recipients = mime.To.Mailboxes.Take(50).Select(m => m.Address).ToArray();
        // A missing Return-Path makes the lifted comparison false, so the field is null. The same
        // happens for one longer than 512 characters.
        var headerLength = returnPath?.Length <= 512 ? returnPath : null;
        // Auto-Submitted counts as automatic unless it is blank or "no", ignoring case and
        // surrounding spaces.
        var isAutomatic = !string.IsNullOrWhiteSpace(automatic) &&
                          !automatic.Trim().Equals("no", StringComparison.OrdinalIgnoreCase);
        var isMailingList = mime.Headers.Contains("List-Id") ||
                            precedence?.Trim().ToLowerInvariant() is "list" or "bulk" or "junk";
        return new MailThreadHeaders(messageId, inReplyTo, references, sender, recipients, headerLength, isAutomatic, isMailingList);
    }

    /// <summary>
    /// Loads the original MIME and the retained copy recorded for the header. It builds one
    /// ResponderMessage, with its source identity, into an activation that has an empty responder
    /// id. The parsing runs on the thread pool, and the original is disposed when the capture
    /// finishes.
    /// </summary>
    internal async Task<ResponderCapture> CaptureResponderAsync(ProviderMailbox box, ProviderHeader header,
        ResponderMode mode, CancellationToken token)
    {
        var original = await OriginalForComposeAsync(box, header, token).ConfigureAwait(false);
        using (original)
        {
            var committed = await _catalog.HeaderAsync(box, header, token).ConfigureAwait(false);
            var stored = committed.StoredMessageId is { } retainedId
                ? await (await StoreAsync(box).ConfigureAwait(false)).GetAsync(box.Id, retainedId, token).ConfigureAwait(false) : null;
            // Capture needs a retained copy from this mailbox's namespace, because the source
            // identity used later by the guard comes from it.
            if (stored is null || stored.Content.SourceNamespace != WorkMailEndpoint.SourceNamespace(box))
                throw new ProviderMailboxException("local_original_missing");
            var source = new ResponderSourceIdentity(stored.Id, stored.Content.SourceNamespace,
                stored.Content.SourceId, stored.ContentRevision);
            return await Task.Run(() =>
            {
            var thread = CaptureThreadHeaders(original);
            var outgoing = thread.SenderAddress.Equals(box.Address, StringComparison.OrdinalIgnoreCase);
            // For mail this mailbox sent, recipients are the To addresses other than its own, with
            // case-insensitive duplicates removed, capped at two. For example, [a, me, A] gives
            // [a], so the conversation recipient is a. Two or more recipients leave it empty.
            var recipients = outgoing
                ? thread.Recipients.Where(a => !a.Equals(box.Address, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray()
                : thread.SenderAddress.Length > 0 ? [thread.SenderAddress] : [];
            var conversationRecipient = recipients.Length == 1 ? recipients[0] : "";
            string? text = original.TextBody;
            // HTML is used only when no plain text exists and it is at most 1,048,576 characters.
            // Script, style, noscript and template elements are removed before the text is read.
            if (text is null && original.HtmlBody is { Length: <= 1048576 } html)
            {
                using var dom = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(html);
                foreach (var element in dom.QuerySelectorAll("script,style,noscript,template").ToArray())
                    element.Remove();
                text = dom.Body?.TextContent;
            }
            var includeBody = text is not null && text.Length <= 100000;
            var sourceId = header.GmailMessageId is { } gmailId ? $"gmail/{gmailId}" : WorkMailEndpoint.SourceId(header);
            // Without a usable Message-ID, the id is "source:" plus the hex SHA-256 of connection
            // id, "/" and source id. Such an id is stable for the same message and connection.
            var message = new ResponderMessage(thread.MessageId ?? "source:" +
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                        box.ConnectionId + "/" + sourceId))),
                thread.SenderAddress, header.Subject, includeBody ? text! : "", header.ReceivedAt ?? DateTimeOffset.MinValue,
                outgoing, thread.Automated, thread.MailingList, IsResponderJunk(header.Folder), includeBody,
                thread.MessageId, thread.InReplyTo, thread.References, source);
            // The conversation key is the first reference, then In-Reply-To, then the message id.
            var conversation = thread.References.FirstOrDefault() ?? thread.InReplyTo ?? message.Id;
            var capturedState = new ResponderActivation(box.Id, box.ConnectionId, conversation, header.Subject,
                conversationRecipient, Guid.Empty, mode, new[] { message }, false, false, "", null, false, true);
            return new ResponderCapture(box, capturedState);
            }, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True when any '/'-separated path segment equals one of these names, ignoring case. For
    /// example, "INBOX/Spam" matches but "Spammy" does not.
    /// </summary>
    private static bool IsResponderJunk(string folder) => folder.Split('/').Any(f =>
        f.Equals("Trash", StringComparison.OrdinalIgnoreCase) ||
        f.Equals("Deleted Items", StringComparison.OrdinalIgnoreCase) ||
        f.Equals("Junk E-mail", StringComparison.OrdinalIgnoreCase) ||
        f.Equals("Spam", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Does nothing when a cursor already exists. Otherwise it stores the store's current maximum
    /// sequence as the cursor, so mail retained before this point becomes the baseline.
    /// </summary>
    internal async Task InitializeResponderObservationAsync(ProviderMailbox box, CancellationToken token)
    {
        if ((await _catalog.ResponderCursorAsync(box, token).ConfigureAwait(false)).HasValue) return;
        var (_, max) = await (await StoreAsync(box).ConfigureAwait(false))
            .SearchSnapshotAsync(box.Id, token).ConfigureAwait(false);
        await _catalog.SaveResponderCursorAsync(box, max, token).ConfigureAwait(false);
    }

    /// <summary>
    /// False until a cursor exists. After that it is true once the cursor has reached the store's
    /// current maximum.
    /// </summary>
    internal async Task<bool> ResponderObservationCaughtUpAsync(ProviderMailbox box, CancellationToken token)
    {
        var cursor = await _catalog.ResponderCursorAsync(box, token).ConfigureAwait(false);
        if (cursor is null) return false;
        var (_, max) = await (await StoreAsync(box).ConfigureAwait(false))
            .SearchSnapshotAsync(box.Id, token).ConfigureAwait(false);
        return cursor.Value >= max;
    }

    internal void ConfigureResponderManualReply(Func<ProviderMailbox, string, string[], CancellationToken, Task>? observer) =>
        _responderManualReply = observer;

    /// <summary>
    /// With no observer configured, this returns a completed task. References are materialised
    /// before the observer receives them.
    /// </summary>
    internal Task BeginManualReplyAsync(ProviderMailbox box, string parent,
        IEnumerable<string> references, CancellationToken token) =>
        _responderManualReply?.Invoke(box, parent, references.ToArray(), token) ?? Task.CompletedTask;

    /// <summary>
    /// Processes one batch of stored messages past the cursor. Each message in this mailbox's
    /// namespace that has thread headers is reported to the workspace. Eligible incoming mail then
    /// goes to at most one rule. The cursor advances only after the whole batch finishes, so an
    /// exception or cancellation midway leaves the batch to be read again.
    /// </summary>
    internal async Task<bool> ObserveResponderMessagesAsync(ProviderMailbox box,
        IResponderWorkspace workspace, CancellationToken token)
    {
        var after = await _catalog.ResponderCursorAsync(box, token).ConfigureAwait(false);
        if (after is null)
        {
            await InitializeResponderObservationAsync(box, token).ConfigureAwait(false);
            return false;
        }
        var store = await StoreAsync(box).ConfigureAwait(false);
        var workspaceState = await workspace.SnapshotAsync(token).ConfigureAwait(false);
        // Only enabled rules bound to both this mailbox id and this connection id are considered.
        var rules = (workspaceState.ActivationRules ?? (IReadOnlyList<ResponderActivationRule>)Array.Empty<ResponderActivationRule>())
            .Where(r => r.Enabled && r.MailboxId == box.Id &&
                r.ConnectionId == box.ConnectionId).ToArray();
        var messages = await store.ResponderMessagesSinceAsync(box.Id, after.Value, token).ConfigureAwait(false);
        foreach (var stored in messages)
        {
            token.ThrowIfCancellationRequested();
            if (stored.Content.SourceNamespace != WorkMailEndpoint.SourceNamespace(box) ||
                stored.Content.Text.Thread is not { } thread) continue;
            var content = stored.Content.Text;
            var location = ParseResponderLocation(stored.Content.SourceId);
            // The body counts as available only when it is at most 100,000 characters and is not
            // one of the store's placeholder texts.
            var bodyAvailable = content.Body.Length <= 100000 &&
                !content.Body.StartsWith("Body could not be displayed.", StringComparison.Ordinal) &&
                !content.Body.StartsWith("Body exceeds the local search metadata", StringComparison.Ordinal);
            var message = new ResponderMessage(thread.MessageId ?? "stored:" + stored.Id.ToString("N"), thread.SenderAddress,
                content.Subject, bodyAvailable ? content.Body : "", content.ReceivedAt ?? DateTimeOffset.MinValue,
                thread.SenderAddress.Equals(box.Address, StringComparison.OrdinalIgnoreCase),
                thread.Automated, thread.MailingList,
                stored.Folder is LocalMailFolder.Sent or LocalMailFolder.Drafts ||
                    IsResponderJunk(location?.Folder ?? ""), bodyAvailable, thread.MessageId, thread.InReplyTo,
                thread.References, new ResponderSourceIdentity(stored.Id, stored.Content.SourceNamespace,
                    stored.Content.SourceId, stored.ContentRevision));
            await workspace.ObserveIncomingAsync(box.Id, box.ConnectionId, message, token).ConfigureAwait(false);
            // Messages without a parseable location, and outgoing, junk, automated or mailing-list
            // messages, are observed only.
            if (location is null || message.IsOutgoing || message.IsJunk || message.IsAutomated || message.IsMailingList)
                continue;
            foreach (var rule in rules)
            {
                // A rule whose responder definition is missing or disabled is skipped, and the
                // next rule is tried.
                var definition = workspaceState.Responders.SingleOrDefault(d => d.Id == rule.ResponderId);
                if (definition is null || !definition.Enabled) continue;
                var activationState = new ResponderActivation(box.Id, box.ConnectionId, thread.References.FirstOrDefault() ?? thread.InReplyTo ?? message.Id,
                    message.Subject, message.Sender, definition.Id, definition.Mode, new[] { message },
                    rule.MessageProcessingAuthorized, true, "", null, false, false);
                try
                {
                    await workspace.ActivateFromRuleAsync(rule.Id, activationState, location.Value.Folder,
                        location.Value.UidValidity, location.Value.Uid, token).ConfigureAwait(false);
                }
                catch (ResponderException error) { await workspace.RecordActivationRuleFailureAsync(rule.Id, error.Code, token, rule.Revision).ConfigureAwait(false); }
                // Reaching this line ends the rule loop after the first attempted activation,
                // whether it succeeded or failed.
                break;
            }
        }
        // The cursor moves to the last message's Sequence. This also covers skipped messages, so
        // none of them is read again.
        if (messages.Count > 0)
            await _catalog.SaveResponderCursorAsync(box, messages[^1].Sequence, token).ConfigureAwait(false);
        // A batch of exactly 64 messages is treated as full, telling the caller more may remain.
        return messages.Count == 64;
    }

    /// <summary>
    /// Parses "v=&lt;validity&gt;;u=&lt;uid&gt;;f=&lt;folder&gt;". The folder is everything after
    /// the first ";f=". It gives null for a missing or empty number, for ";f=" before ";u=", or for
    /// a zero value. For example, "v=0;u=5;f=X" gives null.
    /// </summary>
    private static (string Folder, uint UidValidity, uint Uid)? ParseResponderLocation(string id)
    {
        var uidAt = id.IndexOf(";u=", StringComparison.Ordinal);
        var folderAt = id.IndexOf(";f=", StringComparison.Ordinal);
        if (!id.StartsWith("v=", StringComparison.Ordinal) || uidAt < 2 || folderAt <= uidAt + 3 ||
            !uint.TryParse(id[2..uidAt], out var uidValidity) || !uint.TryParse(id[(uidAt + 3)..folderAt], out var uid) ||
            uidValidity == 0 || uid == 0) return null;
        return (id[(folderAt + 3)..], uidValidity, uid);
    }

    internal async Task<(uint UidValidity, uint UidNext)> CaptureResponderBaselineAsync(ProviderMailbox box,
        string folder, CancellationToken token)
    {
        // Returns the folder's UID validity and the highest UID in use, taken as UidNext minus
        // one. For example, UidNext 101 gives 100.
        await EnsureDownloadConnectionAsync(box, token).ConfigureAwait(false);
        var snapshot = await GetFolderHeaderSnapshotAsync(box, folder, true, null, token).ConfigureAwait(false);
        return (snapshot.UidValidity, snapshot.UidNext - 1);
    }

    internal event EventHandler? RetentionChanged;
    /// <summary>
    /// Returns the folder of the mailbox's active retention run, or null when no run exists.
    /// </summary>
    internal string? RetainingFolder(ProviderMailbox box) { lock (_retentionLock) return _retentionRuns.TryGetValue(box.Id, out var run) ? run.Folder : null; }
    internal bool RetentionPausing(ProviderMailbox box) { lock (_retentionLock) return _retentionRuns.TryGetValue(box.Id, out var run) && run.Pause; }
    /// <summary>
    /// Resets the pause entry and flags any active run to pause. When credentials are configured,
    /// it also persists the automatic-pause setting as a tracked background task tied to the
    /// manager lifetime.
    /// </summary>
    internal void PauseRetention(ProviderMailbox box)
    {
        _paused[box.Id] = 0;
        if (_credentials is not null) Track(_catalog.SetAutomaticPausedAsync(box, true, _lifetime.Token), CancellationToken.None);
        lock (_retentionLock) if (_retentionRuns.TryGetValue(box.Id, out var run)) run.Pause = true;
        NotifyRetention();
    }
    internal Task<FolderRetention?> RetentionStatusAsync(ProviderMailbox box, string folder, CancellationToken token) =>
        _catalog.RetentionAsync(box, folder, token);
    internal Task<IReadOnlyList<RetentionFailure>> RetentionFailuresAsync(ProviderMailbox box, FolderRetention job, CancellationToken token) =>
        _catalog.RetentionFailuresAsync(box, job, token);
    /// <summary>
    /// Exceptions from handlers are swallowed so a failing listener cannot break the caller.
    /// </summary>
    private void NotifyRetention() { try { RetentionChanged?.Invoke(this, EventArgs.Empty); } catch { } }

    /// <summary>
    /// Starts a retention run for one folder. Inside the run it refuses to proceed while a
    /// mailbox-wide retention job has not ended, and then retains the folder with the run's
    /// session.
    /// </summary>
    internal Task RetainFolderAsync(ProviderMailbox box, string folder, bool newPass = false) =>
            StartRetentionRun(box, folder, false, async (session, run) =>
    {
        var job = (await _catalog.MailboxRetentionAsync(box, _lifetime.Token).ConfigureAwait(false))?.Job;
        if (job is { Ended: false }) throw new ProviderMailboxException("mailbox_pass_pending");
            await RetainCoreAsync(box, folder, session, run, newPass).ConfigureAwait(false);
        }, true);
}

/*
 * Carries user-requested mail actions to a provider connection and keeps the local catalog and
 * store in step with what the server applied, and also reports download progress and local read
 * and flag states. Each action first secures a usable session, then holds the mailbox's connection
 * gate and then its action gate. It records a durable attempt before calling the server, marks it
 * ServerApplied afterwards and only then changes local mail, so recovery can replay the local step
 * without repeating the server call. Folder-level read-flag changes follow the same pattern
 * through receipts written to the catalog and then finished.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using SelveNex.LocalStore;
using SelveNex.Intelligence;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    private const int RecentSearchPageLimit = 12;
    private const int RecentSearchFolderPageLimit = 4;
    /// <summary>
    /// Automatic Get Mail counts as enabled only while credentials are set and _automaticGetEnabled
    /// is true.
    /// </summary>
    private IDeviceMailboxCredentials? _credentials;
    private readonly string _root;
    private readonly ProviderMailboxCatalog _catalog;
    private readonly IReadOnlyMailProviderFactory _providers;
    private readonly ILocalMailProtection _protection;
    private readonly bool _readOnlyCoverage;
    private bool _automaticGetEnabled;
    private bool _disposed;
    private long _userActionHeaderRevision;
    private long _headerRevision;
    private long _htmlCacheBytes;
    private ProviderMailbox? _observedMainInboxMailbox;
    private Func<ProviderMailbox, string, string[], CancellationToken, Task>? _responderManualReply;
    private int _ruleEngineStarted;
    private RuleVisit _ruleVisit;
    private volatile RuleDisplayedFolder? _ruleDisplayedFolder;

    /// <summary>
    /// A provider with a separate recoverable action connection is judged by that connection. Any
    /// other provider is judged by its general IsConnected state.
    /// </summary>
    private static bool ActionConnectionReady(IReadOnlyMailProvider provider)
        => provider is not IRecoverableActionConnection recovery
            ? provider.IsConnected
            : recovery.ActionConnected;
    /// <summary>
    /// Also accepts a recoverable provider whose action connection is down but can be reopened, so
    /// CanAct can report true before EnsureUserActionSessionAsync reopens it.
    /// </summary>
    private static bool ActionConnectionAvailable(IReadOnlyMailProvider provider)
        => ActionConnectionReady(provider)
            || provider is IRecoverableActionConnection { CanRecoverActions: true };
    /// <summary>
    /// Returns a session whose action connection is up, or throws. Under the connection gate it
    /// reuses the existing session for this mailbox, first reopening a recoverable action
    /// connection if needed. If there is no usable session, it releases the gate and falls back to
    /// EnsureDownloadConnectionAsync, then checks the result again.
    /// </summary>
    private async Task<Session> EnsureUserActionSessionAsync(
        ProviderMailbox box,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (IsLocallyRemoved(box) || _disconnected.ContainsKey(box.Id))
            throw new ProviderMailboxException("mailbox_disconnected");
        SemaphoreSlim gate = ConnectionGate(box);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Checked again after the wait, because the mailbox may have been removed or
            // disconnected while this call was queued on the gate.
            if (IsLocallyRemoved(box) || _disconnected.ContainsKey(box.Id))
                throw new ProviderMailboxException("mailbox_disconnected");
            if (_sessions.TryGetValue(box.Id, out Session? current) && current.Mailbox == box
                && current.Provider is IRecoverableActionConnection recovery
                && (recovery.ActionConnected || recovery.CanRecoverActions))
            {
                await recovery.EnsureActionConnectionAsync(token).ConfigureAwait(false);
                // Reopening the connection awaits, so the session may have been replaced in the
                // meantime. RequireSession is the check for that.
                RequireSession(box, current);
                if (!recovery.ActionConnected)
                    throw new ProviderMailboxException("connection_failed");
                return current;
            }
            if (_sessions.TryGetValue(box.Id, out current) && current.Mailbox == box
                && current.Provider.IsConnected)
                return current;
        }
        finally
        {
            gate.Release();
        }
        await EnsureDownloadConnectionAsync(box, token).ConfigureAwait(false);
        // The download connect runs outside the gate, so the session is read again and must still
        // belong to this mailbox with a ready action connection.
        if (!_sessions.TryGetValue(box.Id, out Session? ready)
            || ready.Mailbox != box
            || !ActionConnectionReady(ready.Provider))
            throw new ProviderMailboxException("connection_failed");
        return ready;
    }
    /// <summary>
    /// Refreshes one folder's unread count after an action. It prefers the transport's direct
    /// unread read and falls back to the folder list entry; if that entry has no observation time,
    /// the start time is used. Any failure, including a transport without the folder action
    /// interface, stores a null count stamped with the start time.
    /// </summary>
    private async Task RefreshActionFolderCountAsync(
        ProviderMailbox box,
        Session session,
        string folder)
    {
        DateTimeOffset started = DateTimeOffset.UtcNow;
        try
        {
            IReadOnlyMailProvider transport = session.Provider;
            FolderUnreadObservation? count = await ((IProviderFolderActionTransport)transport)
                .ReadFolderUnreadAsync(folder, _lifetime.Token).ConfigureAwait(false);
            if (count is null)
            {
                ProviderFolder? provider = (await session.Provider
                    .ReadFoldersAsync(_lifetime.Token).ConfigureAwait(false))
                    .SingleOrDefault(f => f.Path == folder);
                if (provider?.UnreadCount is int fallback)
                    count = new FolderUnreadObservation(
                        folder,
                        fallback,
                        provider.UnreadObservedAt ?? started);
            }
            RequireSession(box, session);
            // A count for another folder or a negative count is treated as invalid. It goes to the
            // catch, which records the unknown state.
            if (count is null || count.Folder != folder || count.Unread < 0)
                throw new ProviderMailboxException("invalid_folder_count");
            await _catalog.SetFolderUnreadObservationAsync(
                box,
                folder,
                count.Unread,
                count.ObservedAt,
                _lifetime.Token).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                RequireSession(box, session);
                // CancellationToken.None lets the unknown-count mark be written even when the
                // lifetime token is cancelled. A failure of this write is ignored.
                await _catalog.SetFolderUnreadObservationAsync(
                    box,
                    folder,
                    null,
                    started,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Pages through the locally known headers of the folder up to UidNext and reads server flags
    /// for the UIDs the action did not touch, so local read states match the server. Example:
    /// membership UIDs {5,7} and a local page 4,5,6,7 give group [4,6].
    /// </summary>
    private async Task ReconcileUnchangedFolderReadFlagsAsync(
        ProviderMailbox box,
        Session session,
        FolderActionMembership membership,
        bool unread,
        CancellationToken token)
    {
        // Returns without doing anything unless the provider supports both rule flag reads and
        // folder actions.
        if (session.Provider is not IProviderRuleFlagTransport ruleFlags
            || session.Provider is not IProviderFolderActionTransport transport)
            return;
        HashSet<uint> changed = [.. membership.Uids];
        uint after = 0;
        var gmailIndexReady = false;
        while (true)
        {
            IReadOnlyList<ProviderHeader> local = await _catalog.FolderReadPageAsync(
                box, membership.Folder, membership.UidValidity, after,
                membership.UidNext, token).ConfigureAwait(false);
            if (local.Count == 0)
                break;
            // The cursor moves to the last UID of the page before any skip. Pages with no
            // untouched UIDs still advance, and the loop ends on an empty page.
            after = local[^1].Uid;
            uint[] group = local
                .Where(h => !changed.Contains(h.Uid))
                .Select(h => h.Uid)
                .ToArray();
            if (group.Length == 0)
                continue;
            // The Gmail move index is prepared once, and only when a page actually needs a server
            // read.
            if (box.IsGmail && !gmailIndexReady)
            {
                await _catalog.EnsureGmailMoveIndexAsync(box, token).ConfigureAwait(false);
                gmailIndexReady = true;
            }
            SemaphoreSlim gate = ActionGate(box);
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
            RequireSession(box, session);
            DateTimeOffset started = DateTimeOffset.UtcNow;
            RuleFlagObservation flags = await ruleFlags.ReadRuleFlagsAsync(
                membership.Folder, membership.UidValidity, group, token)
                .ConfigureAwait(false);
            RequireSession(box, session);
            // Array.BinarySearch needs group in ascending order. Any reply naming another folder
            // or epoch, giving more items than asked, repeating a UID, or naming UID 0, a UID at
            // or above Ceiling, or a UID not requested counts as a changed identity and aborts.
            if (flags.Folder != membership.Folder || flags.Epoch != membership.UidValidity
                || flags.Ceiling == 0 || flags.Items is null
                || flags.Items.Count > group.Length
                || flags.Items.Select(i => i.Uid).Distinct().Count() != flags.Items.Count
                || flags.Items.Any(i => i.Uid == 0 || i.Uid >= flags.Ceiling
                    || Array.BinarySearch(group, i.Uid) < 0))
                throw new ProviderMailboxException("identity_changed");
            // One receipt is written per unread value, so a mixed page yields at most two
            // receipts.
            foreach (var state in flags.Items.GroupBy(i => i.Unread))
            {
                uint[]? states = [.. state.Select(i => i.Uid).Order()];
                FolderActionMembership stateMembership = membership with { Uids = states };
                Dictionary<uint, ulong>? stableIds = box.IsGmail
                    ? await transport.ReadFolderMoveGmailIdsAsync(
                        stateMembership, states, token).ConfigureAwait(false)
                    : null;
                RequireSession(box, session);
                FolderFlagReceipt receipt = new(
                    Guid.NewGuid(),
                    box,
                    membership.Folder,
                    membership.UidValidity,
                    membership.UidNext,
                    states,
                    state.Key,
                    "ServerApplied",
                    started,
                    stableIds);
                await _catalog.SaveFolderFlagReceiptAsync(
                    receipt, token).ConfigureAwait(false);
                // The recovery marker is set before finishing and removed only after, so it is
                // still set if finishing the receipt throws.
                _folderFlagRecoveryNeeded[box.Id] = 0;
                await FinishFolderFlagReceiptCoreAsync(receipt, false)
                    .ConfigureAwait(false);
                _folderFlagRecoveryNeeded.TryRemove(box.Id, out _);
            }
            }
            finally { gate.Release(); }
        }
    }
    /// <summary>
    /// Builds the progress view from the persisted job and pass plus the live per-folder run state.
    /// A session for a different mailbox instance is ignored, and only live folders at or after the
    /// job's NextIndex are counted.
    /// </summary>
    internal MailFetchProgress? FetchProgress(ProviderMailbox box, MailboxRetentionProgress? status)
    {
        if (status is null)
            return null;
        _sessions.TryGetValue(box.Id, out Session? session);
        if (session?.Mailbox != box)
            session = null;
        MailboxRetention job = status.Job;
        FolderRetention? pass = status.CurrentPass;
        WorkMailResponsiveProvider? responsive = session?.Provider as WorkMailResponsiveProvider;
        bool realtime = RetainingFolder(box) is not null;
        FolderFetchState[] folders;
        lock (_retentionLock)
            folders = _retentionRuns.TryGetValue(box.Id, out RetentionRun? run)
                ? run.Folders.Values.Where(f => f.Index >= job.NextIndex)
                    .OrderBy(f => f.Index).ToArray()
                : [];
        // Without live folder rows, the pass totals are used; with them, their processed counts
        // are summed. Example: NextIndex 3 with two live folders in state Processed reports folder
        // 5.
        long passRetained = folders.Length == 0
            ? (pass?.Retained ?? 0) + (pass?.Failed ?? 0)
            : folders.Sum(f => f.Processed);
        long passFailed = folders.Length == 0 ? pass?.Failed ?? 0 : folders.Sum(f => f.Failed);
        return new MailFetchProgress(
            box.Id,
            job.Id,
            status.Current?.Folder ?? "",
            job.NextIndex + folders.Count(f => f.State == "Processed"),
            job.FolderCount,
            job.Retained + job.Failed + passRetained,
            job.Failed + passFailed,
            job.Unavailable,
            (pass?.Retained ?? 0) + (pass?.Failed ?? 0),
            pass?.Cursor?.InitialCount,
            realtime,
            RetentionPausing(box),
            job.Ended,
            realtime ? null : pass?.StopCode ?? job.StopCode,
            job.Changed > 0 || pass?.Cursor?.SourceChanged == true,
            job.StartedAt,
            session?.ConnectedAt,
            session is null ? 0 : Interlocked.Read(ref session.SavedMessages),
            session is null ? 0 : Interlocked.Read(ref session.SavedBytes),
            responsive?.DownloadWorkers ?? (session is null ? 0 : 1),
            folders.Length == 0
                ? realtime && !job.Ended ? 1 : 0
                : folders.Count(f => f.State == "Downloading"),
            folders,
            responsive is null
                ? null
                : responsive.ConnectionSummary + "\n" + session!.Performance.Summary,
            responsive?.ConnectionFailureCount ?? 0);
    }
    /// <summary>
    /// Groups the requested headers by folder and UID validity, removes duplicate UIDs and queries
    /// the catalog in chunks of at most 500 UIDs.
    /// </summary>
    internal async Task<IReadOnlyList<ProviderHeader>> LocalFolderReadStatesAsync(
        ProviderMailbox box,
        IReadOnlyList<ProviderHeader> identities,
        CancellationToken token)
    {
        await RequireActiveMailboxAsync(box, token).ConfigureAwait(false);
        List<ProviderHeader> result = [];
        foreach (var folder in identities.GroupBy(
            h => (h.Folder, h.UidValidity)))
        {
            foreach (uint[] group in folder.Select(h => h.Uid).Distinct().Chunk(500))
                result.AddRange(await _catalog.KnownFolderActionHeadersAsync(
                    box, folder.Key.Folder, folder.Key.UidValidity, group, token)
                    .ConfigureAwait(false));
        }
        return result;
    }
    /// <summary>
    /// Replays the most recently captured unread and follow-up bits onto newly saved messages,
    /// serialised per mailbox. Messages are grouped by target value so each store call sets one
    /// value for up to 500 ids, all under one operation id. When includeUnread is false, only
    /// follow-up flags are applied.
    /// </summary>
    private async Task ApplyCapturedFlagsAsync(
        ProviderMailbox box,
        IReadOnlyList<(ProviderHeader Header, Guid MessageId)> saved,
        bool includeUnread = true)
    {
        SemaphoreSlim gate = _followUpProjection.GetOrAdd(box.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            (Dictionary<string, bool> unread, Dictionary<string, bool> flags) overrides =
                await _catalog.CapturedMessageBitsAsync(
                    box,
                    saved.Select(p => p.Header).ToArray(),
                    _lifetime.Token).ConfigureAwait(false);
            // Nothing was captured for these headers, so the store is not opened.
            if (overrides.unread.Count == 0 && overrides.flags.Count == 0)
                return;
            SqliteLocalMailStore store = await StoreAsync(box).ConfigureAwait(false);
            Guid operation = Guid.NewGuid();
            // Apply one current captured value per message. History hydration
            // otherwise races a live read-state change with whichever older
            // envelope was captured first.
            foreach (var group in saved.Where(p => includeUnread
                && overrides.unread.ContainsKey(WorkMailEndpoint.SourceId(p.Header)))
                .GroupBy(p => overrides.unread[WorkMailEndpoint.SourceId(p.Header)]))
            {
                foreach (Guid[]? ids in group.Select(p => p.MessageId).Distinct().Chunk(500))
                    await store.ApplyFolderReadStateAsync(
                        box.Id, ids, group.Key, operation, _lifetime.Token)
                        .ConfigureAwait(false);
            }
            foreach (var group in saved.Where(p =>
                overrides.flags.ContainsKey(WorkMailEndpoint.SourceId(p.Header)))
                .GroupBy(p => overrides.flags[WorkMailEndpoint.SourceId(p.Header)]))
            {
                foreach (Guid[]? ids in group.Select(p => p.MessageId).Distinct().Chunk(500))
                    await store.ApplyFollowUpFlagAsync(
                        box.Id, ids, group.Key, operation, _lifetime.Token)
                        .ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// Per-mailbox gate created on first use with a single slot, so actions on one mailbox run one
    /// at a time.
    /// </summary>
    private SemaphoreSlim ActionGate(ProviderMailbox box)
        => _actionGates.GetOrAdd(box.Id, _ => new SemaphoreSlim(1, 1));
    /// <summary>
    /// True only for a mailbox that is present locally, not disconnected, and whose current session
    /// can act now or can reopen its action connection, with a writable provider.
    /// </summary>
    internal bool CanAct(ProviderMailbox box)
        => !IsLocallyRemoved(box) && !_disconnected.ContainsKey(box.Id)
            && _sessions.TryGetValue(box.Id, out var session)
            && session.Mailbox == box && ActionConnectionAvailable(session.Provider)
            && session.Provider is IWritableMailProvider;
    /// <summary>
    /// The caller's token is checked once and passed to Track. The core work runs on the manager's
    /// lifetime token.
    /// </summary>
    internal Task<ProviderActionResult> ExecuteActionAsync(
        ProviderMailbox box,
        ProviderHeader header,
        MailMessageAction action,
        string? destination,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Track(ExecuteActionCoreAsync(box, header, action, destination), token);
    }
    /// <summary>
    /// Takes the connection gate and then the action gate, in that order. It checks that the
    /// session from EnsureUserActionSessionAsync is still the current one, with a ready writable
    /// provider.
    /// </summary>
    private async Task<ProviderActionResult> ExecuteActionCoreAsync(
        ProviderMailbox box,
        ProviderHeader header,
        MailMessageAction action,
        string? destination)
    {
        Session ready = await EnsureUserActionSessionAsync(box, _lifetime.Token)
            .ConfigureAwait(false);
        SemaphoreSlim connection = ConnectionGate(box);
        await connection.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
        SemaphoreSlim gate = ActionGate(box);
        await gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
        if (IsLocallyRemoved(box) || !_sessions.TryGetValue(box.Id, out var session)
            || session != ready || session.Mailbox != box
            || !ActionConnectionReady(session.Provider)
            || session.Provider is not IWritableMailProvider writable)
            throw new ProviderMailboxException("connect_required");
        // Repair the active provider before reading or exchanging catalog identity.
        await RecoverFolderFlagReceiptsCoreAsync(box, false).ConfigureAwait(false);
        await RecoverFolderMoveReceiptsCoreAsync(box, false).ConfigureAwait(false);
        // Moving actions are refused while an earlier folder move for this header is still
        // uncertain.
        if (action is MailMessageAction.Move or MailMessageAction.Delete
            or MailMessageAction.Archive or MailMessageAction.JunkSender)
            await _catalog.RequireNoUncertainFolderMoveAsync(
                box, header, _lifetime.Token).ConfigureAwait(false);
        ProviderActionAttempt? oldAttempt = await _catalog.ActionAttemptAsync(
            box, header, _lifetime.Token).ConfigureAwait(false);
        // An unfinished or uncertain earlier attempt blocks the action. The only exception is a
        // repeat of the same read-state or conversation-folder action, which can be sent again.
        if (oldAttempt is not null && oldAttempt.State is "Started" or "Uncertain")
        {
            bool replacesReadState = oldAttempt.Action == action
                && action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread
                    or MailMessageAction.MoveToConversationFolder
                    or MailMessageAction.CopyToConversationFolder;
            if (!replacesReadState)
                throw new ProviderMailboxException("action_uncertain");
        }
        bool changesReadState = action is MailMessageAction.MarkRead or
            MailMessageAction.MarkUnread;
        using var ownership = await ReserveCaptureAsync(
            box, [header], _lifetime.Token).ConfigureAwait(false);
        // Other actions open the message first. Read-state and conversation-folder actions skip
        // this step.
        if (!changesReadState && action is not
            (MailMessageAction.MoveToConversationFolder or MailMessageAction.CopyToConversationFolder))
            await OpenMessageCoreAsync(box, header, session).ConfigureAwait(false);
        ProviderHeader current = await _catalog.HeaderAsync(
            box, header, _lifetime.Token).ConfigureAwait(false);
        // A ServerApplied attempt that has a result is reused, so its server call is not sent
        // again and only the local mutation is redone.
        ProviderActionAttempt attempt = oldAttempt?.State == "ServerApplied"
            && oldAttempt.Result is not null
            ? oldAttempt
            : new(Guid.NewGuid(), current, action, destination, "Started");
        // A reused attempt for a different action, or for a Move to a different destination, is
        // refused rather than merged.
        if (attempt.Action != action || (action == MailMessageAction.Move
            && attempt.Destination != destination))
            throw new ProviderMailboxException("action_uncertain");
        // The Started record is saved before the server call. If the process stops mid-call, the
        // attempt is left open and blocks repeats.
        if (attempt.State != "ServerApplied")
            await _catalog.SaveActionAttemptAsync(
                box, attempt, _lifetime.Token).ConfigureAwait(false);
        ProviderActionResult result;
        try
        {
            result = attempt.State == "ServerApplied"
                ? attempt.Result!
                : await writable.ExecuteAsync(
                    current, action, destination, _lifetime.Token)
                    .ConfigureAwait(false);
        }
        catch (ProviderMailboxException exception)
        {
            // Only an action_uncertain error marks the attempt Uncertain. Any other provider error
            // marks it Rejected, and the error is rethrown.
            string state = exception.Code == "action_uncertain"
                ? "Uncertain"
                : "Rejected";
            await _catalog.SaveActionAttemptAsync(
                box, attempt with { State = state }, CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        attempt = attempt with
        {
            State = "ServerApplied",
            Destination = result.Destination,
            Result = result
        };
        // The applied result is stored before the local mutation, so a failed mutation can later
        // be replayed by RecoverAppliedActionsAsync.
        await _catalog.SaveActionAttemptAsync(
            box, attempt, CancellationToken.None).ConfigureAwait(false);
        await ApplyDurableMailMutationAsync(attempt, box).ConfigureAwait(false);
        NotifyUserActionHeaders(box, true);
        return result;
        }
        finally { gate.Release(); }
        }
        finally
        {
            connection.Release();
        }
    }
    /// <summary>
    /// Redoes the local side of every ServerApplied attempt, then recovers folder flag and move
    /// receipts, all under the action gate. The action status is cleared only if all of this
    /// succeeds; any failure leaves the reconnect message in its place.
    /// </summary>
    internal async Task RecoverAppliedActionsAsync(ProviderMailbox box)
    {
        var gate = ActionGate(box);
        await gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            IReadOnlyList<ProviderActionAttempt> attempts = await _catalog
                .AppliedActionsAsync(box, _lifetime.Token).ConfigureAwait(false);
            foreach (ProviderActionAttempt attempt in attempts)
            {
                using var ownership = await ReserveCaptureAsync(
                    box, [attempt.Header], _lifetime.Token).ConfigureAwait(false);
                await ApplyDurableMailMutationAsync(attempt, box).ConfigureAwait(false);
            }
            await RecoverFolderFlagReceiptsCoreAsync(box, true).ConfigureAwait(false);
            await RecoverFolderMoveReceiptsCoreAsync(box, true).ConfigureAwait(false);
            _actionStatus.TryRemove(box.Id, out _);
            NotifyUserActionHeaders(box, true);
        }
        catch
        {
            _actionStatus[box.Id] = "A confirmed mailbox action still needs its local update. Reconnect to retry; the server action will not be repeated.";
        }
        finally
        {
            gate.Release();
        }
    }
    internal bool AutomaticSyncEnabled => _credentials is not null && _automaticGetEnabled;
    /// <summary>
    /// Running means a sync loop exists and the mailbox is neither paused nor disconnected.
    /// </summary>
    internal bool AutomaticSyncRunning(ProviderMailbox box)
        => _syncLoops.ContainsKey(box.Id)
            && !_paused.ContainsKey(box.Id)
            && !_disconnected.ContainsKey(box.Id);
    internal string AutomaticSyncStatus(ProviderMailbox box)
        => _syncStatus.GetValueOrDefault(
            box.Id,
            "Reconnect once and remember this mailbox on this PC to enable automatic Get Mail.");
    /// <summary>
    /// Each status change also calls NotifyRetention.
    /// </summary>
    private void SyncStatus(ProviderMailbox box, string value)
    {
        _syncStatus[box.Id] = value;
        NotifyRetention();
    }
}

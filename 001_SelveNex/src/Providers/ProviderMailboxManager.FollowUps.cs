using MimeKit;
using MailKit;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using System.Buffers;
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security;
using System.Text.Json;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    async Task<FolderRemovalAdmission> AdmitRemovalAsync(
            FolderRemovalReview review,
            RemovalIdentityScope snapshot,
            string destination,
            CancellationToken token,
            bool singleMessage = false,
            IncomingPurgeChunk[]? incoming = null)
    {
        if (!CanQueueFolderRemoval(review.Mailbox)) throw new ProviderMailboxException("mailbox_disconnected");
        // An empty review queues nothing and starts no sync; it only returns a notice that depends
        // on whether local coverage is complete.
        if (review.Count == 0) return new(
            review.ReviewId,
            0,
            review.Complete,
            review.Complete
                ? "This folder is already empty locally."
                : "No saved messages to remove. This folder's local download is incomplete.");
        // The batch size comes from the live transport when its session still belongs to this
        // mailbox, clamped to 1..500. Otherwise the fallback is 100 for Exchange connections and
        // 500 for everything else.
        int batch = _sessions.TryGetValue(review.Mailbox.Id, out var active) &&
            active.Mailbox == review.Mailbox &&
            active.Provider is IProviderFolderActionTransport transport
                ? Math.Clamp(transport.MaximumCommandBatch, 1, 500)
                : review.Mailbox.CustomConnection?.Protocol == CustomMailProtocol.Exchange ? 100 : 500;
        var jobs = await _catalog.AdmitRemovalScopeAsync(
            review,
            snapshot,
            destination,
            token,
            batch,
            singleMessage,
            incoming ?? Array.Empty<IncomingPurgeChunk>()).ConfigureAwait(false);
        // The admitted jobs are remembered before the notice and sync start, so the background
        // worker sees them.
        RememberFolderRemovals(jobs);
        string notice = review.IncomingCount > 0
            ? "Empty folder saved locally · Mail will finish removing the confirmed messages in the background."
            : singleMessage
                ? "Message removed locally · Mailbox update queued."
                : review.Complete
                ? $"{review.Count:N0} messages removed from this folder locally · Syncing mailbox in the background."
                : $"{review.Count:N0} saved messages removed locally · Local folder coverage is incomplete; uncached messages were not included.";
        RemovalNotice(review.Mailbox, notice);
        NotifyUserActionHeaders(review.Mailbox);
        StartFolderRemovalSync(review.Mailbox);
        // The result carries the snapshot's UID validity and member UIDs, so the caller can tell
        // which server identities were removed.
        return new(
            review.ReviewId,
            review.Count,
            review.Complete,
            notice,
            snapshot.UidValidity,
            [.. snapshot.Members.Select(static h => h.Uid)],
            review.Mailbox.ConnectionId,
            singleMessage,
            review.IncomingCount);
    }

    async Task InitializeFolderRemovalRecoveryAsync(CancellationToken token)
    {
        foreach (var box in await _catalog.MailboxesAsync(token).ConfigureAwait(false))
        {
            var jobs = await _catalog.FolderRemovalsAsync(box, token).ConfigureAwait(false);
            RememberFolderRemovals(jobs);
            // Only the first unfinished job's notice is shown for each mailbox after startup.
            var unfinished = jobs.FirstOrDefault(static j => j.State != "Completed");
            if (unfinished is not null) _removalNotices[box.Id] = unfinished.Notice;
            // Trash unread repair is scheduled only for non-Gmail mailboxes, and only for each
            // distinct destination of an unfinished job that already applied destination unread
            // and has a deferred revision.
            if (!box.IsGmail)
                foreach (string folder in jobs.Where(static job =>
                             job.State != "Completed" && job.DestinationUnreadApplied && job.DeferredRevision > 0)
                         .Select(static job => job.Destination).OfType<string>().Distinct(StringComparer.Ordinal))
                    Track(Task.Run(async () =>
                    {
                        try
                        {
                            if (await _catalog.RepairSavedTrashUnreadAsync(box, folder, _lifetime.Token)
                                    .ConfigureAwait(false)) NotifyUserActionHeaders(box);
                        }
                        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                        {
                        }
                        catch (ProviderMailboxException)
                        {
                        }
                    }), CancellationToken.None);
        }
    }

    void ResumeFolderRemovalsAfterConnection(ProviderMailbox box) => Track(Task.Run(async () =>
    {
        // Unstarted removals are requeued before the worker starts, so the worker finds them on
        // its first catalog read.
        try { await _catalog.RequeueUnstartedFolderRemovalsAsync(box, _lifetime.Token).ConfigureAwait(false); StartFolderRemovalSync(box); }
        catch (OperationCanceledException) { }
        catch { RemovalNotice(box, "The saved folder change needs attention before synchronization can resume."); }
    }), CancellationToken.None);

    void StartFolderRemovalSync(ProviderMailbox box)
    {
        if (!CanQueueFolderRemoval(box)) return;
        // Marks a new request, so a worker that finds no job loops once more instead of exiting.
        _removalAgain[box.Id] = 0;
        // The wake semaphore holds at most one permit; a second release while it is full is
        // ignored, since one pending wake is enough.
        var wake = _removalWake.GetOrAdd(box.Id, static _ => new SemaphoreSlim(0, 1));
        try { wake.Release(); } catch (SemaphoreFullException) { }
        // Only one worker runs per mailbox; later calls just set the flag and the wake above.
        if (!_removalWorkers.TryAdd(box.Id, 0)) return;
        Track(Task.Run(async () =>
        {
            try
            {
                while (!_lifetime.IsCancellationRequested)
                {
                    var jobs = await _catalog.FolderRemovalsAsync(box, _lifetime.Token).ConfigureAwait(false);
                    RememberFolderRemovals(jobs);
                    // Working jobs are resumed first, then Queued, then NeedsAttention, so an
                    // interrupted server write finishes before new work begins.
                    var job = jobs.FirstOrDefault(static j => j.State == "Working")
                        ?? jobs.FirstOrDefault(static j => j.State == "Queued")
                        ?? jobs.FirstOrDefault(static j => j.State == "NeedsAttention");
                    if (job is null)
                    {
                        if (await ObserveUnmappedMovesAsync(box, jobs, _lifetime.Token).ConfigureAwait(false))
                            continue;
                        var requested = _removalAgain.TryRemove(box.Id, out _);
                        var (inspection, waiting) = await NextPurgeInspectionAsync(
                                box, jobs, _lifetime.Token).ConfigureAwait(false);
                        if (inspection is not null)
                        {
                            // The inspection time is recorded before inspecting, so
                            // NextPurgeInspectionAsync skips this job for the next minute.
                            _removalInspected[(box.Id, inspection.Operation)] = DateTimeOffset.UtcNow;
                            InspectPurge(box, inspection);
                        }
                        if (requested || inspection is not null) continue;
                        string? blocker = waiting
                            ? "Folder change saved locally · Waiting for the mailbox to settle the outstanding empty-folder request."
                            : await _catalog.FolderRemovalBlockerAsync(box, _lifetime.Token).ConfigureAwait(false);
                        // With no job, no inspection and no blocker, there is nothing left to do
                        // and the worker exits.
                        if (blocker is null) return;
                        RemovalNotice(box, blocker);
                        // While blocked, the worker polls every 30 seconds.
                        await Task.Delay(TimeSpan.FromSeconds(30), _lifetime.Token).ConfigureAwait(false);
                        continue;
                    }
                    await ProcessFolderRemovalJobAsync(job, _lifetime.Token).ConfigureAwait(false);
                    await RunFolderRemovalAsync(job, _lifetime.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                RemovalNotice(box, "The saved folder change needs attention before synchronization can resume.");
            }
            finally
            {
                // The worker slot is freed before the pending check, so a request that arrives
                // during shutdown can start a new worker. The wake semaphore is disposed only if
                // it is still the one stored for this mailbox.
                _removalWorkers.TryRemove(box.Id, out _);
                if (_removalAgain.ContainsKey(box.Id) || await _catalog
                        .HasPendingFolderRemovalsAsync(box, _lifetime.Token).ConfigureAwait(false))
                    StartFolderRemovalSync(box);
                else if (_removalWake.TryRemove(KeyValuePair.Create(box.Id, wake))) wake.Dispose();
            }
        }), CancellationToken.None);
    }

    async Task<(FolderRemovalJob? Job, bool Waiting)> NextPurgeInspectionAsync(
            ProviderMailbox box,
            IReadOnlyList<FolderRemovalJob> jobs,
            CancellationToken token)
    {
        bool waiting = false;
        foreach (var job in jobs.Where(static j => j.State == "NeedsAttention"))
        {
            // Only empty-folder jobs with a chunk still left are candidates for inspection.
            if (job.Action != MailMessageAction.EmptyFolder || job.NextChunk >= job.Chunks) continue;
            var chunk = await _catalog.FolderRemovalChunkAsync(job, job.NextChunk, token).ConfigureAwait(false);
            var receipt = await _catalog.FolderRemovalReceiptAsync(job, chunk, token).ConfigureAwait(false);
            // Only a purge receipt whose server outcome is still open (Started, Uncertain or
            // ServerApplied) needs inspection.
            if (receipt is null || !receipt.IsPurge ||
                receipt.State is not ("Started" or "Uncertain" or "ServerApplied")) continue;
            // Each operation is inspected at most once a minute; inside that window the job only
            // counts as waiting. For example, a job inspected 30 seconds ago is skipped and sets
            // waiting.
            if (_removalInspected.GetValueOrDefault((box.Id, job.Operation)) <
                DateTimeOffset.UtcNow.AddMinutes(-1)) return (job, true);
            waiting = true;
        }
        return (null, waiting);
    }

    async Task<bool> ObserveUnmappedMovesAsync(
            ProviderMailbox box,
            IReadOnlyList<FolderRemovalJob> jobs,
            CancellationToken token)
    {
        if (!_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box ||
                session.Provider is not IEmptyTrashObserver observer) return false;
        bool completed = false;
        foreach (var group in jobs.Where(static j => j.AwaitingUnmappedEmpty)
                     .GroupBy(static j => j.DeferredEmptyFolder!))
        {
            var key = (box.ConnectionId, group.Key);
            // Trash is observed at most once a minute per connection and folder, and the time is
            // stamped before the call, so a failed observation is also throttled.
            if (_trashObserved.GetValueOrDefault(key) > DateTimeOffset.UtcNow.AddMinutes(-1)) continue;
            _trashObserved[key] = DateTimeOffset.UtcNow;
            EmptyTrashObservation? observed;
            try { observed = await observer.ObserveEmptyTrashAsync(group.Key, token).ConfigureAwait(false); }
            catch (Exception) when (!token.IsCancellationRequested) { continue; }
            // An observation of another folder, or one with epoch zero, cannot complete a deferred
            // empty and is ignored.
            if (observed is null || observed.Folder != group.Key || observed.Epoch == 0)
                continue;
            // The session is rechecked after the await, before any job is completed from the
            // observation.
            RequireSession(box, session);
            foreach (var job in group)
                completed |= await _catalog.CompleteObservedDeferredEmptyAsync(job, observed, token)
                    .ConfigureAwait(false);
        }
        if (completed) NotifyRetention();
        return completed;
    }

    async Task FinishQueuedRemovalReceiptAsync(
            FolderRemovalJob job,
            FolderRemovalChunk chunk,
            FolderMoveReceipt receipt,
            CancellationToken token)
    {
        var gate = ActionGate(job.Mailbox);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var current = await _catalog.FolderRemovalReceiptAsync(job, chunk, token).ConfigureAwait(false);
            // A missing receipt whose chunk the job has already moved past means the chunk was
            // finished elsewhere, so there is nothing to do.
            if (current is null &&
                    (await _catalog.FolderRemovalsAsync(job.Mailbox, token).ConfigureAwait(false))
                    .Single(j => j.Operation == job.Operation).NextChunk > chunk.Index)
                return;
            // Local state is finished only once the server apply is recorded; anything else stays
            // uncertain.
            if (current?.State != "ServerApplied") throw new ProviderMailboxException("action_uncertain");
            try { await FinishFolderMoveReceiptCoreAsync(current).ConfigureAwait(false); }
            catch
            {
                throw new ProviderMailboxException("local_update_pending");
            }
            // A move that reported no destination UIDs needs a trash refresh to map the moved
            // messages.
            if (!current.IsPurge && current.Result?.DestinationUids?.Count == 0 && current.AppliedAt is { } appliedAt &&
                SupportsTrashRefresh(job.Mailbox))
                RequestUnmappedTrashRefresh(job.Mailbox, current.Result.Destination, appliedAt);
        }
        finally
        {
            gate.Release();
        }
    }

    internal bool CanQueueFollowUp(ProviderMailbox box) => CanQueueFolderRemoval(box) &&
        (!_sessions.TryGetValue(box.Id, out var active) ||
         active.Mailbox == box && active.Provider is IWritableMailProvider);

    internal Task QueueFollowUpAsync(ProviderMailbox box, ProviderHeader header, bool flagged, CancellationToken token) =>
        Track(QueueFollowUpCoreAsync(box, header, flagged, token), token);

    async Task QueueFollowUpCoreAsync(
        ProviderMailbox box,
        ProviderHeader header,
        bool flagged,
        CancellationToken token)
    {
        if (!CanQueueFollowUp(box)) throw new ProviderMailboxException("mailbox_disconnected");
        await _catalog.QueueFollowUpAsync(box, header, flagged, token).ConfigureAwait(false);
        _followUpStatus[box.Id] = "Follow-up flag saved locally · Mailbox update queued.";
        NotifyUserActionHeaders(box);
        NotifyRetention();
        StartFollowUpSync(box);
        // The retained copy is updated in the background; if it fails, only the follow-up status
        // changes, never the queued flag.
        Track(Task.Run(() => ProjectMatchingFollowUpAsync(box, header)), CancellationToken.None);
    }

    async Task ProjectMatchingFollowUpAsync(ProviderMailbox box, ProviderHeader header)
    {
        if (!HasRetainedStore(box)) return;
        try
        {
            var store = await StoreAsync(box).ConfigureAwait(false);
            string source = WorkMailEndpoint.SourceId(header);
            var previous = await store.SearchSourceStatesAsync(
                box.Id,
                WorkMailEndpoint.SourceNamespace(box),
                [source],
                _lifetime.Token).ConfigureAwait(false);
            if (previous.TryGetValue(source, out var state))
                await ApplyCapturedFlagsAsync(box, new[] { (header, state.OriginalId) }, includeUnread: false)
                    .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            _followUpStatus[box.Id] = "Follow-up flag saved locally · Updating the retained copy needs attention.";
            NotifyRetention();
        }
    }

    void StartFollowUpSync(ProviderMailbox box)
    {
        // The worker starts only with a live writable session whose action connection is ready.
        if (_disposed || !CanQueueFollowUp(box) ||
                !_sessions.TryGetValue(box.Id, out var session) ||
                session.Provider is not IWritableMailProvider writer ||
                !ActionConnectionReady(session.Provider)) return;
        // Setting the wake entry makes a running worker re-read the work before it exits.
        _followUpWake[box.Id] = 0;
        if (!_followUpWorkers.TryAdd(box.Id, 0)) return;
        Track(Task.Run(async () =>
        {
            await Task.Yield();
            try
            {
                while (!_lifetime.IsCancellationRequested)
                {
                    _followUpWake.TryRemove(box.Id, out _);
                    var jobs = await _catalog.FollowUpsAsync(box, _lifetime.Token).ConfigureAwait(false);
                    // No pending work is left, so the worker exits; the finally block restarts it
                    // if more work arrived.
                    if (jobs.Count == 0)
                    {
                        if (_followUpWake.ContainsKey(box.Id)) continue;
                        _followUpStatus.TryRemove(box.Id, out _);
                        NotifyRetention();
                        return;
                    }
                    foreach (var queued in jobs)
                    {
                        var job = queued;
                        var gate = ActionGate(box);
                        await gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
                        bool sent = false;
                        try
                        {
                            // The session is checked again under the gate, so a write never goes
                            // to a replaced connection.
                            RequireSession(box, session);
                            // A job already sent before a restart may have reached the server; the
                            // same flag is safe to send again.
                            job = await _catalog.FollowUpAttemptAsync(box, job, _lifetime.Token).ConfigureAwait(false);
                            sent = true;
                            await writer.ExecuteAsync(
                                    job.Header,
                                    job.Desired ? MailMessageAction.Flag : MailMessageAction.Unflag,
                                    null,
                                    _lifetime.Token).ConfigureAwait(false);
                            await _catalog.FollowUpFinishedAsync(box, job, true, CancellationToken.None).ConfigureAwait(false);
                            _followUpStatus[box.Id] = "Follow-up flag saved locally · Mailbox updated.";
                        }
                        catch (ProviderMailboxException ex) when (ex.Code is "action_uncertain" or "current_action_unavailable"
                            or "rate_limited" or "transient" or "connection_changed" or "connect_required")
                        {
                            // The job is kept for a later attempt.
                            _followUpStatus[box.Id] = ex.Code == "current_action_unavailable"
                                ? "Follow-up flag saved locally · Waiting for the mailbox session in use to finish."
                                : "Follow-up flag saved locally · Mail will try the mailbox update again shortly.";
                            NotifyRetention();
                            return;
                        }
                        catch (ProviderMailboxException) when (sent)
                        {
                            // The server refused the change: the local flag returns to what it was.
                            await _catalog.FollowUpFinishedAsync(box, job, false, CancellationToken.None).ConfigureAwait(false);
                            _followUpStatus[box.Id] =
                                "Follow-up flag saved locally · The mailbox could not apply it, so Mail retained the copy.";
                        }
                        finally
                        {
                            gate.Release();
                        }
                        NotifyFollowUpHeaders(box);
                        NotifyRetention();
                    }
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch
            {
                _followUpStatus[box.Id] = "Follow-up flag saved locally · Mail will try the mailbox update again shortly.";
                NotifyRetention();
            }
            finally
            {
                _followUpWorkers.TryRemove(box.Id, out _);
                // After exit, the worker restarts if new follow-ups were queued meanwhile.
                if (_followUpWake.TryRemove(box.Id, out _) && !_lifetime.IsCancellationRequested)
                    StartFollowUpSync(box);
            }
        }), CancellationToken.None);
    }

#if SELVENEX_OLDER_FOLLOW_UP_SYNC
    // The fuller follow-up worker below (walk phases, Gmail backfill, retained-copy harvest) uses
    // locals header and scopedState that it never declares and members declared nowhere
    // (FollowUpWalkStateAsync, HarvestFollowUpPriorityAsync, SetFollowUpFlagAsync,
    // RetainFollowUpAsync, SettleFollowUpBindingAsync and more), so the worker above is built in
    // its place and this one stays out.
    void StartFollowUpSync(ProviderMailbox box)
    {
        // The worker starts only with a live writable session whose action connection is ready.
        if (_disposed || !CanQueueFollowUp(box) ||
                !_sessions.TryGetValue(box.Id, out var session) ||
                session.Provider is not IWritableMailProvider writer ||
                !ActionConnectionReady(session.Provider)) return;
        // Setting the wake entry makes a running worker wait a second and re-read the work before
        // taking the gate.
        _followUpWake[box.Id] = 0;
        if (!_followUpWorkers.TryAdd(box.Id, 0)) return;
        Track(Task.Run(async () =>
        {
            await Task.Yield();
            try
            {
                while (!_lifetime.IsCancellationRequested)
                {
                    // Each pass gets its own linked source; a parallel check cancels it when the
                    // catalog reports a change requested for the prepared job.
                    using var iteration = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    var cancellation = Track(Task.Run(async () =>
                    {
                        try
                        {
                            var latest = await _catalog.FollowUpsAsync(box, _lifetime.Token).ConfigureAwait(false);
                            if (Intelligence.CancellationDisposition.ChangeRequestedFor(
                                    latest, FollowUpTransfer.Prepare) ==
                                Intelligence.CancellationDisposition.Requested) iteration.Cancel();
                        }
                        catch { }
                    }), _lifetime.Token);
                    try
                    {
                        var jobs = await _catalog.FollowUpsAsync(box, iteration.Token).ConfigureAwait(false);
                        if (jobs.Count > 0)
                        {
                            var job = FollowUpTransfer.Prepare(
                                    jobs,
                                    FollowUpMaintenanceBudget,
                                    DateTimeOffset.UtcNow) ??
                                throw new InvalidOperationException(
                                    "follow_up_bounded_work_unavailable");
                            // An uncertain job is not written again; it goes through the uncertain
                            // path below.
                            if (string.Equals(job.State, "Uncertain", StringComparison.Ordinal))
                                throw new ProviderMailboxException("action_uncertain");
                            await iteration.Token.WrapIdleAsync(box, () => !_sessions.TryGetValue(
                                box.Id, out var active) || active.Provider != session.Provider).ConfigureAwait(false);
                            var refreshed = (await _catalog.MailboxesAsync(iteration.Token)
                                    .ConfigureAwait(false)).First(entry => entry.Id == box.Id);
                            if (_followUpWake.TryRemove(box.Id, out _))
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1), iteration.Token)
                                    .ConfigureAwait(false);
                                continue;
                            }
                            var gate = ActionGate(refreshed);
                            await gate.WaitAsync(iteration.Token).ConfigureAwait(false);
                            try
                            {
                                // The session is checked again under the gate, so a write never
                                // goes to a replaced connection or to a newer connection
                                // generation.
                                if (!_sessions.TryGetValue(box.Id, out var active) ||
                                    active.Provider != session.Provider ||
                                    active.ConnectionGeneration != session.ConnectionGeneration)
                                    throw new ProviderMailboxException("connection_conflict");
                            await _catalog.ClearFollowUpWaitAsync(
                                    job,
                                    FollowUpMaintenanceBudget,
                                    iteration.Token).ConfigureAwait(false);
                            job = await _catalog.FollowUpAttemptAsync(
                                    job,
                                    FollowUpMaintenanceBudget,
                                    iteration.Token).ConfigureAwait(false);
                            FollowUpInboundModification? applied = null;
                            bool marked = false;
                            try
                            {
                                var mutation = active.Provider.Settings.Protocol == InboundMessagingProtocol.ExchangeWebServices
                                    ? await writer.SetFollowUpFlagAsync(
                                            header.SourceNamespace,
                                            header.Uid,
                                            scopedState.Item2,
                                            new Uri(job.BindingKey),
                                            job.Application == "flag",
                                            iteration.Token).ConfigureAwait(false)
                                    : await writer.SetFollowUpFlagAsync(
                                            header.SourceNamespace,
                                            header.Uid,
                                            scopedState.Item2,
                                            job.Application == "flag",
                                            iteration.Token).ConfigureAwait(false);
                                // From here on the server may hold the flag, so failures keep the
                                // binding state instead of discarding the job.
                                marked = true;
                                if (mutation.Application != job.Application)
                                    throw new ProviderMailboxException("action_failed");
                                applied = new FollowUpInboundModification(
                                    active.Provider.Settings.Protocol == InboundMessagingProtocol.Imap
                                        ? ImapConnectionBoundary.Validate(mutation.Binding)
                                        : mutation.Binding.AsciiAbsoluteUri(),
                                    active.Provider.Settings.Protocol == InboundMessagingProtocol.Imap
                                        ? ImapConnectionBoundary.Validate(mutation.VerifiedBinding)
                                        : mutation.VerifiedBinding.AsciiAbsoluteUri());
                                applied.ConfirmedBindings.Add(active.Provider.Settings.Protocol ==
                                        InboundMessagingProtocol.Imap
                                    ? ImapConnectionBoundary.Validate(mutation.VerifiedBinding)
                                    : mutation.VerifiedBinding.AsciiAbsoluteUri());
                                try
                                {
                                    await VerifyInboundAccountBindingAsync(
                                            active.Provider,
                                            box.Address,
                                            applied.VerifiedBindings,
                                            iteration.Token,
                                            true).ConfigureAwait(false);
                                    var verification = await active.Provider.VerifyFollowUpFlagAsync(
                                            header.SourceNamespace,
                                            header.Uid,
                                            scopedState.Item2,
                                            job.Application,
                                            iteration.Token).ConfigureAwait(false);
                                    if (!await _catalog.FollowUpWriteSettledAsync(
                                        applied,
                                        verification.BindingConfirmed,
                                        iteration.Token).ConfigureAwait(false))
                                    {
                                        // If the write cannot be settled, the job is finished
                                        // without UIDs and this pass ends.
                                        await _catalog.FollowUpFinishedAsync(
                                            job,
                                            Array.Empty<uint>(),
                                            FollowUpMaintenanceBudget,
                                            iteration.Token).ConfigureAwait(false);
                                        iteration.Cancel();
                                        break;
                                    }
                                    await _catalog.FollowUpFinishedAsync(
                                            applied,
                                            verification.BindingConfirmed,
                                            FollowUpMaintenanceBudget,
                                            iteration.Token).ConfigureAwait(false);
                                    if (verification.BindingConfirmed)
                                    {
                                        if (await _catalog.SettleFollowUpBindingAsync(
                                                box.ConnectionId,
                                                applied.Bindings,
                                                applied.VerifiedBindings,
                                                iteration.Token).ConfigureAwait(false))
                                        {
                                            StartInboundBindingMigration(
                                                box.ConnectionId,
                                                session.Provider.Settings);
                                            NotifyInboundBindings();
                                        }
                                    }
                                    iteration.Cancel();
                                    break;
                                }
                                catch
                                {
                                    // A cancelled pass is rethrown so no retry state is saved for
                                    // it.
                                    if (iteration.IsCancellationRequested) throw;
                                    await _catalog.RetainFollowUpAsync(
                                        job,
                                        updated => job with { WriteState = updated.WriteState },
                                        default).ConfigureAwait(false);
                                    _followUpStatus[box.Id] =
                                        "Follow-up flag saved locally · Mail will confirm the flag after the server replies.";
                                    NotifyRetention();
                                }
                            }
                            catch (ProviderMailboxException ex) when (ex.Code is "action_uncertain" or "current_action_unavailable")
                            {
                                // Before any write, an uncertain or busy session finishes the job
                                // without UIDs; after a write, the job is kept with its settled
                                // write state.
                                if (!marked)
                                {
                                    _followUpStatus[box.Id] = ex.Code == "current_action_unavailable"
                                        ? "Follow-up flag saved locally · Waiting for the mailbox session in use to finish."
                                        : "Follow-up flag saved locally · Mail will confirm the flag after the server replies.";
                                    await _catalog.FollowUpFinishedAsync(
                                        job,
                                        Array.Empty<uint>(),
                                        FollowUpMaintenanceBudget,
                                        iteration.Token).ConfigureAwait(false);
                                    NotifyRetention();
                                    iteration.Cancel();
                                    break;
                                }
                                await _catalog.RetainFollowUpAsync(
                                    job,
                                    updated => _catalog.FollowUpWriteSettled(applied!, updated.WriteState),
                                    default).ConfigureAwait(false);
                                _followUpStatus[box.Id] =
                                    "Follow-up flag saved locally · Mail will confirm the flag after the server replies.";
                                NotifyRetention();
                            }
                            catch (ProviderMailboxException ex) when (ex.Code is "rate_limited" or "transient")
                            {
                                await _catalog.RetainFollowUpAsync(
                                    job,
                                    updated => job with
                                    {
                                        WriteState = updated.WriteState,
                                        Bindings = updated.Bindings,
                                        VerifiedBindings = updated.VerifiedBindings
                                    },
                                    ProviderRetry.Delay(job.Attempts, null, box.IsGmail)).ConfigureAwait(false);
                                _followUpStatus[box.Id] =
                                    "Follow-up flag saved locally · Mail will try the verified mailbox update again shortly.";
                                NotifyRetention();
                                iteration.Cancel();
                                break;
                            }
                            catch
                            {
                                var applicationCode = GeneralActionFailureClassifier.Classify(active.Provider, job.Application);
                                // The local job is discarded only after a write whose failure
                                // class allows it; otherwise it is kept for a later attempt.
                                if (!marked || !GeneralActionFailureClassifier.AllowsLocalDiscard(applicationCode))
                                {
                                    await _catalog.RetainFollowUpAsync(
                                        job,
                                        updated => applied is null
                                            ? marked
                                                ? job with { WriteState = updated.WriteState }
                                                : updated
                                            : _catalog.FollowUpWriteSettled(applied, updated.WriteState),
                                        default).ConfigureAwait(false);
                                    _followUpStatus[box.Id] = GeneralActionFailureClassifier.WaitingMessage(
                                        applicationCode,
                                        box.IsGmail ? "this Gmail account" : "the mailbox server",
                                        "Follow-up flag");
                                    NotifyRetention();
                                    iteration.Cancel();
                                    break;
                                }
                                await _catalog.FollowUpFinishedAsync(
                                    job,
                                    Array.Empty<uint>(),
                                    FollowUpMaintenanceBudget,
                                    iteration.Token).ConfigureAwait(false);
                                _followUpStatus[box.Id] =
                                    "Follow-up flag saved locally · The mailbox could not apply it, so Mail retained the copy.";
                                NotifyRetention();
                            }
                            finally
                            {
                                // Retained messages touched by the job are released on every exit
                                // from the attempt.
                                await _catalog.ReleaseFollowUpTouchedRetainedMessagesAsync(
                                    job,
                                    iteration.Token).ConfigureAwait(false);
                                NotifyFollowUpHeaders(box);
                                NotifyRetention();
                            }
                            }
                            finally
                            {
                                gate.Release();
                            }
                        }
                        else if ((await _catalog.FollowUpWalkStateAsync(box.Id, iteration.Token)
                                .ConfigureAwait(false))?.Phase is "Prepare" or "Catalog")
                        {
                            IncrementalRetentionWifiPosture observed;
                            using (var operation = Disposition.BeginSchedulingOperation())
                                observed = operation.Observed;
                            if (await RunFollowUpTransferPlanningAsync(
                                    box,
                                    observed,
                                    iteration.Token).ConfigureAwait(false))
                                NotifyRetention();
                        }
                        else
                        {
                            if (await _catalog.GmailRequiredFollowUpBackfillAsync(
                                    box,
                                    iteration.Token).ConfigureAwait(false) > 0)
                                NotifyRetention();
                            // The wake entry is cleared before the last pending check, so a
                            // request that comes in after that check restarts the loop.
                            _followUpWake.TryRemove(box.Id, out _);
                            if ((await _catalog.FollowUpWalkStateAsync(box.Id, iteration.Token)
                                    .ConfigureAwait(false))?.Phase == "Harvest" ||
                                await _catalog.FollowUpsAsync(box, iteration.Token).ConfigureAwait(false) is not [])
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1), iteration.Token).ConfigureAwait(false);
                                continue;
                            }
                            if (_followUpStatus.GetValueOrDefault(box.Id) ==
                                    "Follow-up flag saved locally · Plan unavailable until attachment settings save." &&
                                await _catalog.ReceiptWalkStateAsync(box.Id, iteration.Token).ConfigureAwait(false)
                                    is ({ Phase: "Idle" or "Complete" }))
                                await _catalog.DiscardReceiptMessagesAsync(box, "", iteration.Token)
                                    .ConfigureAwait(false);
                            if (await HarvestFollowUpPriorityAsync(
                                    box,
                                    session.Provider,
                                    iteration.Token).ConfigureAwait(false))
                                continue;
                            // No pending work is left, so the worker exits; the finally block
                            // restarts it if more work arrived.
                            return;
                        }
                    }
                    catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                    {
                        break;
                    }
                    catch
                    {
                        // An unexpected failure backs off for 15 seconds before the next pass.
                        if (!_lifetime.IsCancellationRequested)
                            await Task.Delay(TimeSpan.FromSeconds(15), _lifetime.Token).ConfigureAwait(false);
                    }
                    finally { try { await cancellation.ConfigureAwait(false); } catch { } }
                }
            }
            finally
            {
                Disposition.NotifyChanged();
                _followUpWorkers.TryRemove(box.Id, out _);
                // After exit, the worker restarts if a harvest, queued follow-ups or a Gmail
                // backfill are still pending.
                if ((await _catalog.FollowUpWalkStateAsync(box.Id, _lifetime.Token).ConfigureAwait(false))
                        ?.Phase == "Harvest" ||
                    await _catalog.FollowUpsAsync(box, _lifetime.Token).ConfigureAwait(false) is not [] ||
                    await _catalog.GmailRequiredFollowUpBackfillAsync(box, _lifetime.Token)
                        .ConfigureAwait(false) > 0)
                    StartFollowUpSync(box);
            }
        }));
    }
#endif

    /// <summary>Follow-up changes reach the header lists like other user actions.</summary>
    void NotifyFollowUpHeaders(ProviderMailbox box) => NotifyUserActionHeaders(box);

    async Task<byte[]?> ReuseGmailOriginalAsync(
            ProviderMailbox box,
            ProviderHeader header,
            CancellationToken token)
    {
        var reference = await _catalog.GmailOriginalAsync(box, header, token).ConfigureAwait(false);
        if (reference is null) return null;
        var store = await StoreAsync(box).ConfigureAwait(false);
        // The stored message must match this mailbox's source namespace and the referenced source
        // id, or the reused original would belong to another message.
        var message = await store.GetAsync(box.Id, reference.StoredMessageId!.Value, token).ConfigureAwait(false);
        if (message is null ||
            message.Content.SourceNamespace != WorkMailEndpoint.SourceNamespace(box) ||
            message.Content.SourceId != WorkMailEndpoint.SourceId(reference))
            throw new ProviderMailboxException("identity_conflict");
        var raw = await store.ReadRawMimeAsync(box.Id, message.Id, cancellationToken: token).ConfigureAwait(false) ??
            throw new ProviderMailboxException("local_original_missing");
        // The size must equal the header size exactly; a mismatched buffer is zeroed before the
        // throw.
        if (raw.LongLength != header.Size)
        {
            CryptographicOperations.ZeroMemory(raw);
            throw new ProviderMailboxException("original_mismatch");
        }
        return raw;
    }

    async Task<IReadOnlyDictionary<uint, byte[]>> ReadCaptureBatchAsync(
            ProviderMailbox box,
            IReadOnlyList<ProviderHeader> headers,
            Func<IReadOnlyList<ProviderHeader>, CancellationToken, Task<IReadOnlyDictionary<uint, byte[]>>> download,
            CancellationToken token)
    {
        // Only Gmail reuses stored originals; other mailboxes always download.
        if (!box.IsGmail) return await download(headers, token).ConfigureAwait(false);
        var result = new Dictionary<uint, byte[]>();
        try
        {
            var needed = new List<ProviderHeader>();
            foreach (var header in headers)
            {
                if (header.GmailMessageId is not > 0)
                    throw new ProviderMailboxException("gmail_identity_unavailable");
                var original = await ReuseGmailOriginalAsync(box, header, token).ConfigureAwait(false);
                if (original is not null) result.Add(header.Uid, original);
                else needed.Add(header);
            }
            if (needed.Count > 0)
            {
                // Headers that share one Gmail message id are downloaded once. For example, three
                // labels of one message make one download, and the result is copied to three UIDs.
                var groups = needed.GroupBy(static h => h.GmailMessageId!.Value).ToArray();
                var downloaded = await download(groups.Select(static g => g.First()).ToArray(), token)
                    .ConfigureAwait(false);
                try
                {
                    foreach (var group in groups)
                        if (downloaded.TryGetValue(group.First().Uid, out var raw))
                            foreach (var header in group)
                            {
                                if (raw.LongLength != header.Size)
                                    throw new ProviderMailboxException("original_mismatch");
                                // Each UID gets its own copy, because the downloaded buffers are
                                // zeroed in the finally below.
                                result.Add(header.Uid, raw.ToArray());
                            }
                }
                finally
                {
                    foreach (var raw in downloaded.Values) CryptographicOperations.ZeroMemory(raw);
                }
            }
            return result;
        }
        catch
        {
            // On failure, every buffer collected so far is zeroed before the error is rethrown.
            foreach (var raw in result.Values) CryptographicOperations.ZeroMemory(raw);
            throw;
        }
    }

    static string CaptureIdentity(ProviderMailbox box, ProviderHeader h) =>
        box.IsGmail && h.GmailMessageId is > 0 ? "gmail/" + h.GmailMessageId.Value.ToString(CultureInfo.InvariantCulture)
            : WorkMailEndpoint.SourceId(h);

    internal async Task<bool> TryReconnectRememberedGmailAsync(
            ProviderMailbox box,
            CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var credentials = _credentials;
        if (!box.IsGmail || credentials is null) return false;
        // The mailbox must still be in the catalog, or the reconnect would revive a removed
        // account.
        if (!(await _catalog.MailboxesAsync(token).ConfigureAwait(false)).Contains(box))
            throw new ProviderMailboxException("connection_conflict");
        using var secret = await credentials.ReadAsync(box, token).ConfigureAwait(false);
        if (secret is null) return false;
        token.ThrowIfCancellationRequested();
        // Already connected counts as success without reconnecting.
        if (Connected(box)) return true;
        await ConnectAsync(
            box.Name,
            box.Address,
            box.Region,
            secret,
            box,
            token,
            remember: true).ConfigureAwait(false);
        return true;
    }

    internal event EventHandler? LocalHeadersChanged;
    internal event EventHandler? UserActionHeadersChanged;
    internal long UserActionHeaderRevision => Interlocked.Read(ref _userActionHeaderRevision);
    internal long PerMailboxActionRevision(Guid id) => _mailboxActionRevisions.GetValueOrDefault(id);

    void NotifyUserActionHeaders(ProviderMailbox box, bool expedite = true)
    {
        // Every user action takes a fresh global header revision, and the mailbox keeps the
        // highest revision it has seen, so a slow update can never lower a mailbox revision.
        var revision = Interlocked.Increment(ref _headerRevision);
        _mailboxActionRevisions.AddOrUpdate(box.Id, revision, (_, previous) => Math.Max(previous, revision));
        var snapshot = Interlocked.Read(ref _userActionHeaderRevision);
        // This is a lock-free maximum: the shared user-action revision only ever moves forward. If
        // another thread already stored a higher value, the loop ends without writing.
        while (snapshot < revision)
        {
            var previous = Interlocked.CompareExchange(ref _userActionHeaderRevision, revision, snapshot);
            if (previous == snapshot) break;
            snapshot = previous;
        }
        // A failing subscriber must not stop the other notifications or the action that raised
        // them, so handler exceptions are swallowed.
        try { LocalHeadersChanged?.Invoke(this, EventArgs.Empty); } catch { }
        if (expedite) try { UserActionHeadersChanged?.Invoke(this, EventArgs.Empty); } catch { }
        NotifyInboxUnreadObservationChanged(box);
    }
    internal long HeaderRevision => Interlocked.Read(ref _headerRevision);
    void NotifyHeaders()
    {
        // Unlike user actions, this bumps only the general header revision and raises only
        // LocalHeadersChanged.
        Interlocked.Increment(ref _headerRevision);
        try { LocalHeadersChanged?.Invoke(this, EventArgs.Empty); } catch { }
    }
    internal Task<LocalFolderHeaderSnapshot> LocalFolderHeadersAsync(
        ProviderMailbox box,
        string folder,
        CancellationToken token)
        => _catalog.LocalHeadersAsync(box, folder, token);
    internal Task<LocalFolderHeaderSnapshot> LocalFolderPreviewAsync(
        ProviderMailbox box,
        string folder,
        int limit,
        CancellationToken token)
        => _catalog.LocalPreviewAsync(box, folder, limit, token);

    internal async Task<LocalFolderHeaderSnapshot> GetFolderHeaderSnapshotAsync(
            ProviderMailbox box,
            string folder,
            bool refresh,
            IProgress<HeaderSnapshotProgress>? progress,
            CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        token.ThrowIfCancellationRequested();
        // Without a refresh request, or while disconnected, the stored snapshot is served first; a
        // capture only runs when connected and either a refresh was asked for or nothing is
        // stored.
        if (!refresh || !Connected(box))
        {
            var stored = await _catalog.HeaderSnapshotAsync(box, folder, token).ConfigureAwait(false);
            if (stored is not null) return stored;
            // Offline with no stored snapshot there is nothing to return, so the caller gets
            // headers_incomplete instead of a capture attempt.
            if (!Connected(box)) throw new ProviderMailboxException("headers_incomplete");
        }
        return await CaptureSharedFolderHeadersAsync(box, folder, progress, token).ConfigureAwait(false);
    }

    async Task<LocalFolderHeaderSnapshot> CaptureSharedFolderHeadersAsync(
            ProviderMailbox box,
            string folder,
            IProgress<HeaderSnapshotProgress>? progress,
            CancellationToken token)
    {
        var key = (box.ConnectionId, folder);
        // One capture runs per connection and folder; concurrent callers share the same task, so
        // the progress reporter of the first caller is the only one that receives updates.
        var work = _headerCaptures.GetOrAdd(key, _ => new(
            () => CaptureFolderHeadersAsync(box, folder, progress),
            LazyThreadSafetyMode.ExecutionAndPublication));
        var captures = work.Value;
        _operations.TryAdd(captures, 0);
        // When the shared capture finishes, its entry is removed so the next request starts a
        // fresh capture; the key-and-value removal only drops this exact Lazy, never a newer one
        // added for the same folder.
        _ = captures.ContinueWith(
            completed =>
            {
                // Reading the exception marks a faulted capture as observed, so it is not reported
                // as an unobserved task exception.
                _ = completed.Exception;
                _operations.TryRemove(completed, out _);
                _headerCaptures.TryRemove(new KeyValuePair<(Guid, string), Lazy<Task<LocalFolderHeaderSnapshot>>>(
                    key,
                    work));
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // Cancelling this caller only stops its wait; the shared capture keeps running for the
        // other callers.
        return await captures.WaitAsync(token).ConfigureAwait(false);
    }
}

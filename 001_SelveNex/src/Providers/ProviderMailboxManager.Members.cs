/*
 * Carries out the manager's slower, stateful work: confirmed whole-folder read or remove plans run
 * batch by batch with a receipt saved per batch, queued Trash re-reads, background settling of
 * uncertain purge batches, folder header snapshots, a per-mailbox worker that sends queued read
 * flags, per-mailbox retention runs, download coverage figures, a byte-bounded HTML cache, and
 * loading originals for compose or search. Background work goes through Track with the manager's
 * lifetime token, and per-mailbox workers are keyed by mailbox id in shared dictionaries so that
 * at most one runs per mailbox. Most steps read the live session once and call RequireSession
 * again after later awaits, because the session can be replaced while a call is waiting.
 */
using System.Security.Cryptography;
using MimeKit;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using SelveNex.Reading;

namespace SelveNex.Providers;

// Whole-folder actions, removal review, download coverage, reading and the other manager members the
// windows and the other parts call, over the fields in ProviderMailboxManager.Connections.cs.
internal sealed partial class ProviderMailboxManager
{
    /// <summary>
    /// The limit is 64 × 1024 × 1024 = 67,108,864 bytes for the whole cache. A single document
    /// above a quarter of it (16 MiB) is returned without being cached.
    /// </summary>
    private const long HtmlCacheLimit = 64L * 1024 * 1024;

    // ---- Whole-folder actions ----

    /// <summary>
    /// Runs a confirmed plan in command-sized batches over the session that prepared it: read
    /// changes are stored as flag receipts, deletes and empties go through move receipts.
    /// </summary>
    private async Task<FolderActionResult> ExecuteFolderActionCoreAsync(FolderActionPlan plan,
        IProgress<FolderActionProgress>? progress, CancellationToken caller)
    {
        // The plan is taken out of the table under the lock, and only when the stored entry holds
        // this same plan instance. A plan can therefore run once, and a copy with a matching id is
        // refused.
        PreparedFolderAction? prepared;
        lock (_folderPlansLock)
            if (_folderPlans.TryGetValue(plan.PlanId, out prepared) && ReferenceEquals(prepared.Plan, plan))
                _folderPlans.Remove(plan.PlanId);
            else prepared = null;
        // The expiry test runs after removal, so an expired plan is used up as well as refused and
        // cannot be tried again.
        if (prepared is null || prepared.Expires < DateTimeOffset.UtcNow)
            throw new ProviderMailboxException("folder_action_plan_invalid");
        // Either the caller's cancellation or manager shutdown stops the batches.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(caller, _lifetime.Token);
        var token = linked.Token;
        var box = plan.Mailbox;
        var session = prepared.Session;
        var membership = prepared.Membership;
        RequireSession(box, session);
        // This cast throws InvalidCastException when the provider does not implement the folder
        // action transport.
        var transport = (IProviderFolderActionTransport)session.Provider;
        // total is every UID in the prepared membership, and completed counts only UIDs in batches
        // that finished.
        int completed = 0, total = membership.Uids.Length;
        try
        {
            bool read = plan.Action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread;
            bool unread = plan.Action == MailMessageAction.MarkUnread;
            // Math.Max keeps the size at 1 or more, since Chunk throws for sizes below 1. For
            // example, 1,200 UIDs with a batch limit of 500 run as 500, 500 and 200.
            foreach (var group in membership.Uids.Chunk(Math.Max(1, transport.MaximumCommandBatch)))
            {
                token.ThrowIfCancellationRequested();
                // Progress is reported before each batch, so the count shown is the number of UIDs
                // already finished.
                ReportFolderAction(progress, new FolderActionProgress(completed, total,
                    read ? "Updating read state" : "Removing messages"));
                if (read)
                {
                    // The per-mailbox gate keeps this read batch from overlapping other actions
                    // that take the same gate, and the session is checked again once the wait
                    // ends.
                    var gate = ActionGate(box);
                    await gate.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        RequireSession(box, session);
                        await transport.SetFolderReadBatchAsync(membership, group, unread, token).ConfigureAwait(false);
                        // The receipt records the batch only after the server call returns.
                        // GmailIds is narrowed to this batch's UIDs, or stays null when the
                        // membership has none.
                        var receipt = new FolderFlagReceipt(Guid.NewGuid(), box, membership.Folder, membership.UidValidity,
                            membership.UidNext, group, unread, "ServerApplied", DateTimeOffset.UtcNow,
                            membership.GmailIds?.Where(p => group.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value));
                        // CancellationToken.None is used so that a cancellation arriving after the
                        // server applied the change still lets the receipt be saved.
                        await _catalog.SaveFolderFlagReceiptAsync(receipt, CancellationToken.None).ConfigureAwait(false);
                        // The recovery marker is set before finishing and removed only after
                        // finishing succeeds. If FinishFolderFlagReceiptCoreAsync throws, the
                        // entry stays for this mailbox.
                        _folderFlagRecoveryNeeded[box.Id] = 0;
                        await FinishFolderFlagReceiptCoreAsync(receipt, false).ConfigureAwait(false);
                        _folderFlagRecoveryNeeded.TryRemove(box.Id, out _);
                    }
                    finally { gate.Release(); }
                }
                else
                    await RunFolderMoveAsync(box, session, membership, group, plan.Action == MailMessageAction.EmptyFolder,
                        token, stage => ReportFolderAction(progress, new FolderActionProgress(completed, total, stage))).ConfigureAwait(false);
                // completed advances only when a batch returns without an exception, so a partial
                // result counts whole batches only.
                completed += group.Length;
            }
            // For read actions, a reconcile pass runs once after all batches have finished.
            if (read) await ReconcileUnchangedFolderReadFlagsAsync(box, session, membership, unread, token).ConfigureAwait(false);
            ReportFolderAction(progress, new FolderActionProgress(completed, total, "Done"));
            NotifyUserActionHeaders(box, true);
            return new FolderActionResult(completed, total, true);
        }
        catch (ProviderMailboxException error) when (completed > 0)
        {
            // A failure after at least one batch is returned as an unsuccessful result that
            // carries the counts and the error code. A failure before any batch completes, or any
            // other exception type, propagates to the caller.
            return new FolderActionResult(completed, total, false, error.Code, error.Message);
        }
        finally
        {
            // The folder count refresh is started in the background on every exit, including
            // failure and cancellation, and it is not tied to the caller's token.
            Track(RefreshActionFolderCountAsync(box, session, membership.Folder), CancellationToken.None);
        }
    }

    /// <summary>Trash can be re-read only over a provider that lists a whole folder's members.</summary>
    private bool SupportsTrashRefresh(ProviderMailbox box) =>
        !box.IsPop3 && _sessions.TryGetValue(box.Id, out var session) && session.Mailbox == box &&
        session.Provider is IProviderFolderActionTransport;

    /// <summary>Asks the sync loop to read a Trash folder again once a move left no mapped UIDs.</summary>
    private void RequestUnmappedTrashRefresh(ProviderMailbox box, string folder, DateTimeOffset appliedAt)
    {
        // A stored request time only moves forward. A call with an older appliedAt than the one
        // already recorded leaves the entry unchanged.
        lock (_trashRefreshLock)
            if (!_trashRefreshRequests.TryGetValue((box.Id, folder), out var seen) || seen < appliedAt)
                _trashRefreshRequests[(box.Id, folder)] = appliedAt;
        // Dropping the cached capture for this connection and folder keeps the next read from
        // reusing it.
        _headerCaptures.TryRemove((box.ConnectionId, folder), out _);
        // Releasing the wake only when no signal is pending keeps repeated requests from stacking
        // signals on the sync loop.
        if (_syncWake.TryGetValue(box.Id, out var wake) && wake.CurrentCount == 0) wake.Release();
    }

    /// <summary>
    /// Reads again each Trash folder a move asked for, then tells the windows showing it. A request
    /// is cleared only once its folder was read, and a newer request for it stays.
    /// </summary>
    private async Task RefreshRequestedTrashAsync(ProviderMailbox box, CancellationToken token)
    {
        KeyValuePair<(Guid Account, string Folder), DateTimeOffset>[] requests;
        // The requests for this mailbox are copied under the lock so the folder reads below run
        // without holding it.
        lock (_trashRefreshLock) requests = [.. _trashRefreshRequests.Where(r => r.Key.Account == box.Id)];
        foreach (var request in requests)
        {
            // A Trash that cannot be read now is tried again on the next pass; the pass goes on.
            try { await CaptureSharedFolderHeadersAsync(box, request.Key.Folder, null, token).ConfigureAwait(false); }
            catch (ProviderMailboxException) { continue; }
            lock (_trashRefreshLock)
                if (_trashRefreshRequests.GetValueOrDefault(request.Key) == request.Value) _trashRefreshRequests.Remove(request.Key);
            NotifyTrashMembershipRefreshed(box, request.Key.Folder);
        }
    }

    /// <summary>Re-reads an uncertain purge batch of a job in the background and settles it from what the server still holds.</summary>
    private void InspectPurge(ProviderMailbox box, FolderRemovalJob job) => Track(Task.Run(async () =>
    {
        try
        {
            // With no live session for this mailbox, or a provider without folder actions, the job
            // is left as it is for a later inspection.
            if (!_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box ||
                session.Provider is not IProviderFolderActionTransport transport) return;
            // Only the job's next chunk is inspected.
            var chunk = await _catalog.FolderRemovalChunkAsync(job, job.NextChunk, _lifetime.Token).ConfigureAwait(false);
            var receipt = await _catalog.FolderRemovalReceiptAsync(job, chunk, _lifetime.Token).ConfigureAwait(false);
            if (receipt is null || !receipt.IsPurge) return;
            // Only Started or Uncertain receipts need the server's view. A receipt already
            // ServerApplied goes straight to finishing below.
            if (receipt.State is "Started" or "Uncertain")
            {
                // The membership is rebuilt from the receipt's own folder, epoch, ceiling, sorted
                // UIDs, Gmail ids and Trash folder, so the check covers exactly that batch.
                var observation = await transport.InspectPurgeBatchAsync(new FolderActionMembership(receipt.Folder,
                    receipt.Epoch, receipt.Ceiling, DateTimeOffset.UtcNow, receipt.Uids.Order().ToArray(), receipt.GmailIds,
                    receipt.TrashFolder), _lifetime.Token).ConfigureAwait(false);
                // A null observation leaves the receipt unresolved, to be inspected again later.
                if (observation is null) return;
                // The session is checked before the resolution is written, because the inspection
                // awaited the server.
                RequireSession(box, session);
                receipt = await _catalog.ResolveObservedPurgeAsync(receipt, observation, _lifetime.Token).ConfigureAwait(false);
            }
            if (receipt.State == "ServerApplied")
            {
                // A settled purge finishes its chunk, marks the job Queued for display, and
                // restarts removal sync so the next chunk can proceed.
                await FinishQueuedRemovalReceiptAsync(job, chunk, receipt, _lifetime.Token).ConfigureAwait(false);
                await SetPresentedFolderRemovalStatusAsync(job, "Queued", "Folder change saved · Waiting to update the mailbox.",
                    _lifetime.Token).ConfigureAwait(false);
                StartFolderRemovalSync(box);
            }
        }
        catch (Exception) when (!_lifetime.IsCancellationRequested)
        {
        }
    }), CancellationToken.None);

    /// <summary>
    /// Captures a folder's whole header list from the live session (the UID list first, then the
    /// headers in batches) and saves it as the folder's snapshot.
    /// </summary>
    private async Task<LocalFolderHeaderSnapshot> CaptureFolderHeadersAsync(ProviderMailbox box, string folder,
        IProgress<HeaderSnapshotProgress>? progress)
    {
        // Only the manager's lifetime token applies here, because the method takes no caller
        // token.
        var token = _lifetime.Token;
        if (!_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box)
            throw new ProviderMailboxException("connect_required");
        // A provider that cannot list a whole folder's headers yields headers_incomplete rather
        // than a partial snapshot.
        if (session.Provider is not IWholeFolderHeaderSnapshotProvider snapshots)
            throw new ProviderMailboxException("headers_incomplete");
        progress?.Report(new HeaderSnapshotProgress(0, 0, "Reading folder"));
        var begun = await snapshots.BeginHeaderSnapshotAsync(folder, token).ConfigureAwait(false);
        RequireSession(box, session);
        // A begin result for another folder, or one with a zero UIDVALIDITY, is refused, since it
        // could not describe this folder's identity.
        if (begun is null || begun.Folder != folder || begun.UidValidity == 0)
            throw new ProviderMailboxException("headers_incomplete");
        var headers = new List<ProviderHeader>(begun.Uids.Count);
        // Headers are read in batches of 500, with progress after each. For example, 1,234 UIDs
        // are read as 500, 500 and 234.
        foreach (var batch in begun.Uids.Chunk(500))
        {
            headers.AddRange(await snapshots.ReadHeaderSnapshotBatchAsync(begun, batch, token).ConfigureAwait(false));
            RequireSession(box, session);
            progress?.Report(new HeaderSnapshotProgress(headers.Count, begun.Uids.Count, "Reading headers"));
        }
        // The snapshot is marked complete only when the number of headers read equals the UID
        // count. For example, 1,230 headers for 1,234 UIDs are saved as incomplete.
        var snapshot = new LocalFolderHeaderSnapshot(box, folder, begun.UidValidity, begun.UidNext, begun.CapturedAt, headers,
            headers.Count == begun.Uids.Count);
        // The returned value is the catalog's saved snapshot, not the local object built above.
        return await _catalog.SaveHeaderSnapshotAsync(snapshot, token).ConfigureAwait(false);
    }

    /// <summary>A fresh review of emptying a folder, replacing one whose contents changed.</summary>
    internal Task<FolderRemovalReview> PrepareRefreshedEmptyAsync(ProviderMailbox box, string folder,
        FolderRemovalReview previous, CancellationToken token)
    {
        // A mismatch is returned as a faulted task rather than thrown, so the caller sees it only
        // when awaiting.
        if (previous.Mailbox != box || previous.Folder != folder)
            return Task.FromException<FolderRemovalReview>(new ProviderMailboxException("folder_action_plan_invalid"));
        // The old review is discarded before the new one is prepared. If preparation then fails,
        // the previous review is already gone.
        DiscardFolderRemovalReview(previous);
        return PrepareFolderRemovalAsync(box, folder, previous.Action, token);
    }

    // ---- Read state, outbox and counts ----

    /// <summary>Sends queued read flags to the server, one worker per mailbox.</summary>
    private void StartReadSync(ProviderMailbox box)
    {
        // Nothing starts after disposal, without a live session for this mailbox, or when the
        // provider cannot write.
        if (_disposed || !_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box ||
            session.Provider is not IWritableMailProvider writer) return;
        // The again flag is set before the worker check. A worker already running sees it after
        // its current pass and runs once more, so a request made during a pass is not lost.
        _readAgain[box.Id] = 0;
        // TryAdd fails while a worker holds the slot for this mailbox, so only one worker runs per
        // mailbox.
        if (!_readSync.TryAdd(box.Id, 0)) return;
        Track(Task.Run(async () =>
        {
            try
            {
                // Each loop turn consumes the again flag, so the worker keeps making passes for as
                // long as new requests arrive.
                while (_readAgain.TryRemove(box.Id, out _) && !_lifetime.IsCancellationRequested)
                    foreach (var pending in await _catalog.PendingReadAsync(box, _lifetime.Token).ConfigureAwait(false))
                    {
                        RequireSession(box, session);
                        string? failure = null;
                        try
                        {
                            // Only provider exceptions become a failure code here. Any other
                            // exception leaves the loop through the outer catch.
                            await writer.ExecuteAsync(pending.Header, MailMessageAction.MarkRead, null, _lifetime.Token)
                                .ConfigureAwait(false);
                        }
                        catch (ProviderMailboxException error) { failure = error.Code; }
                        // The outcome is written for every item, with a null failure on success.
                        await _catalog.FinishReadAsync(box, pending.Header, failure, _lifetime.Token, pending.Intent)
                            .ConfigureAwait(false);
                        if (failure is null) _readStatus.TryRemove(box.Id, out _);
                        else _readStatus[box.Id] = "A read change is waiting for the mailbox.";
                        // A failure that will be retried ends this pass; the next Get Mail retries.
                        if (failure is not null and not ("identity_changed" or "original_missing" or "read_flag_unavailable"))
                            return;
                    }
            }
            catch (Exception) when (!_lifetime.IsCancellationRequested)
            {
                // An unexpected error during a running lifetime only leaves the waiting status in
                // place. During shutdown the exception propagates.
                _readStatus[box.Id] = "A read change is waiting for the mailbox.";
            }
            finally
            {
                // The slot is freed in finally, so a later StartReadSync can start a new worker
                // however this one ended.
                _readSync.TryRemove(box.Id, out _);
                NotifyUserActionHeaders(box);
            }
        }), CancellationToken.None);
    }

    /// <summary>
    /// Null means the mailbox has no pending read change.
    /// </summary>
    internal string? ReadStatus(ProviderMailbox box) => _readStatus.GetValueOrDefault(box.Id);

    /// <summary>Wakes the mailbox's outbox worker, starting it when none runs (ProviderMailboxManager.Outbox.cs).</summary>
    private void WakeOutgoing(ProviderMailbox box)
    {
        // When a worker is registered, it is signalled only if no signal is pending. Otherwise a
        // new worker is started.
        if (!_outboxWorkers.TryGetValue(box.Id, out var wake)) StartOutgoing(box);
        else if (wake.CurrentCount == 0) wake.Release();
    }

    /// <summary>Saves the main Inbox's observed unread count and tells the listeners.</summary>
    private async Task RefreshMainInboxUnreadAsync(ProviderMailbox box, string folder,
        FolderUnreadObservation? observation, CancellationToken token)
    {
        // Observations for another folder, or with a negative count, are ignored.
        if (observation is null || observation.Folder != folder || observation.Unread < 0) return;
        await _catalog.SetFolderUnreadObservationAsync(box, folder, observation.Unread, observation.ObservedAt, token)
            .ConfigureAwait(false);
        NotifyInboxUnreadObservationChanged(box);
    }

    // ---- Retention ----

    /// <summary>
    /// Runs one retention job per mailbox over its download session; a second request while one
    /// runs is refused as busy. The run is registered for pause and progress until it ends.
    /// </summary>
    private Task StartRetentionRun(ProviderMailbox box, string folder, bool wholeMailbox,
        Func<Session, RetentionRun, Task> work, bool resume)
    {
        var run = new RetentionRun(folder, wholeMailbox);
        // The busy check and the registration share one lock, so two concurrent calls cannot both
        // start a run for the same mailbox.
        lock (_retentionLock)
        {
            if (_retentionRuns.ContainsKey(box.Id)) return Task.FromException(new ProviderMailboxException("retention_busy"));
            _retentionRuns[box.Id] = run;
        }
        // Resuming clears the in-memory pause. The saved automatic-pause flag is cleared only when
        // credentials are present.
        if (resume)
        {
            _paused.TryRemove(box.Id, out _);
            if (_credentials is not null) Track(_catalog.SetAutomaticPausedAsync(box, false, _lifetime.Token), CancellationToken.None);
        }
        NotifyRetention();
        run.Task = Track(Task.Run(async () =>
        {
            try
            {
                // The download connection is ensured first, and only then is the session looked up
                // for the work.
                await EnsureDownloadConnectionAsync(box, _lifetime.Token).ConfigureAwait(false);
                if (!_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box)
                    throw new ProviderMailboxException("connect_required");
                await work(session, run).ConfigureAwait(false);
            }
            finally
            {
                // Only this run's own entry is removed, so the finally block never removes a
                // different run registered under the same mailbox.
                lock (_retentionLock)
                    if (_retentionRuns.TryGetValue(box.Id, out var current) && ReferenceEquals(current, run))
                        _retentionRuns.Remove(box.Id);
                NotifyRetention();
            }
        }), CancellationToken.None);
        return run.Task;
    }

    private Task RetainCoreAsync(ProviderMailbox box, string folder, Session session, RetentionRun run, bool newPass) =>
        RetainPassAsync(run, session, folder, box, null, newPass, null);

    /// <summary>
    /// Downloads every folder of the mailbox: a new plan over the saved folders when none runs (or
    /// the last one ended and a new pass is asked for), then each planned folder's pass in order.
    /// </summary>
    internal Task RetainMailboxAsync(ProviderMailbox box, bool newPass, bool verify) =>
        StartRetentionRun(box, "", true, async (session, run) =>
        {
            var status = await _catalog.MailboxRetentionAsync(box, _lifetime.Token).ConfigureAwait(false);
            // This reads as status is null || (Ended && newPass). A new plan is made when none
            // exists, or when the last one ended and a new pass was asked for.
            if (status is null || status.Job.Ended && newPass)
            {
                // With verify, the folder list comes from the server. Either way only paths
                // already saved in the catalog are planned, so a folder the server lists that is
                // not saved is left out.
                var folders = verify
                    ? await session.Provider.ReadFoldersAsync(_lifetime.Token).ConfigureAwait(false)
                    : await _catalog.FoldersAsync(box, _lifetime.Token).ConfigureAwait(false);
                var saved = (await _catalog.FoldersAsync(box, _lifetime.Token).ConfigureAwait(false))
                    .Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
                await _catalog.CreateMailboxRetentionAsync(box, folders.Where(f => saved.Contains(f.Path)).ToArray(),
                    _lifetime.Token).ConfigureAwait(false);
                status = await _catalog.MailboxRetentionAsync(box, _lifetime.Token).ConfigureAwait(false);
            }
            // The loop runs while the job is open and has a current entry, and the status is read
            // again after each update.
            while (status is { Job.Ended: false, Current: { } entry })
            {
                // Pause is checked between folders, and for the child run after each pass.
                if (run.Pause) throw new ProviderMailboxException("retention_paused");
                RequireSession(box, session);
                run.Folder = entry.Folder;
                NotifyRetention();
                string outcome;
                string? stop = null;
                if (!entry.CanOpen) outcome = "excluded";
                else
                {
                    // The child run is created with the parent run, and its own Pause flag is
                    // checked after its pass.
                    var child = new RetentionRun(entry.Folder, false, run);
                    try
                    {
                        var existing = await _catalog.RetentionAsync(box, entry.Folder, _lifetime.Token).ConfigureAwait(false);
                        // A new pass is started when the folder's saved retention pass is not the
                        // one this plan assigned.
                        await RetainPassAsync(child, session, entry.Folder, box, entry.PassId,
                            existing?.Id != entry.PassId, null).ConfigureAwait(false);
                        if (child.Pause) throw new ProviderMailboxException("retention_paused");
                        outcome = entry.Adopted ? "adopted" : "clean";
                    }
                    catch (ProviderMailboxException error) when (error.Code is "identity_changed" or "folder_changed")
                    {
                        // An identity change is recorded as changed, and the loop moves on to the
                        // next folder.
                        outcome = "changed";
                    }
                    catch (ProviderMailboxException error) when (error.Code is "unsupported_folder" or "folder_missing")
                    {
                        // An unsupported or missing folder is recorded as unavailable, along with
                        // its code as the stop reason. Other exceptions end the run.
                        outcome = "unavailable";
                        stop = error.Code;
                    }
                }
                // An excluded or unavailable folder whose saved pass id differs from the planned
                // one is counted as failed.
                if (outcome is "excluded" or "unavailable" &&
                    (await _catalog.RetentionAsync(box, entry.Folder, _lifetime.Token).ConfigureAwait(false))?.Id != entry.PassId)
                    outcome = "failed";
                await _catalog.UpdateMailboxRetentionAsync(box, status.Job, stop, outcome, false, _lifetime.Token)
                    .ConfigureAwait(false);
                status = await _catalog.MailboxRetentionAsync(box, _lifetime.Token).ConfigureAwait(false);
            }
        }, true);

    /// <summary>How much of each saved folder is downloaded, from the catalog's folder states.</summary>
    private async Task<MailboxDownloadCoverage> ReadDownloadCoverageAsync(ProviderMailbox box, CancellationToken token)
    {
        // Coverage is read only for a mailbox that passes the active-mailbox check.
        await RequireActiveMailboxAsync(box, token).ConfigureAwait(false);
        var inventory = await _catalog.DownloadInventoryAsync(box, token).ConfigureAwait(false);
        var folders = new List<MailboxFolderDownloadCoverage>();
        foreach (var folder in inventory.Folders)
        {
            token.ThrowIfCancellationRequested();
            var status = await _catalog.DownloadFolderStatusAsync(box, folder.Path, token).ConfigureAwait(false);
            var retention = await _catalog.RetentionAsync(box, folder.Path, token).ConfigureAwait(false);
            // A folder whose status epoch is 0 reports 0 known messages, whatever retention
            // discovered.
            long known = status.Epoch == 0 ? 0 : retention?.Discovered ?? 0;
            long saved = retention?.Retained ?? 0, failed = status.Failures.Count;
            // The name is the last '/' segment. Pending is known minus saved minus failed, floored
            // at 0; for example, 100 − 70 − 5 = 25. The unavailable count is known minus saved,
            // and it is nonzero only for folders in the unavailable list.
            folders.Add(new MailboxFolderDownloadCoverage(folder.Path, folder.Path.Split('/').Last(), folder.CanOpen,
                known, saved, Math.Max(0, known - saved - failed), failed,
                inventory.UnavailableFolders.ContainsKey(folder.Path) ? Math.Max(0, known - saved) : 0,
                retention is { Finished: true }, status.MembershipCheckedAt, status.StopCode is { Length: > 0 } stop ? stop : null));
        }
        // ChangedAt counts as recent only when it falls within the last 5 seconds.
        return new MailboxDownloadCoverage(box.Id, box.ConnectionId, DateTimeOffset.UtcNow, folders, inventory.CheckedAt,
            inventory.ChangedAt is { } changed && changed > DateTimeOffset.UtcNow.AddSeconds(-5));
    }

    // ---- Reading ----

    /// <summary>The sanitized HTML view of an original, or null for a message without one.</summary>
    private static HtmlMailDocument? ReadHtmlPresentation(byte[] original) => HtmlMailDocument.FromMime(original);

    /// <summary>The HTML view of a stored message, kept in a small cache by message version.</summary>
    private async Task<HtmlMailDocument?> ReadHtmlPresentationAsync(ProviderMailbox box, SqliteLocalMailStore store,
        StoredMailMessage message, CancellationToken token)
    {
        // The key includes the message version, cast to int, so a new version misses the cache and
        // is parsed again.
        var key = (box.Id, message.Id, (int)message.Version);
        lock (_htmlCacheGate)
            if (_htmlCache.TryGetValue(key, out var cached)) return cached;
        var raw = await store.ReadRawMimeAsync(box.Id, message.Id, cancellationToken: token).ConfigureAwait(false);
        if (raw is null) return null;
        HtmlMailDocument? html;
        // Parsing runs on the thread pool, and the raw buffer is zeroed afterwards whether or not
        // parsing succeeds.
        try { html = await Task.Run(() => ReadHtmlPresentation(raw), token).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(raw); }
        // Null results and documents over 16 MiB are returned without caching, so they are read
        // and parsed again on each request.
        if (html is null || html.ByteCount > HtmlCacheLimit / 4) return html;
        lock (_htmlCacheGate)
        {
            // If another call cached the same key first, the existing entry is kept and its bytes
            // are not counted twice.
            if (_htmlCache.TryAdd(key, html))
            {
                _htmlCacheOrder.Enqueue(key);
                _htmlCacheBytes += html.ByteCount;
            }
            // The oldest entries are evicted in insertion order until the total is back under 64
            // MiB. For example, 60 MiB plus a new 10 MiB gives 70 MiB, so entries are dropped
            // until the total is 64 MiB or less.
            while (_htmlCacheBytes > HtmlCacheLimit && _htmlCacheOrder.TryDequeue(out var oldest))
                if (_htmlCache.Remove(oldest, out var dropped)) _htmlCacheBytes -= dropped.ByteCount;
        }
        return html;
    }

    /// <summary>The opened message and its parsed original, for a reply or forward.</summary>
    internal async Task<(ProviderOpenedMessage Opened, MimeMessage Original)> OpenOriginalForComposeAsync(
        ProviderMailbox box, ProviderHeader header, CancellationToken token)
    {
        // The message is opened first, so the original is loaded after the open has run.
        var opened = await OpenMessageAsync(box, header, token).ConfigureAwait(false);
        var original = await OriginalForComposeAsync(box, header, token).ConfigureAwait(false);
        return (opened, original);
    }

    /// <summary>The parsed stored original of a message, downloading it first when needed.</summary>
    private async Task<MimeMessage> OriginalForComposeAsync(ProviderMailbox box, ProviderHeader header, CancellationToken token)
    {
        // Opening first gives the catalog the chance to record a stored copy, and the header is
        // then read again to pick up its StoredMessageId.
        await OpenMessageAsync(box, header, token).ConfigureAwait(false);
        var committed = await _catalog.HeaderAsync(box, header, token).ConfigureAwait(false);
        var store = await StoreAsync(box).ConfigureAwait(false);
        // A missing stored id and a missing raw message both raise local_original_missing.
        var raw = (committed.StoredMessageId is { } id
            ? await store.ReadRawMimeAsync(box.Id, id, cancellationToken: token).ConfigureAwait(false)
            : null) ?? throw new ProviderMailboxException("local_original_missing");
        try
        {
            // The stream wraps the raw bytes read-only, and the buffer is zeroed after parsing,
            // whether the parse succeeds or fails.
            using var stream = new MemoryStream(raw, writable: false);
            return await MimeMessage.LoadAsync(stream, token).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    // ---- Search ----

    /// <summary>How long a search page may run without hits before it returns its progress.</summary>
    private static readonly TimeSpan SearchProgressInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// A hit for a header found in the catalog: it carries the stored copy's id when there is one,
    /// and always the server source, so it can be opened from the header.
    /// </summary>
    private static RetainedSearchHit CreateHeaderSearchHit(ProviderMailbox box, ProviderHeader header, string evidence,
        Guid? storedId) => new(
        storedId ?? Guid.Empty,
        0,
        string.IsNullOrWhiteSpace(header.Sender) ? header.Address : header.Sender,
        header.Subject,
        header.ReceivedAt?.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "",
        0,
        evidence,
        new RetainedSearchSource(box.ConnectionId, header.Folder, header.UidValidity, header.Uid),
        header.Folder,
        header.ReceivedAt,
        new RetainedSearchOriginalSource(WorkMailEndpoint.SourceNamespace(box), WorkMailEndpoint.SourceId(header)));

    /// <summary>The cached header a search hit points at; a header no longer cached is reported as such.</summary>
    private async Task<ProviderHeader> ResolveSearchHeaderAsync(ProviderMailbox box, RetainedSearchSource source,
        CancellationToken token)
    {
        // A hit from another connection cannot resolve against this mailbox.
        if (source.ConnectionId != box.ConnectionId) throw new ProviderMailboxException("body_not_cached");
        // The lookup is by folder, epoch and UID, so a folder whose UIDVALIDITY changed no longer
        // matches.
        var headers = await _catalog.KnownFolderActionHeadersAsync(box, source.Folder, source.Epoch, [source.Uid], token)
            .ConfigureAwait(false);
        // No match raises body_not_cached. More than one match makes SingleOrDefault throw
        // InvalidOperationException.
        return headers.SingleOrDefault() ?? throw new ProviderMailboxException("body_not_cached");
    }
}

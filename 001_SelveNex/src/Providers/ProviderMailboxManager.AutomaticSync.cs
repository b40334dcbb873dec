/*
 * Runs background Get Mail for each mailbox. A one-time start installs the credential source and
 * launches one sync loop per mailbox. Each loop reconnects when needed, refreshes the Inbox,
 * reconciles every folder at most every five minutes and captures missing recent originals, then
 * waits on a per-mailbox wake semaphore or the configured interval. Shared concurrent maps of
 * loops, restart requests, wake signals, pauses, disconnections and sessions coordinate the loops
 * with resume, reconnect and disposal. Reconnection copies a retry secret under the configuration
 * semaphore, then serializes the reconnect behind a per-mailbox gate, retiring the dead session
 * and keeping its secret as a recovery copy.
 */
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;

namespace SelveNex.Providers
{
    internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
    {
        /// <summary>
        /// Raised through NotifyConnections, which swallows any exception a handler throws.
        /// </summary>
        internal event EventHandler? ConnectionsChanged;

        /// <summary>
        /// Only the first caller installs credentials and starts syncing; every later call returns
        /// at once and ignores its interval and flags.
        /// </summary>
        internal void StartAutomaticSync(IDeviceMailboxCredentials credentials,
            TimeSpan? interval = null,
            bool startAutomatically = true,
            bool resumePausedOnStartup = false)
        {
            // The first accepted owner remains authoritative. Rejecting redundant starts atomically prevents a
            // concurrent second caller from replacing the first owner mid-startup.
            if (Interlocked.CompareExchange(ref _credentials, credentials, null) != null)
            {
                return;
            }
            // Read later by StartSyncLoop, so a false value also blocks restarts from
            // ResumeAutomaticSync, not just the startup loop.
            _automaticGetEnabled = startAutomatically;
            // With no interval given, each idle loop waits 30 seconds between passes unless it is
            // woken early.
            _syncInterval = interval ?? TimeSpan.FromSeconds(30);
            // Startup runs on the thread pool so the caller is not blocked while the mailbox list
            // loads.
            _automaticSyncStartup = Track(Task.Run(async () =>
            {
                IReadOnlyList<ProviderMailbox> boxes = await MailboxesAsync(_lifetime.Token).ConfigureAwait(false);
                foreach (ProviderMailbox box in boxes)
                {
                    // Folder removal sync and outgoing wake run for every mailbox, even when
                    // automatic Get Mail is off.
                    StartFolderRemovalSync(box);
                    WakeOutgoing(box);
                    if (!startAutomatically)
                    {
                        SyncStatus(box, "Automatic Get Mail at startup is off. Choose Get Mail to download manually.");
                        continue;
                    }
                    // Clears the persisted pause before the loop starts, so the loop's first
                    // catalog check does not mark the mailbox paused again.
                    if (resumePausedOnStartup)
                    {
                        await _catalog.SetAutomaticPausedAsync(box, false, _lifetime.Token)
                            .ConfigureAwait(false);
                    }
                    StartSyncLoop(box);
                }
                return true;
            }), CancellationToken.None);
        }

        /// <summary>
        /// Allows at most one loop per mailbox, keyed in _syncLoops. Does nothing before
        /// credentials exist, when automatic Get Mail is off, after disposal, or for a locally
        /// removed mailbox.
        /// </summary>
        private void StartSyncLoop(ProviderMailbox box, bool restartIfRunning = false)
        {
            if (_credentials is null || !_automaticGetEnabled || _disposed || IsLocallyRemoved(box))
            {
                return;
            }
            if (restartIfRunning)
            {
                // An older loop may be between WaitAsync returning and StopSyncLoop publishing its request.
                // Storing the latest request first, followed by an already-released wake signal, guarantees the
                // request is not lost.
                _syncRestartRequested[box.Id] = 0;
                WakeAutomaticSync(box);
            }
            // A loop is already running; the restart flag and wake set above make it run a fresh
            // pass.
            if (!_syncLoops.TryAdd(box.Id, 0))
            {
                return;
            }
            // The new loop starts fresh, so any restart request left over from before is no longer
            // needed.
            _syncRestartRequested.TryRemove(box.Id, out _);
            Track(Task.Run(async () =>
            {
                try
                {
                    await AutomaticSyncLoopAsync(box).ConfigureAwait(false);
                    return true;
                }
                finally
                {
                    // Removed before the restart flag is checked, so a restart that arrives after
                    // this point can register its own loop through TryAdd.
                    _syncLoops.TryRemove(box.Id, out _);
                    NotifyRetention();
                    // Restarts only when a request came in while this loop was ending and the
                    // mailbox is neither disposed nor disconnected.
                    if (_syncRestartRequested.TryRemove(box.Id, out _) &&
                        !_disposed && !_disconnected.ContainsKey(box.Id))
                    {
                        // Reconnect and wake race with this loop's final token check. Restart immediately so
                        // neither request is lost while waiting for the interval or another status refresh.
                        StartSyncLoop(box);
                    }
                }
            }), CancellationToken.None);
        }

        /// <summary>
        /// Clears the in-memory pause and persists "not paused" only once credentials exist, then
        /// restarts or wakes the loop.
        /// </summary>
        internal void ResumeAutomaticSync(ProviderMailbox box)
        {
            if (IsLocallyRemoved(box)) return;
            _paused.TryRemove(box.Id, out _);
            if (_credentials is not null)
            {
                Track(_catalog.SetAutomaticPausedAsync(box, false, _lifetime.Token), CancellationToken.None);
            }
            StartSyncLoop(box, true);
            // Also wakes when StartSyncLoop returned early at its guards, so a signal is left
            // pending for any loop that runs later.
            WakeAutomaticSync(box);
        }

        private void WakeAutomaticSync(ProviderMailbox box)
        {
            // The maximum count of 1 folds repeated wakes into one pending signal; extra releases
            // throw SemaphoreFullException, which is ignored.
            SemaphoreSlim wake = _syncWake.GetOrAdd(box.Id, _ => new SemaphoreSlim(0, 1));
            try { wake.Release(); }
            catch (SemaphoreFullException) { }
        }

        /// <summary>
        /// Ends on lifetime cancellation, disconnection, local removal, or a credential or
        /// authentication failure. Any other failure sets a status and retries after the next wait.
        /// </summary>
        private async Task AutomaticSyncLoopAsync(ProviderMailbox box)
        {
            CancellationToken token = _lifetime.Token;
            // MinValue makes UtcNow minus reconciled exceed five minutes, so the first pass always
            // runs the full folder reconciliation.
            DateTimeOffset reconciled = DateTimeOffset.MinValue;
            // Time the last full-mailbox retention started; MinValue means none has started in
            // this loop.
            DateTimeOffset startedPass = DateTimeOffset.MinValue;
            Task? capture = null;
            // Restores a pause persisted by an earlier run; while the key is present each pass
            // only reports the paused status and waits.
            if (await _catalog.AutomaticPausedAsync(box, token).ConfigureAwait(false))
            {
                _paused[box.Id] = 0;
            }
            while (!token.IsCancellationRequested && !_disconnected.ContainsKey(box.Id) && !IsLocallyRemoved(box))
            {
                try
                {
                    // Reading Exception marks the faulted task's exception as observed. Resetting
                    // startedPass lets the retention check below start a new capture on this pass.
                    if (capture is not null && capture.IsFaulted)
                    {
                        // This failure already produced the generic mailbox status below whenever the workflow
                        // was still meaningful. Consume the inner fault here, then force a fresh authoritative
                        // pass so removed selectable folders cannot keep a loop parked indefinitely.
                        _ = capture.Exception;
                        capture = null;
                        startedPass = DateTimeOffset.MinValue;
                    }
                    // A paused mailbox does no network work. It stays parked until
                    // ResumeAutomaticSync removes the key and wakes the loop.
                    if (_paused.ContainsKey(box.Id))
                    {
                        SyncStatus(box, "Automatic Get Mail paused. Select Get Mail to resume.");
                    }
                    else
                    {
                        // This pass serves any pending restart request, so the flag is cleared
                        // before work begins.
                        _syncRestartRequested.TryRemove(box.Id, out _);
                        if (!Connected(box))
                        {
                            SyncStatus(box, "Reconnecting securely to your mailbox…");
                            await EnsureDownloadConnectionAsync(box, token).ConfigureAwait(false);
                            // After a reconnect, folder state may be stale, so reconciliation is
                            // forced on this pass.
                            reconciled = DateTimeOffset.MinValue;
                        }
                        // The reconnect path can mark the mailbox disconnected; the loop then
                        // stops without waiting.
                        if (_disconnected.ContainsKey(box.Id))
                        {
                            return;
                        }
                        StartReadSync(box);
                        // If no local follow-up is waiting, this is deliberately a cheap local no-op rather than
                        // a background IMAP scan.
                        if (_followUpStatus.ContainsKey(box.Id))
                        {
                            StartFollowUpSync(box);
                        }
                        StartFolderRemovalSync(box);
                        await RefreshRequestedTrashAsync(box, token).ConfigureAwait(false);
                        // Starts retention when no folder is being retained and either none has
                        // started or a reconciliation finished after the last start. Example: a
                        // start at 10:00:00 and reconciliation ending at 10:00:30 give startedPass
                        // < reconciled, so the next idle pass starts again.
                        if (RetainingFolder(box) is null && (startedPass == DateTimeOffset.MinValue || startedPass < reconciled))
                        {
                            // Start retaining the complete mailbox on this same pass, before the quick Inbox/folder
                            // catalog work.
                            try
                            {
                                MailboxRetentionProgress? retention = await MailboxRetentionStatusAsync(box, token)
                                    .ConfigureAwait(false);
                                // The first flag is true only when the previous retention job
                                // reports it has ended. The task is kept so a later fault can be
                                // seen at the top of the loop.
                                capture = RetainMailboxAsync(box, retention?.Job.Ended == true, true);
                                startedPass = DateTimeOffset.UtcNow;
                                SyncStatus(box, "Downloading all mailbox folders automatically · Preparing local headers alongside originals and attachments.");
                            }
                            catch (ProviderMailboxException exception) when (
                                exception.Code is "retention_busy" or "retention_limit" or "retention_paused")
                            {
                            }
                        }
                        // Folders come from FoldersAsync; the direct provider read below refreshes
                        // them only during reconciliation.
                        IReadOnlyList<ProviderFolder> folders = await FoldersAsync(box, token).ConfigureAwait(false);
                        ProviderFolder? inbox = folders.FirstOrDefault(MailFolderPresentation.IsRootInbox);
                        IReadOnlyList<ProviderHeader> latestHeaders = Array.Empty<ProviderHeader>();
                        if (inbox is not null && inbox.CanOpen)
                        {
                            try
                            {
                                // A null cursor reads the newest page; its headers are the ones
                                // the recent capture checks for missing originals.
                                ProviderPage finalPage = await ReadPageAsync(box, inbox.Path, null, token).ConfigureAwait(false);
                                latestHeaders = finalPage.Items;
                                await RefreshMainInboxUnreadAsync(
                                        box, inbox.Path, finalPage.UnreadObservation, token)
                                    .ConfigureAwait(false);
                            }
                            catch (ProviderMailboxException exception) when (
                                exception.Code is "folder_changed" or "folder_missing")
                            {
                                // The next periodic pass will resynchronize the renamed Inbox.
                            }
                        }
                        // Recent capture runs alongside the reconciliation below and is awaited
                        // only near the end of the pass.
                        Task recentCapture = Track(RetainRecentAsync(box, latestHeaders, token), CancellationToken.None);
                        // Example: with reconciled at 10:00, passes before 10:05 skip this block;
                        // the first pass at or after 10:05 runs it.
                        if (DateTimeOffset.UtcNow - reconciled >= TimeSpan.FromMinutes(5))
                        {
                            // Mail normally arrives in the Inbox. A lightweight folder catalog every five minutes
                            // detects newly created top-level/nested mailboxes without adding IMAP work to every
                            // Get Mail pass.
                            Session session = _sessions[box.Id];
                            IReadOnlyList<ProviderFolder> priorFolders = folders;
                            // Taken before the read, so the saved observation is dated at the time
                            // the folder list was requested.
                            DateTimeOffset folderObservationStartedAt = DateTimeOffset.UtcNow;
                            folders = await session.Provider.ReadFoldersAsync(token).ConfigureAwait(false);
                            // Confirms the session is still current before the observation is
                            // committed.
                            RequireSession(box, session);
                            IReadOnlyList<ProviderFolder> observedFolders = folders;
                            await CommitObservationAsync(box, session, () =>
                                _catalog.SaveConnectionAsync(
                                    box, observedFolders, token, folderObservationStartedAt),
                                token).ConfigureAwait(false);
                            NotifyInboxUnreadObservationChanged(box);
                            // A folder counts as new or changed when no prior folder has the same
                            // path, parent and CanOpen. Folders that only disappeared take the
                            // retention-notification branch.
                            if (folders.Any(f => !priorFolders.Any(old =>
                                    old.Path == f.Path &&
                                    old.ParentPath == f.ParentPath &&
                                    old.CanOpen == f.CanOpen)))
                            {
                                NotifyConnections();
                            }
                            else
                            {
                                NotifyRetention();
                            }

                            // Touch every folder, not only Inbox/All mail, during the slower reconciliation pass.
                            // ReadPageAsync is used rather than reading every header so folders with nothing new
                            // stop at their first bounded page. Reading folders sequentially avoids racing MailKit's
                            // single selected-folder state and lets the already-running capture drain progress.
                            foreach (ProviderFolder folder in folders
                                .Where(f => f.CanOpen && f.Path != inbox?.Path)
                                .OrderBy(f => f.Path, StringComparer.Ordinal))
                            {
                                // Checked before each folder so a pause or disconnect stops the
                                // sweep without waiting for the remaining folders.
                                if (_paused.ContainsKey(box.Id) || _disconnected.ContainsKey(box.Id))
                                {
                                    break;
                                }
                                try
                                {
                                    // Only the newest page is read; the result is discarded
                                    // because the read itself records what it observes.
                                    _ = await ReadPageAsync(box, folder.Path, null, token).ConfigureAwait(false);
                                }
                                catch (ProviderMailboxException exception) when (
                                    exception.Code is "folder_changed" or "folder_missing" or "unsupported_folder")
                                {
                                    // A zero-message or momentarily hidden folder must not stop Inbox-first capture.
                                }
                            }

                            // Catch mail that arrived in already-existing folders even when the Inbox already had
                            // all of its messages. The Inbox is checked first, then the other folders in order.
                            foreach (ProviderFolder folder in folders.Where(f => f.CanOpen)
                                .OrderByDescending(MailFolderPresentation.IsRootInbox)
                                .ThenBy(f => f.Path, StringComparer.Ordinal))
                            {
                                // The same early stop is used for the header sweep, which begins
                                // with the root Inbox and then goes by ordinal path.
                                if (_paused.ContainsKey(box.Id) || _disconnected.ContainsKey(box.Id))
                                {
                                    break;
                                }
                                // Status changes for each folder so progress shows which folder is
                                // being fetched.
                                SyncStatus(box, "Getting all folder headers · " +
                                    MailFolderPresentation.Name(folder) + "…");
                                try
                                {
                                    // A failure with one of the listed codes is reported and
                                    // skipped. Any other failure escapes to the outer catch,
                                    // leaving reconciled unchanged so the next pass retries.
                                    _ = await GetFolderHeaderSnapshotAsync(
                                            box, folder.Path, true, null, token)
                                        .ConfigureAwait(false);
                                }
                                catch (ProviderMailboxException exception) when (exception.Code is
                                    "folder_missing" or "unsupported_folder" or "header_snapshot_limit" or
                                    "headers_incomplete")
                                {
                                    // Continue with other folders and keep this one eligible for the next
                                    // reconciliation.
                                    SyncStatus(box, "Some folder headers are incomplete. Get Mail will continue; see folder coverage for failures.");
                                }
                            }
                            // Set only after both sweeps finish, which restarts the five-minute
                            // interval and can allow the next full retention start.
                            reconciled = DateTimeOffset.UtcNow;
                        }
                        try
                        {
                            // Only the listed per-message errors are absorbed; any other capture
                            // failure reaches the generic catch and waits for a retry.
                            await recentCapture.ConfigureAwait(false);
                        }
                        catch (ProviderMailboxException exception) when (
                            exception.Code is "original_missing" or "original_mismatch" or "unsupported_size")
                        {
                            // Rare per-message transport errors should not prevent older headers from being cached.
                        }
                        SyncStatus(box, "Automatic Get Mail · All selectable folders included · Checking for new Inbox mail automatically.");
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Shutdown ends the loop without a status change. A cancellation during the
                    // wait after the try is not caught here and ends the loop task with an
                    // exception.
                    return;
                }
                catch (ProviderMailboxException exception) when (exception.Code == "credential_required")
                {
                    // Without a stored credential the loop cannot recover by itself, so it stops
                    // until a reconnect restarts it.
                    SyncStatus(box, "Offline · Reconnect once with Remember enabled for automatic Get Mail on startup.");
                    return;
                }
                catch (ProviderMailboxException exception)
                    when (exception.Code is "authentication_failed" or
                        "smtp_authentication_failed" or "credential_store_unavailable" or
                        "gmail_authorization_required" or "gmail_account_mismatch")
                {
                    // These sign-in failures end the loop because retrying with the same secret
                    // cannot succeed.
                    SyncStatus(box, "Automatic sign-in needs attention. Choose Manage mailboxes → Reconnect and re-enter the email password.");
                    return;
                }
                catch
                {
                    // The loop keeps running; after this status it waits for a wake signal or the
                    // interval, then tries again.
                    SyncStatus(box, "Mailbox synchronization interrupted. Retained mail is available; retrying automatically.");
                }
                // Wake either on an explicit signal or after the configured interval.
                await _syncWake.GetOrAdd(box.Id, _ => new SemaphoreSlim(0, 1))
                    .WaitAsync(_syncInterval, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Downloads originals for the given Inbox headers that are downloadable but not yet stored
        /// locally. Providers that support it get batches; others get messages one at a time.
        /// </summary>
        private async Task RetainRecentAsync(ProviderMailbox box, IReadOnlyList<ProviderHeader> headers,
            CancellationToken token)
        {
            // With no live session there is nothing to download from, so the pass captures
            // nothing.
            if (!_sessions.TryGetValue(box.Id, out Session? session)) return;

            var missing = new List<ProviderHeader>();
            foreach (ProviderHeader header in headers)
            {
                if (_paused.ContainsKey(box.Id) || _disconnected.ContainsKey(box.Id)) return;
                ProviderHeader current = await _catalog.HeaderAsync(box, header, token)
                    .ConfigureAwait(false);
                // Uses the catalog's current copy of each header, so messages stored since the
                // page was read are skipped.
                if (!current.StoredMessageId.HasValue && current.CanDownload) missing.Add(current);
            }

            IReadOnlyMailProvider provider = session.Provider;
            if (provider is IBulkOriginalMailProvider bulk)
            {
                // Walks the missing list in groups whose reservation bytes stay within
                // WorkMailImapProvider.MaximumOriginal.
                int offset = 0;
                while (offset < missing.Count)
                {
                    if (_paused.ContainsKey(box.Id) || _disconnected.ContainsKey(box.Id)) return;
                    var group = new List<ProviderHeader>();
                    long bytes = 0;
                    // Example: with a limit of 100 and reservations 40, 50 and 30, the first group
                    // takes 40 and 50 (90), since adding 30 would make 120; the next group takes
                    // 30.
                    while (offset < missing.Count &&
                           bytes + missing[offset].DownloadReservationBytes <= WorkMailImapProvider.MaximumOriginal)
                    {
                        ProviderHeader next = missing[offset++];
                        group.Add(next);
                        bytes += next.DownloadReservationBytes;
                    }
                    // The per-message reservation is held through download and save, so another
                    // capture of the same message waits.
                    using (await ReserveCaptureAsync(box, group, token).ConfigureAwait(false))
                    {
                        if (_paused.ContainsKey(box.Id) || _disconnected.ContainsKey(box.Id)) return;
                        // Throws if the session was replaced while waiting for the reservation.
                        RequireSession(box, session);
                        // A concurrent viewer/retention pass may already have satisfied one or more ranges.
                        var stillMissing = new List<ProviderHeader>();
                        foreach (ProviderHeader item in group)
                        {
                            ProviderHeader current = await _catalog.HeaderAsync(box, item, token)
                                .ConfigureAwait(false);
                            // Rechecked after the reservation is held, because the earlier check
                            // happened before waiting.
                            if (!current.StoredMessageId.HasValue) stillMissing.Add(current);
                        }
                        // Leaves the using block, releasing the reservation before the next group.
                        if (stillMissing.Count == 0) continue;
                        // The download budget is reserved only for the bytes still missing.
                        using (await _downloadBudget
                            .ReserveAsync(stillMissing.Sum(h => h.DownloadReservationBytes), token)
                            .ConfigureAwait(false))
                        {
                            // The recent-original batch read is used when the provider offers it;
                            // otherwise the general bulk batch read is used.
                            IReadOnlyDictionary<uint, byte[]> originals =
                                provider is IRecentOriginalMailProvider recent
                                    ? await ReadCaptureBatchAsync(
                                            box, stillMissing, recent.ReadRecentOriginalBatchAsync, token)
                                        .ConfigureAwait(false)
                                    : await ReadCaptureBatchAsync(
                                            box, stillMissing, bulk.ReadOriginalBatchAsync, token)
                                        .ConfigureAwait(false);
                            try
                            {
                                foreach (ProviderHeader header in stillMissing)
                                {
                                    // A UID missing from the result is skipped; that header stays
                                    // unstored and is offered again on the next pass.
                                    if (originals.TryGetValue(header.Uid, out byte[]? original))
                                    {
                                        await SaveOriginalAsync(
                                                box, header, original, session,
                                                includeHtml: false)
                                            .ConfigureAwait(false);
                                    }
                                }
                            }
                            finally
                            {
                                // Every downloaded buffer is zeroed whether saving succeeded or
                                // threw, so message bytes do not remain in memory.
                                foreach (byte[] original in originals.Values)
                                {
                                    CryptographicOperations.ZeroMemory(original);
                                }
                            }
                        }
                    }
                }
                // The bulk path handled every group, so the single-message fallback below is
                // skipped.
                return;
            }

            // Without bulk support, each message opens on its own and is checked for pause or
            // disconnect first.
            foreach (ProviderHeader header in missing)
            {
                if (_paused.ContainsKey(box.Id) || _disconnected.ContainsKey(box.Id)) return;
                try
                {
                    // Reconnecting is left to the sync loop, so a dropped connection fails this
                    // message instead of starting a reconnect here.
                    await OpenMessageCoreAsync(box, header, session, recoverConnection: false)
                        .ConfigureAwait(false);
                }
                catch (ProviderMailboxException exception) when (
                    exception.Code is "unsupported_size" or "original_missing" or
                        "original_mismatch" or "source_unavailable")
                {
                    // Keep the previously discovered headers visible until the next pass. Oversized messages
                    // follow the same deliberate download rule as manual full retention.
                }
            }
        }

        /// <summary>
        /// Parses a batch of downloaded originals and imports them. It then applies captured
        /// removals and flags, links the stored copies, and adds to the session counters. Each
        /// header's UID must be present in originals, and saved results must line up with headers
        /// by index.
        /// </summary>
        private async Task SaveOriginalBatchAsync(ProviderMailbox box,
            IReadOnlyList<ProviderHeader> headers, IReadOnlyDictionary<uint, byte[]> originals, Session session)
        {
            if (headers.Count == 0) return;
            // The timestamp is recorded in the finally block, so failed batches are counted in the
            // archive timing too.
            long saveStarted = Stopwatch.GetTimestamp();
            try
            {
                // Checked before parsing so a replaced session does not import stale data.
                RequireSession(box, session);
                // Parsing is CPU-bound, so it runs on a worker while provider IO keeps being scheduled.
                LocalMailImport[] parsed = await Task.Run(
                    () =>
                    {
                        var imports = new LocalMailImport[headers.Count];
                        for (int index = 0; index < imports.Length; index++)
                        {
                            ProviderHeader header = headers[index];
                            imports[index] = ParseOriginal(box, header, originals[header.Uid]);
                        }
                        return imports;
                    }, _lifetime.Token).ConfigureAwait(false);
                // The import returns one stored message per parsed item; the steps below pair them
                // with headers by index.
                IReadOnlyList<StoredMailMessage> saved = await (await StoreAsync(box).ConfigureAwait(false))
                    .ImportBatchAsync(parsed, _lifetime.Token).ConfigureAwait(false);
                // Persist provider delivery progress before links/modeling.
                await ApplyCapturedRemovalAsync(box, headers.Select((header, index) =>
                    (header, saved[index].Id)).ToArray()).ConfigureAwait(false);
                // Flags observed by IMAP/JMAP were read before this header item was enqueued. Apply them only
                // after the corresponding local snapshot exists.
                await ApplyCapturedFlagsAsync(box, headers.Select((header, index) =>
                    (header, saved[index].Id)).ToArray(), true).ConfigureAwait(false);
                // Checked again because the earlier awaits may have let the session be replaced.
                RequireSession(box, session);
                await _catalog.LinkOriginalsAsync(box, headers.Select((header, index) =>
                    (header, saved[index].Id)).ToArray(), _lifetime.Token)
                    .ConfigureAwait(false);
                // Interlocked because other download workers update the same session counters at
                // the same time.
                Interlocked.Add(ref session.SavedMessages, headers.Count);
                Interlocked.Add(ref session.SavedBytes, headers.Sum(h => h.Size));
            }
            finally { session.Performance.Archive.Record(saveStarted); }
        }

        /// <summary>
        /// Takes one gate per message key and returns a lease that releases them all. Keys are
        /// built from address, folder, UID validity and invariant UID, then deduplicated and sorted
        /// ordinally, so overlapping batches take gates in the same order and cannot each hold one
        /// the other needs.
        /// </summary>
        private async Task<IDisposable> ReserveCaptureAsync(ProviderMailbox box,
            IReadOnlyList<ProviderHeader> headers, CancellationToken token)
        {
            string[] keys = headers.Select(h =>
                    $"{box.Address}\n{h.Folder}\n{h.UidValidity}\n{h.Uid.ToString(System.Globalization.CultureInfo.InvariantCulture)}")
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            var entries = new List<(string Key, CaptureReservation Reservation)>();
            // Reservations are created and counted under one lock, so the Users count includes
            // every holder and waiter of a key.
            lock (_captureReservationLock)
            {
                foreach (string key in keys)
                {
                    if (!_captureReservations.TryGetValue(key, out CaptureReservation? reservation))
                    {
                        _captureReservations[key] = reservation = new CaptureReservation();
                    }
                    // Counted before waiting, so a reservation someone is waiting for is already
                    // marked as in use.
                    reservation.Users++;
                    entries.Add((key, reservation));
                }
            }
            // Counts gates actually held, so release covers only the gates this call acquired.
            int acquired = 0;
            try
            {
                foreach ((string _, CaptureReservation reservation) in entries)
                {
                    await reservation.Gate.WaitAsync(token).ConfigureAwait(false);
                    acquired++;
                }
                // Disposing the lease releases the acquired gates and user counts.
                return new CaptureLease(() => ReleaseCaptureReservations(entries, acquired));
            }
            catch
            {
                // On cancellation or failure partway through, releases the gates taken so far and
                // the counts added above, then rethrows.
                ReleaseCaptureReservations(entries, acquired);
                throw;
            }
        }

        /// <summary>
        /// One binary semaphore per mailbox, created on first use and shared by every reconnect
        /// attempt for that mailbox.
        /// </summary>
        private SemaphoreSlim ConnectionGate(ProviderMailbox box) =>
            _connectionGates.GetOrAdd(box.Id, _ => new SemaphoreSlim(1, 1));

        /// <summary>Whether this live process can safely reconnect the mailbox after transient network recovery.</summary>
        /// <remarks>Remote "sign out" deliberately keeps the locally retained mailbox visible, but releases the live
        /// sessions and password retry copy. Those local headers must remain readable while an explicit Reconnect
        /// is attempted; ordinary Get Mail needs a live session or a password retry copy to rebuild IMAP/SMTP.</remarks>
        internal bool CanRecoverConnection(ProviderMailbox box)
        {
            // Requires a credential source for this exact mailbox instance: a live session, a
            // recovery copy, or the installed credential store.
            return !IsLocallyRemoved(box) &&
                !_disconnected.ContainsKey(box.Id) &&
                ((_sessions.TryGetValue(box.Id, out Session? session) &&
                    session.Mailbox == box) ||
                 (_recoverySecrets.TryGetValue(box.Id, out RetryCredential? recovery) &&
                    recovery.Mailbox == box) ||
                 _credentials is not null);
        }
        /// <summary>Synchronously validates the caller's cancellation scope and starts best-effort reconnect work.</summary>
        internal Task EnsureDownloadConnectionAsync(ProviderMailbox box, CancellationToken token)
        {
            // Caller cancellation is checked only here; the core itself runs on the manager's
            // lifetime token.
            token.ThrowIfCancellationRequested();
            return Track(EnsureDownloadConnectionCoreAsync(box), token);
        }

        /// <summary>
        /// Reconnects a mailbox whose session is down, using a live session secret, a recovery
        /// copy, or stored credentials, in that order.
        /// </summary>
        private async Task EnsureDownloadConnectionCoreAsync(ProviderMailbox box)
        {
            // Throws after disposal, before any catalog or credential work starts.
            ObjectDisposedException.ThrowIf(_disposed, this);
            CancellationToken token = _lifetime.Token;
            if (IsLocallyRemoved(box) || _disconnected.ContainsKey(box.Id))
            {
                throw new ProviderMailboxException("connect_required");
            }
            // Fast path: a live connection needs no secret or gate.
            if (Connected(box))
            {
                return;
            }
            // Removal can happen around an untracked reconnect. Recheck the durable catalog both before using a
            // recovery secret and after acquiring the connection gate, which closes the old check/use gap.
            if (!(await _catalog.MailboxesAsync(token).ConfigureAwait(false)).Contains(box))
            {
                // The mailbox is no longer in the durable catalog, so its recovery secret must not
                // be used.
                throw new ProviderMailboxException("connection_conflict");
            }
            SecureString? retryCredential = null;
            // The configuration semaphore guards sessions and recovery secrets while the secret is
            // copied.
            await _configuration.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (_sessions.TryGetValue(box.Id, out Session? current) && current.Mailbox == box)
                {
                    // A separate read-only copy is taken, so disposing it below does not affect
                    // the session's own secret.
                    retryCredential = current.SendingSecret.Copy();
                    retryCredential.MakeReadOnly();
                }
                else if (_recoverySecrets.TryGetValue(box.Id, out RetryCredential? recovery) && recovery.Mailbox == box)
                {
                    retryCredential = recovery.Secret.Copy();
                    retryCredential.MakeReadOnly();
                }
            }
            finally { _configuration.Release(); }

            // A mailbox can remain connected after its recovery copy was installed. Prefer the exact authenticated
            // instance and only fall back to secure storage when no in-memory source is valid for this object.
            retryCredential ??= _credentials is null
                ? null
                : await _credentials.ReadAsync(box, token).ConfigureAwait(false);
            // Disposes the copy on every exit path; a null copy is allowed by using.
            using (retryCredential)
            {
                // Serializes reconnects for this mailbox; every condition is rechecked after the
                // gate is acquired.
                SemaphoreSlim gate = ConnectionGate(box);
                await gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    if (IsLocallyRemoved(box) || _disconnected.ContainsKey(box.Id))
                    {
                        throw new ProviderMailboxException("connect_required");
                    }
                    // Another multi-worker download may have recovered while this task waited for the gate.
                    if (Connected(box))
                    {
                        return;
                    }
                    if (retryCredential is null)
                    {
                        // The sync loop turns this code into the Offline status and stops.
                        throw new ProviderMailboxException("credential_required");
                    }
                    SyncStatus(box, "Reconnecting download connections securely…");
                    // Retirement may replace the recovery copy and may pause and join the running
                    // capture before the new transport opens.
                    await RetireFailedConnectionAsync(box).ConfigureAwait(false);
                    if (IsLocallyRemoved(box) || _disconnected.ContainsKey(box.Id))
                    {
                        throw new ProviderMailboxException("connect_required");
                    }
                    await ConnectTransportCoreAsync(
                            box.Name, box.Address, box.Region, retryCredential, box, token, null, true)
                        .ConfigureAwait(false);
                }
                finally { gate.Release(); }
            }
        }

        /// <summary>
        /// Retires the mailbox's session only if it belongs to this exact mailbox instance and its
        /// provider is no longer connected. A read-only copy of its secret becomes the recovery
        /// secret, and any earlier one is disposed.
        /// </summary>
        private async Task RetireFailedConnectionAsync(ProviderMailbox box)
        {
            Session? retired = null;
            await _configuration.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            try
            {
                if (_sessions.TryGetValue(box.Id, out Session? session) &&
                    session.Mailbox == box && !session.Provider.IsConnected &&
                    _sessions.TryRemove(box.Id, out session))
                {
                    retired = session;
                    // A background loop may not be the code path that received a user's password.
                    // Keep enough in memory for this single automatic recovery, then zero that credential.
                    SecureString reusable = retired.SendingSecret.Copy();
                    reusable.MakeReadOnly();
                    if (_recoverySecrets.TryRemove(box.Id, out RetryCredential? replacedRecovery))
                    {
                        replacedRecovery.Secret.Dispose();
                    }
                    _recoverySecrets[box.Id] = new RetryCredential(box, reusable);
                }
            }
            finally { _configuration.Release(); }
            // No session qualified for retirement, so there is nothing to tear down or report.
            if (retired is null)
            {
                return;
            }
            if (retired.Provider is WorkMailResponsiveProvider workMail &&
                (workMail.DownloadWorkers < workMail.OpenedDownloadWorkers ||
                    workMail.ConnectionFailureCount > 0))
            {
                // Halves the worker count for the next connection. Example: 6 opened workers give
                // a limit of 3; 1 opened worker gives Max(1, 0) = 1.
                _reconnectWorkerLimits[box.Id] = Math.Max(1, workMail.OpenedDownloadWorkers / 2);
            }
            // Pause the running capture first, then dispose the provider. The worker is joined afterwards so
            // retirement does not tear down provider state still being drained by the old capture.
            RetentionRun? capture;
            // Pause is set under the retention lock so the capture sees it before its provider is
            // disposed.
            lock (_retentionLock)
            {
                _retentionRuns.TryGetValue(box.Id, out capture);
                if (capture is not null)
                {
                    capture.Pause = true;
                }
            }
            try
            {
                // The secret is disposed even if provider disposal throws.
                await retired.Provider.DisposeAsync().ConfigureAwait(false);
            }
            finally { retired.SendingSecret.Dispose(); }
            if (capture is not null)
            {
                // The capture's own failure is ignored unless the manager is shutting down.
                try { await capture.Task.WaitAsync(_lifetime.Token).ConfigureAwait(false); }
                // The paused capture has already recorded its ordinary authentication/network failure.
                catch (Exception) when (!_lifetime.IsCancellationRequested) { }
            }
            // Observers are told the session set changed after the old capture has finished.
            NotifyConnections();
        }
        /// <summary>
        /// Raises ConnectionsChanged and swallows any exception a handler throws.
        /// </summary>
        private void NotifyConnections()
        {
            // A status observer must never propagate into credential removal, reconnect, or retention mutation.
            try { ConnectionsChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }
    }
}

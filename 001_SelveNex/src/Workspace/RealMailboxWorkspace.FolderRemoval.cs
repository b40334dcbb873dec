/*
 * Drives a mailbox workspace's periodic progress refresh, the start and pause of mailbox
 * downloads, and teardown. It also covers empty-folder previews that hide rows from the visible
 * message list, folder-removal presentation, folder command sessions and selected-folder download
 * coverage. PublishMessageOrder records the unfiltered rows with their owning mailbox and folder,
 * then ProjectMessageOrder filters them through every matching preview scope into Messages.
 * Previews enter through BeginEmptyFolderPreview, leave through RejectEmptyFolderPreview, and are
 * settled by SettleEmptyPreviewCounts (called from the progress tick) and by PublishMessageOrder.
 * Async paths capture the selection, generation or projection version and re-check them after each
 * await, dropping results that arrive after navigation or disposal.
 */
using Ixberex.Editor;
using System.Collections.Concurrent;
using SelveNex.Providers;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SelveNex.Workspace;

internal sealed partial class RealMailboxWorkspace :
    IRealMailboxWorkspace, IMailboxDataSource, IAsyncDisposable
{
    /// <summary>
    /// Timer handler, async void, so every failure is caught inside. It stops the timer first, and
    /// ticking resumes only through QueueProgress. If a navigation, tray read refresh, first-page
    /// publish or earlier tick is still running, it requeues instead of overlapping;
    /// _progressReading is the reentrancy flag and is cleared in finally.
    /// </summary>
    private async void ProgressTick(object? sender, EventArgs e)
    {
        _progress?.Stop();
        if (_disposed || _manager is null || _selected is not { } box) { return; }
        if (_navigating || _trayReadRefresh is not null) { QueueProgress(); return; }
        if (_publishingFirstFolderPage) { QueueProgress(); return; }
        if (_progressReading) { QueueProgress(); return; }
        _progressReading = true;
        // Captured so that after each await a changed generation, a different selected mailbox or
        // a cancelled selection token discards the results.
        var generation = _generation;
        var selection = _selection?.Token ?? _lifetime.Token;
        var folder = FolderPath;
        try
        {
            // Header re-sorts are throttled: they need dirty headers, no deferred list refresh and
            // no load in progress, plus an explicit request or more than 2 seconds since the last
            // one. Dirty headers 1.5 s after a refresh with no explicit request take the else
            // branch, which requeues the tick to try again later.
            if (_headersDirty && !_listRefreshDeferred && !IsLoading &&
                (_explicitRefreshPending ||
                 DateTimeOffset.UtcNow - _lastHeaderRefresh > TimeSpan.FromSeconds(2)))
            {
                _headersDirty = false;
                _explicitRefreshPending = false;
                _lastHeaderRefresh = DateTimeOffset.UtcNow;
                // Precedence is the active Sort, then the saved preference for this mailbox and
                // folder, then Received ordering.
                var sortPreference = Sort ?? (folder is null
                    ? null : _sortPreferences.Load(box.Id, folder))
                    ?? new(MailFolderSortField.Received, true);
                await SortCoreAsync(
                    sortPreference,
                    true, _lifetime.Token, null, false, true, null, false);
                // The sort awaited, so navigation may have happened; generation and selection are
                // re-read because the sort may have replaced them, and later checks must compare
                // against the post-sort state.
                if (_disposed || _navigating || _selected != box ||
                    FolderPath != folder) { return; }
                generation = _generation;
                selection = _selection?.Token ?? _lifetime.Token;
            }
            else if (_headersDirty) { QueueProgress(); }
            var status = await _manager.MailboxRetentionStatusAsync(box, selection);
            if (_disposed || _selected != box || generation != _generation ||
                selection.IsCancellationRequested) { return; }
            // Read before the folder fetch, so a preview accepted at a later revision is not
            // settled from counts that may predate its acceptance.
            var countRevision = _manager.PerMailboxActionRevision(box.Id);
            var refreshedFolders = await _manager.FoldersAsync(box, selection);
            if (_disposed || _selected != box || generation != _generation ||
                selection.IsCancellationRequested) { return; }
            // Previews are settled against the fresh folder list before that list is applied to
            // the inventory.
            SettleEmptyPreviewCounts(box, refreshedFolders, countRevision);
            ApplyFolderInventory(refreshedFolders);
            await RefreshMailboxGroupsAsync(selection, null, box, refreshedFolders, false);
            if (_disposed || _selected != box || generation != _generation ||
                selection.IsCancellationRequested) { return; }
            var mailboxRetention = status?.Job;
            var folderRetention = status?.CurrentPass;
            // With a job, the summary is a state word (Downloading all folders while retaining,
            // Pass finished if the job ended, else Paused) plus totals that add the current pass
            // to the job. Example: NextIndex 3, FolderCount 10, job Retained 100 plus pass 5,
            // Failed 2 plus 1 gives "3/10 folders completed · 105 retained · 3 failed".
            FetchProgress = _manager.FetchProgress(box, status);
            RetentionSummary = mailboxRetention is null
                ? "Get Mail saves complete originals and attachments from this mailbox's folders into your local archive."
                : (IsRetaining ? "Downloading all folders" :
                    mailboxRetention.Ended ? "Pass finished" : "Paused") +
                $" · {mailboxRetention.NextIndex:N0}/{mailboxRetention.FolderCount:N0} folders completed · " +
                $"{mailboxRetention.Retained + (folderRetention?.Retained ?? 0):N0} retained · " +
                $"{mailboxRetention.Failed + (folderRetention?.Failed ?? 0):N0} failed · " +
                $"{mailboxRetention.Unavailable:N0} unavailable" +
                (status?.Current is { } current
                    ? " · Now: " + current.Folder + ". Remaining folders are queued."
                    : ". See Manage mailboxes for coverage.");
            // The automatic-sync status is prefixed and any non-empty read status is appended, so
            // both wrap the retention text.
            if (_manager.AutomaticSyncEnabled) { RetentionSummary = $"{_manager.AutomaticSyncStatus(box)} {RetentionSummary}"; }
            var read = _manager.ReadStatus(box); if (read is { Length: > 0 }) { RetentionSummary += $" {read}"; }
            Notify();
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Cancellation is silent; other failures show a message only if this tick still
            // belongs to the current selection and generation.
            if (!_disposed && _selected == box && generation == _generation &&
                !selection.IsCancellationRequested)
            {
                RetentionSummary = "Local retention progress unavailable. Open Mailboxes for coverage and retry.";
                Notify();
            }
        }
        finally
        {
            _progressReading = false;
            // Polling continues only while retention is running.
            if (IsRetaining) { QueueProgress(); }
        }
    }
    /// <summary>
    /// Starts or resumes the selected mailbox's download. _startingRetention marks the mailbox for
    /// the duration, and progress feedback is shown before the connection is ensured. The retention
    /// call receives whether the previous job had ended; WaitAsync(token) cancels only this wait,
    /// not the retention task it wraps.
    /// </summary>
    public async Task RetainMailboxAsync(CancellationToken token)
    {
        if (_manager is null || _selected is not { } box || IsRetaining) { return; }
        _startingRetention = box.Id;
        GetMailFeedback = new GetMailActionFeedback(IsConnected
            ? "Resuming your saved download…" : "Reconnecting download connections securely…", false, !IsConnected);
        Notify();
        _manager.ResumeAutomaticSync(box);
        try
        {
            await _manager.EnsureDownloadConnectionAsync(box, token);
            if (_disposed || _selected != box) { return; }
            GetMailFeedback = null;
            var status = await _manager.MailboxRetentionStatusAsync(box, token);
            await _manager.RetainMailboxAsync(box, status?.Job.Ended == true, verify: true).WaitAsync(token);
        }
        catch (OperationCanceledException) { }
        catch (ProviderMailboxException ex) when (ex.Code is "retention_busy" or "retention_paused") { }
        catch (ProviderMailboxException ex)
        {
            if (!_disposed && _selected == box)
            {
                // Each known provider code maps to a reconnect instruction; connection and TLS
                // failures include the described detail code. The message goes to feedback, Status
                // and RetentionSummary together.
                var message = ex.Code switch
                {
                    "authentication_failed" => "Sign-in was rejected. Open Manage mailboxes → Reconnect and re-enter your email password. Saved mail is preserved.",
                    "credential_required" or "credential_store_unavailable" or "connect_required" =>
                        "Open Manage mailboxes → Reconnect to restore this mailbox connection, then choose Get Mail. Saved mail is preserved.",
                    "connection_failed" or "tls_failed" => "Download could not restart: " +
                        MailConnectionFailure.Describe(ex.DetailCode) + ". Choose Get Mail / Resume to reconnect and retry. Saved mail is preserved.",
                    _ => "The download could not restart. Open Manage mailboxes and reconnect. Saved mail is preserved." };
                GetMailFeedback = new GetMailActionFeedback(message, true);
                Status = RetentionSummary = message;
                Notify();
            }
        }
        catch
        {
            if (!_disposed && _selected == box)
            {
                GetMailFeedback = new GetMailActionFeedback("The download could not restart. Reconnect through Manage mailboxes and retry. Saved mail is preserved.", true);
                Status = RetentionSummary = GetMailFeedback.Text;
                Notify();
            }
        }
        finally
        {
            // Non-failed feedback, such as the resuming message left after an early return or
            // cancellation, is cleared, while failures stay visible. A progress tick is queued so
            // the summary reflects the new state.
            if (_selected == box && GetMailFeedback is { Failed: false }) { GetMailFeedback = null; }
            if (_startingRetention == box.Id) { _startingRetention = null; }
            Notify();
            QueueProgress();
        }
    }
    public void PauseRetention()
    {
        // No-op when nothing is selected or there is no manager.
        if (_selected is { } box) { _manager?.PauseRetention(box); }
    }
    /// <summary>
    /// Idempotent through _disposed. Tokens are cancelled first so in-flight awaits observe
    /// cancellation, then previews, local sort and views are cleared, manager events are
    /// unsubscribed, the inbox unread observation is dropped and the timer is stopped. Token
    /// sources are disposed last; the work is synchronous.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed) { return ValueTask.CompletedTask; }
        _disposed = true;
        _lifetime.Cancel(); _selection?.Cancel();
        ResetSelectedFolderPreparation();
        ClearLocalSort();
        ClearNavigationViews();
        if (_manager is not null)
        {
            _manager.ConnectionsChanged -= ConnectionsChanged;
            _manager.RetentionChanged -= RetentionChanged;
            _manager.LocalHeadersChanged -= HeadersChanged;
            _manager.UserActionHeadersChanged -= UserActionHeadersChanged;
            _manager.PresentationChanged -= MailboxPresentationChanged;
            _manager.InboxUnreadObservationChanged -=
                InboxUnreadObservationChanged;
            _manager.ObserveMainInboxUnread(null);
        }
        if (_progress is not null) { _progress.Stop(); _progress.Tick -= ProgressTick; }
        if (_mainInboxFolder is not null)
        {
            _mainInboxFolder.PropertyChanged -= MainInboxUnreadChanged;
        }
        _selection?.Dispose(); _lifetime.Dispose(); return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Both mailbox Id and ConnectionId must match, so a reconnected mailbox with the same Id does
    /// not match; a null left never matches.
    /// </summary>
    private static bool SameConnection(ProviderMailbox? left, ProviderMailbox right) =>
        left?.Id == right.Id && left.ConnectionId == right.ConnectionId;
    /// <summary>
    /// Compares against the owner and folder of the published order, which can lag behind the
    /// current selection.
    /// </summary>
    private bool MatchesOrder(EmptyPreview preview) =>
        SameConnection(_orderOwner, preview.Review.Mailbox) &&
        _orderFolder == preview.Review.Folder;
    /// <summary>
    /// Pending means not yet accepted and aimed at the selected connection's current folder.
    /// </summary>
    public bool IsEmptyFolderPreviewPending => _emptyPreviews.Values.Any(
        p => p.AcceptedAtRevision is null &&
        SameConnection(_selected, p.Review.Mailbox) &&
        FolderPath == p.Review.Folder);
    /// <summary>
    /// Precomputes the filtered row list off the UI thread, only for orders above 500 rows; smaller
    /// orders are projected synchronously. The result is stored only if _unmaskedOrder is still the
    /// same list instance, since a republished order makes it stale.
    /// </summary>
    public async Task PrepareEmptyFolderPreviewAsync(FolderRemovalReview review)
    {
        var original = _unmaskedOrder;
        if (_disposed || original.Count <= 500 ||
            !SameConnection(_orderOwner, review.Mailbox) || _orderFolder != review.Folder ||
            review.PreviewScope is not { CanHideRows: true } scope)
        {
            return;
        }
        var prepared = await Task.Run(() =>
        {
            var remaining = new List<MailMessageItem>();
            var hid = false;
            foreach (var row in original)
            {
                // Hidden rows whose UID is not in the scope's UID set mark the prepared order as
                // having hidden absent rows.
                if (!scope.Hides(row.SourceUid, row.SourceEpoch)) { remaining.Add(row); }
                else if (!scope.Uids.Contains(row.SourceUid)) { hid = true; }
            }
            return new PreparedEmptyOrder(original, remaining, hid);
        });
        if (!_disposed && ReferenceEquals(original, _unmaskedOrder))
        {
            _preparedEmptyOrders.AddOrUpdate(review, prepared);
        }
    }
    /// <summary>
    /// Ignores non-EmptyFolder reviews, reviews without a scope, and reviews for the selected
    /// mailbox Id on a different connection. TryAdd keys on ReviewId, so a repeated begin for the
    /// same review does nothing and does not notify.
    /// </summary>
    public void BeginEmptyFolderPreview(FolderRemovalReview review)
    {
        if (_disposed || review.Action != MailMessageAction.EmptyFolder ||
            review.PreviewScope is not { } scope ||
            (_selected?.Id == review.Mailbox.Id &&
             !SameConnection(_selected, review.Mailbox))) { return; }
        var preview = new EmptyPreview(review, scope);
        if (!_emptyPreviews.TryAdd(review.ReviewId, preview)) { return; }
        if (MatchesOrder(preview) && scope.CanHideRows)
        {
            // The prepared list reflects only this scope, so it is used only when built from the
            // current unmasked order and no other unsettled preview also filters that order;
            // otherwise a full projection combines all scopes. Incrementing _projectionVersion
            // makes any in-flight async projection discard its result.
            if (_preparedEmptyOrders.TryGetValue(review, out var prepared) &&
                ReferenceEquals(prepared.Original, _unmaskedOrder) &&
                !_emptyPreviews.Values.Any(p => !ReferenceEquals(p, preview) &&
                    !p.RowsSettled && MatchesOrder(p)))
            {
                preview.HidAbsentRows = prepared.HidAbsentRows;
                _projectionVersion++;
                ((MailMessageBatchCollection)Messages).ReplaceWith(prepared.Remaining);
            }
            else { ProjectMessageOrder(); }
        }
        Notify();
    }
    public void RejectEmptyFolderPreview(FolderRemovalReview review)
    {
        // Nodes end their preview even after disposal, so counts are restored; re-projection then
        // brings hidden rows back.
        if (!_emptyPreviews.Remove(review.ReviewId, out var preview)) { return; }
        foreach (var node in preview.Nodes)
        { node.EndRemovalPreview(review.ReviewId); }
        if (_disposed) { return; }
        if (MatchesOrder(preview) && preview.Scope.CanHideRows)
        { ProjectMessageOrder(); }
        Notify();
    }
    /// <summary>
    /// Attaches active previews to presentation nodes that appeared after the preview began.
    /// Nodes.Add returning false skips nodes already tracked, so each node begins the preview once,
    /// with the listed plus incoming unread count.
    /// </summary>
    private void ApplyEmptyPreviewToNewNodes()
    {
        foreach (var preview in _emptyPreviews.Values)
        {
            if (preview.CountsSettled ||
                (_selected?.Id == preview.Review.Mailbox.Id &&
                 !SameConnection(_selected, preview.Review.Mailbox))) { continue; }
            foreach (var node in ReadPresentationNodes(
                preview.Review.Mailbox.Id, preview.Review.Folder))
            {
                if (preview.Nodes.Add(node))
                {
                    if (preview.Scope.UnreadObservation is { } observation &&
                        observation.Path == node.Path)
                    { node.ObserveUnread(observation); }
                    node.BeginRemovalPreview(preview.Review.ReviewId,
                        preview.Scope.ListedUnread + preview.Scope.IncomingUnread);
                }
            }
        }
    }
    /// <summary>
    /// Completes the count side of accepted previews once readRevision has reached their acceptance
    /// revision. ToArray allows removal while iterating. A folder missing from the list leaves the
    /// preview pending, and the preview is removed only once both rows and counts are settled.
    /// </summary>
    private void SettleEmptyPreviewCounts(
        ProviderMailbox mailbox, IReadOnlyList<ProviderFolder> folders, long readRevision)
    {
        foreach (var preview in _emptyPreviews.Values.ToArray())
        {
            if (preview.CountsSettled || preview.AcceptedAtRevision is not { } accepted ||
                readRevision < accepted ||
                !SameConnection(mailbox, preview.Review.Mailbox)) { continue; }
            var inertia = folders.FirstOrDefault(f => f.Path == preview.Review.Folder);
            if (inertia is null) { continue; }
            foreach (var node in preview.Nodes)
            {
                node.ObserveUnread(inertia);
                node.EndRemovalPreview(preview.Review.ReviewId);
            }
            preview.Nodes.Clear(); preview.CountsSettled = true;
            if (preview.RowsSettled) { _emptyPreviews.Remove(preview.Review.ReviewId); }
        }
    }
    /// <summary>
    /// folderChanged is computed before the owner and folder are overwritten. Accepted previews
    /// whose order no longer matches and that hid no absent rows are settled for rows, since the
    /// new order no longer needs their mask.
    /// </summary>
    internal void PublishMessageOrder(
        IReadOnlyList<MailMessageItem> rows, bool distinctView = false,
        long revision = -1)
    {
        var folderChanged = _orderOwner != _selected || _orderFolder != FolderPath;
        _orderOwner = _selected; _orderFolder = FolderPath;
        _unmaskedOrder = rows; _orderRevision = revision;
        foreach (var preview in _emptyPreviews.Values.ToArray())
        {
            if (preview.AcceptedAtRevision is not null && !MatchesOrder(preview) &&
                !preview.HidAbsentRows)
            {
                preview.RowsSettled = true;
                if (preview.CountsSettled)
                { _emptyPreviews.Remove(preview.Review.ReviewId); }
            }
        }
        ProjectMessageOrder(distinctView, folderChanged);
    }
    /// <summary>
    /// Each call takes a new version; results from older calls are dropped in ApplyProjection, as
    /// are results after the folder changed. Orders of 500 rows or fewer are filtered
    /// synchronously, larger ones on the thread pool.
    /// </summary>
    private void ProjectMessageOrder(bool distinctView = false,
        bool changedFolder = false)
    {
        var version = ++_projectionVersion;
        var rows = _unmaskedOrder; var collection = (MailMessageBatchCollection)Messages;
        if (_emptyPreviews.Count == 0) { collection.ReplaceWith(rows, distinctView); return; }
        var previews = _emptyPreviews.Values
            .Where(p => MatchesOrder(p) && p.Scope.CanHideRows).ToArray();
        var scopes = previews.Select(p => p.Scope).ToArray();
        var containedReviewedRows = new bool[scopes.Length];
        var containedAbsentRows = new bool[scopes.Length];
        if (scopes.Length == 0) { collection.ReplaceWith(rows, distinctView); return; }
        if (rows.Count <= 500)
        {
            ApplyProjection(BuildProjection());
            return;
        }
        // On a folder change the list is emptied at once so the previous folder's rows are not
        // shown while the background projection runs.
        if (changedFolder) { collection.ReplaceWith(Array.Empty<MailMessageItem>(), true); }
        // Fire-and-forget; BuildAsync applies its own result.
        _ = BuildAsync();
        async Task BuildAsync()
        {
            var list = await Task.Run(() => BuildProjection());
            ApplyProjection(list);
        }
        List<MailMessageItem> BuildProjection()
        {
            var list = new List<MailMessageItem>();
            foreach (var row in rows)
            {
                var isTarget = false;
                for (var i = 0; i < scopes.Length; i++)
                {
                    // The loop stops at the first scope that hides the row, so a row hidden by
                    // scopes 0 and 1 updates only scope 0's flags.
                    isTarget = scopes[i].Hides(row.SourceUid, row.SourceEpoch);
                    containedReviewedRows[i] |= isTarget;
                    // Records that a row whose UID is not listed in the scope was hidden, which
                    // marks the preview as having hidden rows outside its reviewed
                    // set.
                    containedAbsentRows[i] |= isTarget && !scopes[i].Uids.Contains(row.SourceUid);
                    if (isTarget) { break; }
                }
                if (!isTarget) { list.Add(row); }
            }
            return list;
        }
        void ApplyProjection(IReadOnlyList<MailMessageItem> list)
        {
            if (version != _projectionVersion || _orderFolder != FolderPath)
            { return; }
            collection.ReplaceWith(list, distinctView);
            // HidAbsentRows is written only when the projection is actually applied, so discarded
            // projections leave the flags unchanged.
            for (var i = 0; i < previews.Length; i++)
            { previews[i].HidAbsentRows = containedAbsentRows[i]; }
        }
    }
    public string? FolderRemovalStatus =>
        _selected is { } box ? _manager?.FolderRemovalStatus(box) : null;
    public FolderRemovalPresentation? SelectedFolderRemoval
    {
        get
        {
            if (_selected is null || _manager is null ||
                FolderPath is null) { return null; }
            // Without a settled local sort, a removal is offered only for folders that look like
            // deleted folders and have published rows, using the first row's epoch. It is shown
            // only when it is an empty-folder action needing attention, and it is always marked
            // incomplete.
            if (!IsLocallySorted || _localPreview)
            {
                if (!SameConnection(_orderOwner, _selected) ||
                    _orderFolder != FolderPath ||
                    _unmaskedOrder.Count == 0 ||
                    !MailFolderPresentation.LooksLikeDeletedFolder(FolderPath)) { return null; }
                var fallback = _manager.GetFolderRemovalPresentation(
                    _selected, FolderPath,
                    _unmaskedOrder[0].SourceEpoch);
                return fallback is not
                    { Action: MailMessageAction.EmptyFolder,
                      SyncState: FolderRemovalSyncState.NeedsAttention }
                    ? null : fallback with { Complete = false };
            }
            var capture = _sortIndex.Capture;
            var descriptor = _manager.GetFolderRemovalPresentation(
                _selected, capture.Folder, capture.UidValidity);
            // A completed removal is hidden once the capture or a preparation issue is newer than
            // its creation. Otherwise Complete requires both the descriptor and the capture to be
            // complete.
            return descriptor is null ||
                (descriptor.SyncState == FolderRemovalSyncState.Completed &&
                 (capture.CapturedAt > descriptor.CreatedAt ||
                  (_folderPreparationIssueAt > descriptor.CreatedAt))) ? null
                    : descriptor with
                      { Complete = descriptor.Complete && capture.Complete };
        }
    }
    /// <summary>
    /// The preparation issue is surfaced only if it arose after the shown removal was created.
    /// </summary>
    public string? SelectedFolderRemovalCheckIssue =>
        SelectedFolderRemoval is { } selected &&
        _folderPreparationIssueAt > selected.CreatedAt
            ? _folderPreparationIssue : null;
    public async Task<IFolderCommandSession?> FolderCommandsAsync(
        Guid mailboxId, string folder, CancellationToken token)
    {
        if (_disposed || _manager is null) { return null; }
        // Fast path for the selected mailbox and folder, which must be openable in the tree and
        // allow at least one folder action. A snapshot is passed only when the local sort index is
        // settled and not loading.
        if (_selected is { } selected && selected.Id == mailboxId &&
            FolderPath == folder &&
            Flatten(FolderTree)
                .Any(node => node.Path == folder && node.CanOpen) &&
            (_manager.CanActOnFolders(selected) ||
             _manager.CanQueueFolderRemoval(selected) ||
             _manager.CanDeleteFolder(selected)))
        {
            var snapshot = IsLocallySorted && !_localPreview && !IsLoading
                ? _sortIndex.Capture : null;
            return new FolderCommandSession(
                _manager, selected, folder, snapshot);
        }
        // Otherwise the mailbox and folder are looked up fresh, with the same capability and
        // openability checks and no snapshot.
        var candidates = await _manager.MailboxesAsync(token);
        var box = candidates.FirstOrDefault(b => b.Id == mailboxId);
        if (box is null || (!_manager.CanActOnFolders(box) &&
            !_manager.CanQueueFolderRemoval(box) &&
            !_manager.CanDeleteFolder(box))) { return null; }
        var folders = await _manager.FoldersAsync(box, token);
        if (!folders.Any(f => f.Path == folder && f.CanOpen)) { return null; }
        return new FolderCommandSession(_manager, box, folder, null);
    }

    public async Task RefreshAfterFolderRemovalAsync(
        Guid mailboxId, string folder, CancellationToken token,
        FolderRemovalAdmission? admission = null)
    {
        // ReconcileFolderRemovalAsync (.6) is the fuller form of this refresh: it settles the
        // empty-folder preview, the counts and the open list against the admission.
        await ReconcileFolderRemovalAsync(mailboxId, folder, admission, token);
    }

    public SelectedFolderDownloadCoverage? SelectedFolderCoverage { get; private set; }
    public MailboxDownloadCoverage? DownloadCoverage { get; private set; }

    /// <summary>
    /// Coverage and the per-folder membership keys are dropped together because
    /// UpdateSelectedFolderCoverage trusts a saved count only when both agree.
    /// </summary>
    private void ClearVerifiedDownloadCoverage()
    {
        DownloadCoverage = null;
        _checkedFolderMemberships.Clear();
        _coverageRequest++;
    }

    private void InvalidateChangedDownloadCoverage(
        string folder, long count, string? membershipKey = null)
    {
        // Acts only on fully complete coverage. It is cleared when the folder is missing, its
        // count differs, or a given membership key differs from the recorded one; for example, a
        // recorded 120 messages against a total of 121 clears it. A null key skips the key check.
        if (DownloadCoverage?.AllComplete != true) { return; }
        var checkedFolder = DownloadCoverage.Folders
            .FirstOrDefault(f => f.Path == folder);
        if (checkedFolder is null || checkedFolder.KnownMessages != count ||
            membershipKey is not null &&
            _checkedFolderMemberships.TryGetValue(folder, out var checkedMembership) &&
            checkedMembership != membershipKey)
        { ClearVerifiedDownloadCoverage(); }
    }

    private void ResetSelectedFolderPreparation()
    {
        // Cancels and disposes the preparation token source, then resets every preparation flag,
        // the issue and the selected coverage.
        _folderPreparation?.Cancel(); _folderPreparation?.Dispose(); _folderPreparation = null;
        _selectedFolderFirstPageTask = null; _publishingFirstFolderPage = false;
        _folderPreparationVersion++; _preparingSelectedFolder = false;
        _selectedExpectedMessages = null; _folderPreparationIssue = null;
        _folderPreparationIssueAt = null; SelectedFolderCoverage = null;
    }

    /// <summary>
    /// Defaults the snapshot to the sort index capture when locally sorted; total falls back to
    /// Messages.Count. The index is used for membership and saved counts only when the snapshot is
    /// its current capture. Coverage is presentable when complete, issue-free and matching any
    /// expected count; for example, 200 expected against 198 captured is not presentable.
    /// </summary>
    private void UpdateSelectedFolderCoverage(
        LocalFolderHeaderSnapshot? snapshot = null, int? savedCount = null,
        string? membershipKey = null)
    {
        if (_selected is null || FolderPath is not { } folder)
        {
            SelectedFolderCoverage = null;
            return;
        }
        snapshot ??= IsLocallySorted ? _sortIndex?.Capture : null;
        var total = snapshot?.TotalCount ?? Messages.Count;
        var localIndex = snapshot is not null && ReferenceEquals(_sortIndex?.Capture, snapshot)
            ? _sortIndex : null;
        membershipKey ??= localIndex?.MembershipKey;
        if (snapshot?.Complete == true) { InvalidateChangedDownloadCoverage(folder, total, membershipKey); }
        var presentable = snapshot?.Complete == true && _folderPreparationIssue is null &&
            (_selectedExpectedMessages is null || _selectedExpectedMessages == total);
        // Saved count precedence is the argument, then the index, then headers with a stored
        // message id, then zero.
        var saved = savedCount ?? localIndex?.SavedOriginalCount ??
            snapshot?.Headers.Count(item => item.StoredMessageId is not null) ?? 0;
        var checkedFolder = DownloadCoverage?.Folders.FirstOrDefault(f => f.Path == folder);
        // A verified coverage figure overrides it when the known count and membership key both
        // match; the checked cast throws on values beyond int range.
        if (snapshot is not null && checkedFolder is not null &&
            checkedFolder.KnownMessages == total &&
            _checkedFolderMemberships.TryGetValue(folder, out var checkedMembership) &&
            checkedMembership == membershipKey)
        { saved = checked((int)checkedFolder.SavedOriginals); }
        var name = Flatten(FolderTree).FirstOrDefault(f => f.Path == folder)?.Name ?? folder;
        SelectedFolderCoverage = new SelectedFolderDownloadCoverage(
            folder, name, total, saved,
            presentable ? total : _selectedExpectedMessages, presentable,
            snapshot?.Complete == true ? snapshot.CapturedAt : null,
            _preparingSelectedFolder, IsConnected, _folderPreparationIssue);
    }
}

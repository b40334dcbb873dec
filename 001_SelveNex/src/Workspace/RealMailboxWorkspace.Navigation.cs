/*
 * Reloads a mailbox's folders and messages in stages: it shows a still-current saved navigation
 * view at once, then fetches mailboxes and folders and picks a folder. Next it shows a preview of
 * up to 500 saved headers, and finally it builds a complete local sort index and shows its first
 * ordered page. After each await it checks both the cancellation token and Alive(generation), so a
 * newer selection stops this call before it touches visible state. The shared _navigating,
 * IsLoading and Status fields are reset in the finally block only while this call still owns the
 * current generation. The _sortBuild semaphore lets only one expensive index build run at a time.
 */
using SelveNex.Providers;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading;

namespace SelveNex.Workspace;

internal sealed partial class RealMailboxWorkspace
{
    /// <summary>
    /// Returns quietly when there is no manager, after disposal, or when the token is already
    /// cancelled.
    /// </summary>
    public async Task RefreshAsync(Guid id, string? preferredFolder, CancellationToken token)
    {
        if (_manager is null || _disposed || token.IsCancellationRequested) return;
        // Refreshing the mailbox that is already selected, with no folder requested, keeps the
        // current FolderPath so the user stays in that folder.
        if (_selected?.Id == id && preferredFolder is null) preferredFolder = FolderPath;
        // The token returned here is the one used for the awaits below. _generation is captured
        // right after it, and later compared by Alive and in finally to detect a superseding call.
        var cancel = StartSelection(token, false, false, true);
        var generation = _generation;
        _navigating = true;
        ResetSelectedFolderPreparation();
        // Holds a sort index until a view takes it over; finally disposes whatever is still held
        // here, so every hand-off sets this back to null.
        LocalFolderSortIndex? ownedBuild = null;
        var showedCachedMailbox = false;
        try
        {
            // Show the saved view of this mailbox immediately when one is still current.
            var navigationView = _navigationViews
                .FirstOrDefault(view => SameMailbox(view.Box, id));
            // A saved view older than the manager's HeaderRevision is stale, so it is dropped and
            // its index disposed. With navigationView now null, the folder choice below falls back
            // to preferredFolder alone.
            if (navigationView is not null && navigationView.Revision < _manager.HeaderRevision)
            {
                _navigationViews.Remove(navigationView);
                navigationView.Index?.Dispose();
                navigationView = null;
            }

            if (navigationView is not null)
            {
                _navigationViews.Remove(navigationView);
                ShowNavigationView(navigationView, false, null, true);
                // Once something is on screen, a later failure reports that saved messages are
                // still available instead of the metadata error.
                showedCachedMailbox = true;

                // A prior successful navigation already has the mailbox and preferred
                // folder.
                IsLoading = false;
                Notify();
            }

            var boxes = await _manager.MailboxesAsync(cancel);
            cancel.ThrowIfCancellationRequested();
            // Stops here when a newer navigation started during the await; the same check follows
            // every later await.
            if (!Alive(generation)) return;
            PruneNavigationViews(boxes);
            // An id missing from the fresh list raises "unknown_mailbox", which the general catch
            // turns into a status message. SingleOrDefault also throws if two mailboxes share the
            // id.
            var box = boxes.SingleOrDefault(value => value.Id == id)
                ?? throw new ProviderMailboxException("unknown_mailbox");
            var folders = await _manager.FoldersAsync(box, cancel);
            cancel.ThrowIfCancellationRequested();
            if (!Alive(generation)) return;
            var desired = preferredFolder ?? navigationView?.Folder;
            // Folder choice runs in this order: an exact path match on desired, then the first
            // openable root inbox, then any openable folder, else null. For example, a desired
            // "Archive" that no longer exists lands on the inbox.
            var folder = folders.FirstOrDefault(value => value.Path == desired)
                ?? folders.FirstOrDefault(value => value.CanOpen && MailFolderPresentation.IsRootInbox(value))
                ?? folders.FirstOrDefault(value => value.CanOpen);
            // Fast path: the saved view already matches this mailbox and the chosen folder.
            if (navigationView is not null
                && box == navigationView.Box
                && folder?.Path == navigationView.Folder)
            {
                // The saved view is already ordered for the current View/Sort choice.
                // Refresh only its nested-folder metadata.
                ApplyFolderInventory(folders);
                _navigating = false;
                // Since && binds tighter than ||, this re-sorts when the revision differs, or when
                // pagination is on and unread browsing changed since the view was saved. Otherwise
                // only the status text is refreshed.
                if (navigationView.Revision != _manager.HeaderRevision ||
                    PaginationEnabled && navigationView.UnreadBrowsing != _unreadBrowsing)
                {
                    await SortCoreAsync(
                        navigationView.Order ?? new MailFolderSort(MailFolderSortField.Received, true),
                        true, token);
                }
                else
                {
                    Status = SortSummary + (IsConnected ? " Connected." : " Offline · Saved local list available.");
                    Notify();
                }
                // Rechecks after the await that selection and folder are unchanged before starting
                // background folder preparation.
                if (!_disposed && _selected == box && FolderPath == navigationView.Folder)
                    StartSelectedFolderPreparation(box, navigationView.Folder);
                return;
            }

            // Stays null when no folder is openable. Otherwise it uses the stored per-folder
            // preference, or Received with the flag true.
            var sort = folder is null ? null : _sortPreferences.Load(box.Id, folder.Path)
                ?? new MailFolderSort(MailFolderSortField.Received, true);
            // Ordinal ordering keeps the sidebar order independent of culture.
            var sidebarFolders = folders.OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
            var tree = BuildTree(folders, box.Id);
            var revision = _manager.HeaderRevision;
            LocalFolderHeaderSnapshot? preview = null;
            IReadOnlyList<ProviderHeader> previewHeaders = Array.Empty<ProviderHeader>();
            var previewCurrent = folder is null;
            if (folder is not null)
            {
                // Makes up to three attempts to get a preview that is no older than the revision
                // read just before it. If HeaderRevision advances during all three, previewCurrent
                // stays false and the headers are discarded below.
                for (var previewAttempt = 0; previewAttempt < 3; previewAttempt++)
                {
                    revision = _manager.HeaderRevision;
                    preview = await _manager.LocalFolderPreviewAsync(
                        box, folder.Path, 500, cancel);
                    cancel.ThrowIfCancellationRequested();
                    if (!Alive(generation)) return;
                    previewHeaders = await Task.Run(() => preview!.Headers, cancel);
                    cancel.ThrowIfCancellationRequested();
                    if (!Alive(generation)) return;
                    if (revision >= _manager.HeaderRevision)
                    {
                        previewCurrent = true;
                        break;
                    }
                }
            }

            if (!previewCurrent) previewHeaders = Array.Empty<ProviderHeader>();
            // Existing rows are reused only when the same mailbox and folder are already
            // displayed. They are copied into a new dictionary so that _rows itself is not
            // modified.
            var rows = _selected == box && folder?.Path == FolderPath
                ? _rows.ToDictionary(item => item.Key, item => item.Value)
                : new Dictionary<string, (ProviderMailbox Box, ProviderHeader Header, MailMessageItem Item)>();
            var previewRows = PrepareSortedHeaders(box, previewHeaders, rows, cancel);
            // Picks the newest header as the anchor; headers without a received time rank as
            // long.MinValue, and equal times are decided by Uid.
            var anchor = previewHeaders.MaxBy(h => (h.ReceivedAt?.UtcTicks ?? long.MinValue, h.Uid));
            var initialView = new NavigationView(box, folder?.Path ?? "", sidebarFolders, tree, null, null,
                revision, sort, PaginationEnabled, 0,
                anchor is null ? null : HeaderRowId(box, anchor), false, null, null, _unreadBrowsing,
                previewHeaders.Count == 0
                    ? "Checking saved local messages…"
                    : $"{previewHeaders.Count:N0} saved messages ready · Preparing complete local order…",
                previewRows,
                previewHeaders.Select(header => previewRows[HeaderRowId(box, header)].Row).ToArray());
            // Starts loading the full local listing before the preview is shown, so that load
            // overlaps the UI update; it is awaited further down.
            Task<LocalFolderHeaderSnapshot>? localListingCapture = folder is null
                ? null
                : _manager.LocalFolderHeadersAsync(box, folder.Path, cancel);
            // The callback lets the view turn a batch of headers into message items through
            // PrepareNavigationHeadersAsync. Its generation parameter shadows the one captured
            // above.
            ShowNavigationView(initialView, true, localListingCapture is null
                ? null
                : async (headers, total, count, hasMore, generation) =>
                {
                    var preparedLocalHeaders = await PrepareNavigationHeadersAsync(
                        box,
                        headers,
                        total,
                        count,
                        hasMore,
                        generation,
                        cancel);
                    return preparedLocalHeaders.Rows.Values
                        .Select(value => value.Item)
                        .ToArray();
                }, false);
            showedCachedMailbox = true;
            IsLoading = false;
            Status = folder is null
                ? "This mailbox has no selectable saved folders."
                : previewCurrent
                    ? "Saved local messages · Preparing the complete folder…"
                    : "Applying recent mailbox changes · Preparing saved messages…";
            UpdateSelectedFolderCoverage(preview);
            Notify();
            // No openable folder: clears FolderPath and the preview flag and stops, leaving the
            // loading-state reset to finally.
            if (folder is null)
            {
                FolderPath = null;
                _localPreview = false;
                return;
            }

            LocalFolderHeaderSnapshot localListing = await localListingCapture!;

            // The complete saved-folder order can be expensive for very large folders.
            // Only one background build constructs the View/Sort order at a time.
            await _sortBuild.WaitAsync(cancel);
            try
            {
                ownedBuild = await Task.Run(() => new LocalFolderSortIndex(localListing), cancel);
            }
            finally
            {
                _sortBuild.Release();
            }

            cancel.ThrowIfCancellationRequested();
            if (!Alive(generation)) return;
            var index = ownedBuild;
            var existing = _rows.ToDictionary(item => item.Key, item => item.Value);
            var browseUnreadForSort = _unreadBrowsing;
            // The first page is paged only when pagination is on and unread browsing is off.
            var paginated = PaginationEnabled && !browseUnreadForSort;
            var firstPage = await Task.Run(() => PrepareCompleteOrderedPage(
                box, index, existing, sort, 0, PageSize, paginated, cancel), cancel);
            cancel.ThrowIfCancellationRequested();
            if (!Alive(generation)) return;

            // Hand the local build to the navigation view as its sorted cache, or
            // dispose it and sort again when headers changed in the meantime.
            if (revision < _manager.HeaderRevision)
            {
                // Headers changed during the build, so this index is disposed and SortCoreAsync
                // sorts again against current data.
                index.Dispose();
                ownedBuild = null;
                _navigating = false;
                await SortCoreAsync(
                    sort,
                    true, token);
                return;
            }

            // The view takes ownership of the index, so ownedBuild is cleared next to keep finally
            // from disposing it.
            ShowNavigationView(new NavigationView(box, folder.Path, sidebarFolders, tree, index, index.Capture,
                revision, sort, PaginationEnabled, firstPage.Offset,
                firstPage.Anchor, firstPage.HasMore, null, null, browseUnreadForSort, "",
                firstPage.Rows, firstPage.Page), false, null, false);
            ownedBuild = null;
            _localPreview = false;
            UpdateSortedPageStatus();
            _navigating = false;
            IsLoading = false;
            Notify();

            // Unread browsing was toggled while the index was built, so the folder is sorted again
            // for the new setting.
            if (PaginationEnabled && browseUnreadForSort != _unreadBrowsing)
            {
                await SortCoreAsync(
                    sort,
                    false, token, null, false, true);
            }

            StartSelectedFolderPreparation(box, folder.Path);
            // When the saved folder is empty, the call waits for the first-page preparation task
            // before returning.
            if (localListing.TotalCount == 0 && _selectedFolderFirstPageTask is { } build) await build;
        }
        catch (OperationCanceledException)
        {
            // Selection and application shutdown intentionally cancel both local fallback
            // and the following live synchronization. Those paths own their own UI state,
            // so unwinding here preserves the existing responsiveness and cancellation
            // behavior while avoiding a spurious "still checking" status.
        }
        catch (Exception error)
        {
            // When a stale navigation finishes raising from an older cancellation source,
            // it must not change the visible status. Keep the previously displayed mailbox
            // when its selection changed; the superseding navigation owns the visible status.
            if (Alive(generation))
            {
                // When something was already shown, the preparation-limit codes get their own
                // message and other errors promise a retry. Otherwise the metadata failure is
                // reported.
                Status = showedCachedMailbox
                    ? error is ProviderMailboxException { Code: "header_snapshot_limit" or "snapshot_limit" }
                        ? "Saved messages are available. Complete local ordering exceeded its preparation limit."
                        : "Saved messages are available. The complete local list could not refresh; synchronization will retry."
                    : "Saved folder metadata could not be opened. The previously displayed mailbox remains selected.";
                Notify();
            }
        }
        finally
        {
            // Disposes an index never handed to a view, for example after cancellation or an
            // error.
            ownedBuild?.Dispose();

            // A replacement selection clears this generation-owned flag while this
            // method may still be unwinding from its old token. Never overwrite the
            // visible mailbox, spinner, or scoped progress task from a stale finally.
            if (!_disposed && generation == _generation)
            {
                // Only the still-current generation clears the flags, notifies and queues
                // progress, so a stale call cannot overwrite a newer navigation's state.
                _navigating = false;
                IsLoading = false;
                Notify();
                QueueProgress();
            }
        }
    }
}

/*
 * Builds the mailbox folder tree from provider folder lists and loads header pages for the
 * selected folder, either live, from the local cache, or through local sorting. When headers are
 * reloaded, rows whose stable header fields are unchanged are reused, and pending local edits
 * (read marks, follow-up flags, folder reads) are laid over provider data until the provider's
 * header revision catches up. Opening a message loads its body under a per-row request number, so
 * a stale load cannot overwrite a newer one, and a display-driven read mark is applied
 * optimistically and rolled back if saving fails. Provider change events are posted to the
 * dispatcher and set dirty flags; `QueueProgress` starts `_progress` so those flags are handled
 * later.
 */
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using SelveNex.Providers;
using SelveNex.Reading;
using SelveNex.Ui;

namespace SelveNex.Workspace;

internal sealed partial class RealMailboxWorkspace : IRealMailboxWorkspace, IMailboxDataSource, IAsyncDisposable
{
    /// <summary>
    /// Nodes are keyed by ordinal path, and a folder whose `ParentPath` is empty or not in the list
    /// becomes a root. Duplicate paths make `ToDictionary` throw, and more than 5000 folders throws
    /// `folder_limit`. Children keep the order of the input list.
    /// </summary>
    internal static IReadOnlyList<MailboxFolderNode> BuildTree(IReadOnlyList<ProviderFolder> folders,
        Guid mailboxId = default)
    {
        if (folders.Count > 5000) throw new ProviderMailboxException("folder_limit");
        var byPath = folders.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var nodes = folders.ToDictionary(
            f => f.Path,
            f => new MailboxFolderNode(f.Path, SelveNex.Providers.MailFolderPresentation.Name(f), f.CanOpen,
                f.UnreadCount, mailboxId, f.UnreadObservedAt),
            StringComparer.Ordinal);
        var roots = new List<MailboxFolderNode>();
        foreach (var folder in folders)
        {
            // Walks up the parent chain to reject cycles and chains deeper than 64 parent links.
            // Example: A's parent is B and B's parent is A; from A, seen becomes {A}, then {A,B},
            // then adding A fails and `folder_cycle` is thrown.
            var ancestor = folder;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (ancestor.ParentPath is { Length: > 0 } parentPath && byPath.TryGetValue(parentPath, out var parent))
            {
                if (!seen.Add(ancestor.Path) || seen.Count > 64) throw new ProviderMailboxException("folder_cycle");
                ancestor = parent;
            }

            if (folder.ParentPath is { Length: > 0 } path && nodes.TryGetValue(path, out var owner))
                owner.Children.Add(nodes[folder.Path]);
            else roots.Add(nodes[folder.Path]);
        }

        // Only the root list is ordered here; the lookup lets `InboxFirst` see each root's
        // `ProviderFolder`.
        return SelveNex.Providers.MailFolderPresentation.InboxFirst(roots, node => byPath[node.Path]);
    }

    internal void ApplyFolderInventory(IReadOnlyList<ProviderFolder> folders)
    {
        // Sorting by ordinal path makes both comparisons below ignore the order in which the
        // provider listed folders.
        var next = folders.OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
        if (_folderInventory.AsSpan().SequenceEqual(next)) return;
        // Same paths, parents and `CanOpen` means only per-folder values such as unread counts
        // changed. The existing nodes are updated in place instead of rebuilding the tree. This
        // relies on every node in `FolderTree` having a path in the new inventory, which the
        // matching structure guarantees.
        if (_folderInventory.Length == next.Length && _folderInventory.Zip(next).All(pair =>
                pair.First.Path == pair.Second.Path &&
                pair.First.ParentPath == pair.Second.ParentPath &&
                pair.First.CanOpen == pair.Second.CanOpen))
        {
            var byPath = next.ToDictionary(f => f.Path, StringComparer.Ordinal);
            foreach (var node in Flatten(FolderTree)) node.ObserveUnread(byPath[node.Path]);
            _folderInventory = next;
            return;
        }
        _folderInventory = next;
        // A rebuilt tree has fresh nodes, so pending folder-read count adjustments must be applied
        // to them again.
        FolderTree = BuildTree(next, _selected?.Id ?? Guid.Empty);
        ApplyPendingFolderReadCounts();
    }

    public Task SelectFolderAsync(string path, CancellationToken token)
    {
        // Paths that are missing from the tree or cannot be opened are ignored silently.
        if (!Flatten(FolderTree).Any(f => f.Path == path && f.CanOpen)) return Task.CompletedTask;
        OpenSavedInboxNow();
        // A different folder in the selected mailbox goes through mailbox navigation; reselecting
        // the current folder just reloads its first page.
        if (FolderPath != path && _selected is { } selected)
            return NavigateMailboxAsync(selected.Id, path, token);
        FolderPath = path;
        return LoadPageAsync(false, token);
    }

    /// <summary>
    /// Lazy pre-order depth-first walk: each node is followed by all of its descendants.
    /// </summary>
    private static IEnumerable<MailboxFolderNode> Flatten(IEnumerable<MailboxFolderNode> nodes)
        => nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));

    public async Task LoadPageAsync(bool next, CancellationToken token)
    {
        if (_manager is null || _selected is not { } box || FolderPath is not { } folder || _disposed) return;
        var sort = Sort ?? _sortPreferences.Load(box.Id, folder);
        // Automatic sync or any sort (explicit or saved for this mailbox and folder) switches to
        // locally sorted loading. Without a sort, the default is Received with the flag set to
        // true.
        if (_manager.AutomaticSyncEnabled || sort is not null)
        {
            if (next && IsLocallySorted) LoadNextSortedPage(token);
            else
            {
                await SortCoreAsync(sort ?? new MailFolderSort(MailFolderSortField.Received, true), true, token);
                StartSelectedFolderPreparation(box, folder);
            }
            return;
        }
        if (IsLocallySorted)
        {
            if (next) LoadNextSortedPage(token);
            else
            {
                await SortCoreAsync(Sort, true, token);
                StartSelectedFolderPreparation(box, folder);
            }
            return;
        }
        // A next-page request after the last page does nothing, leaving status and loading state
        // untouched.
        if (next && !_hasMore) return;
        var cursor = next ? _next : null;
        var before = next ? _before : null;
        // `StartSelection` supplies the token for this load. The captured generation lets the
        // finally block tell whether a newer load has started since.
        var cancel = StartSelection(token);
        var generation = _generation;
        _hasMore = false;
        Status = $"Loading {box.Name} · {folder}…";
        try
        {
            IReadOnlyList<ProviderHeader> items;
            if (_manager.Connected(box))
            {
                // Live paging follows the provider cursor; `_before` is cleared so a later offline
                // load starts from the top of the cache.
                var page = await _manager.ReadPageAsync(box, folder, cursor, cancel);
                cancel.ThrowIfCancellationRequested();
                items = page.Items;
                _next = page.Next;
                _before = null;
                _hasMore = page.Next is not null;
                PageSummary = $"{items.Count} on this page · {page.ObservedCount:N0} reported by this folder";
            }
            else
            {
                items = await _manager.CachedPageAsync(box, folder, before, cancel);
                cancel.ThrowIfCancellationRequested();
                var last = items.LastOrDefault();
                _next = null;
                // The cache cursor is the last row's `UidValidity` and `Uid`, each padded to ten
                // digits. For example, 42 and 7 give "0000000042/0000000007".
                _before = last is null ? null
                    : last.UidValidity.ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + "/" +
                      last.Uid.ToString("D10", System.Globalization.CultureInfo.InvariantCulture);
                // A full page of 50 is taken to mean more may exist, so a folder holding exactly
                // 50 cached headers costs one extra empty load.
                _hasMore = items.Count == 50;
                PageSummary = $"{items.Count} saved headers on this page · Provider coverage unknown";
            }
            // A snapshot of the current rows is passed in so unchanged headers keep their existing
            // row objects.
            var prepared = PrepareSortedHeaders(box, items, _rows.ToDictionary(
                kvp => kvp.Key, kvp => (kvp.Value.Mailbox, kvp.Value.Header, kvp.Value.Row)), cancel);
            // The revision recorded here is what pending read and flag overlays are compared
            // against when rows are published.
            _sortRevision = _manager.HeaderRevision;
            PublishSortedHeaders(prepared,
                items.Select(h => prepared[HeaderRowId(box, h)].Row).ToArray(), _sortRevision);
            Status = IsConnected
                ? box.Name + " · " + folder + " · Connected. Displayed messages are marked read; originals are retained locally."
                : box.Name + " · " + folder + " · Offline. Retained originals can be read; reconnect to fetch uncached mail.";
        }
        catch (OperationCanceledException) { }
        catch
        {
            // A cancelled or superseded load stays silent, so it does not overwrite the status of
            // the load that replaced it.
            if (!cancel.IsCancellationRequested)
            {
                Status = "This page could not load. Refresh or reconnect; retained originals are preserved.";
                PageSummary = "Page unavailable · Not an empty-folder result";
            }
        }
        finally
        {
            // Only the newest load may clear `IsLoading`; an older load finishing late leaves the
            // newer one's state alone.
            if (!_disposed && generation == _generation)
            {
                IsLoading = false;
                Notify();
            }
        }
    }

    /// <summary>
    /// Appends rows to `_rows` without replacing them; a header whose id is already present makes
    /// the dictionary `Add` throw.
    /// </summary>
    private void PresentHeaders(ProviderMailbox box, IReadOnlyList<ProviderHeader> headers)
    {
        var rows = new MailMessageItem[headers.Count];
        for (var i = 0; i < headers.Count; i++)
        {
            var header = headers[i];
            var row = CreateHeaderRow(box, header);
            _rows.Add(row.Id, (box, header, row));
            rows[i] = row;
        }
        PublishMessageOrder(rows, true, _sortRevision);
    }

    private static MailMessageItem CreateHeaderRow(ProviderMailbox box, ProviderHeader h)
    {
        var id = HeaderRowId(box, h);
        var received = h.ReceivedAt?.ToLocalTime();
        // Local time shown as the abbreviated weekday plus the general short date/time, in the
        // current culture; a missing received time shows "Unknown".
        var date = received is { } value ? value.ToString("ddd") + " " + value.ToString("g") : "Unknown";
        var row = new MailMessageItem(h.Sender, h.Address, h.Subject, "", date,
            FormatSize(h.Size), box.Name, "", h.Unread, h.Flagged, false, null, id,
            received?.ToString("g") ?? "Unknown", h.Recipients, h.Cc,
            h.SentAt?.ToLocalTime().ToString("g"),
            box.Name,
            h.Folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "Inbox" : h.Folder,
            h.ReceivedAt)
        { SourceEpoch = h.UidValidity, SourceUid = h.Uid };
        row.SetReadingContent("", h.Recipients, null, null, false, false);
        return row;
    }

    /// <summary>
    /// The row id depends on the mailbox id, its connection id and the header's source id, so the
    /// same message under another connection gets a different id.
    /// </summary>
    private static string HeaderRowId(ProviderMailbox box, ProviderHeader h)
        => Convert.ToHexString(WorkMailEndpoint.HeaderIdentity(
            box.Id, box.ConnectionId, WorkMailEndpoint.SourceId(h)));

    private static PreparedHeaderRows PrepareSortedHeaders(
        ProviderMailbox box,
        IReadOnlyList<ProviderHeader> headers,
        Dictionary<string, (ProviderMailbox Mailbox, ProviderHeader Header, MailMessageItem Row)> prior,
        CancellationToken token)
    {
        var prepared = new PreparedHeaderRows();
        foreach (var header in headers)
        {
            token.ThrowIfCancellationRequested();
            var id = HeaderRowId(box, header);
            MailMessageItem row;
            // A prior row is reused only for the same mailbox and a header equal once
            // `StoredMessageId`, `Unread`, `Flagged`, `Cc` and `SentAt` are blanked. Those fields
            // are then updated on the reused row during publishing.
            if (prior.TryGetValue(id, out var previous) && previous.Mailbox == box &&
                previous.Header with
                {
                    StoredMessageId = null, Unread = false, Flagged = false, Cc = null, SentAt = null
                } == header with
                {
                    StoredMessageId = null, Unread = false, Flagged = false, Cc = null, SentAt = null
                })
                row = previous.Row;
            else row = CreateHeaderRow(box, header);
            prepared.Add(id, (box, header, row));
            // When no prior row matched, `previous` is the default tuple with a null `Row`, so the
            // first test is true and the `Header` fields are never read. An id is queued for the
            // presentation pass when its row is new, has an ended read-preview notification, or
            // one of the mutable fields differs.
            if (!ReferenceEquals(row, previous.Row) || row.HasEndedReadPreviewNotification ||
                previous.Header.Unread != header.Unread || previous.Header.Flagged != header.Flagged ||
                previous.Header.Cc != header.Cc || previous.Header.SentAt != header.SentAt)
                prepared.PresentationChanges.Add(id);
        }
        return prepared;
    }

    private void PublishSortedHeaders(
        Dictionary<string, (ProviderMailbox Mailbox, ProviderHeader Header, MailMessageItem Row)> prepared,
        IReadOnlyList<MailMessageItem> ordered, long revision, bool reordered = false)
    {
        _rows = prepared;
        if (prepared.Count == 0) { PublishMessageOrder(ordered, reordered, revision); return; }
        // Rows prepared by `PrepareSortedHeaders` carry only their changed ids; any other
        // dictionary has every row revisited.
        var presentation = prepared as PreparedHeaderRows is { } preparedRows
            ? preparedRows.PresentationChanges : prepared.Keys.ToHashSet(StringComparer.Ordinal);
        // Ids with outstanding local overlays are revisited on every publish so the overlay keeps
        // winning over provider data until it is resolved.
        foreach (var id in _followUpEdits.Keys)
            if (prepared.ContainsKey(id))
                presentation.Add(id);
        foreach (var id in _displayedReadRevisions.Keys)
            if (prepared.ContainsKey(id))
                presentation.Add(id);
        foreach (var id in _manualReadRevisions.Keys)
            if (prepared.ContainsKey(id))
                presentation.Add(id);
        foreach (var id in _pendingMessageReads.Keys)
            if (prepared.ContainsKey(id))
                presentation.Add(id);
        foreach (var read in _pendingFolderReads.Values)
            foreach (var id in read.Rows.Keys)
                if (prepared.ContainsKey(id))
                    presentation.Add(id);
        foreach (var id in presentation)
        {
            var selected = prepared[id];
            var header = selected.Header;
            header = ApplyPendingMessageRead(id, header, selected.Row, revision);
            // A displayed-read overlay forces the row to read until a publish at or after its
            // revision also reports it read. Example: a save finishing at revision 10 stores 10, a
            // publish at 9 still shows read, and a publish at 10 with `Unread` false drops the
            // entry. While the save is in flight the value is `long.MaxValue`, so the overlay
            // never expires during that time.
            if (_displayedReadRevisions.TryGetValue(id, out var displayed))
            {
                if (revision >= displayed && !header.Unread)
                    _displayedReadRevisions.Remove(id);
                else header = header with { Unread = false };
            }
            selected.Row.ApplyObservedUnread(header.Unread);
            ApplyFolderReadPresentation(id, selected.Mailbox, header, selected.Row);
            // A follow-up edit wins until the publish revision reaches the edit's revision; from
            // then on the provider's `Flagged` value is used, even if it differs.
            if (_followUpEdits.TryGetValue(id, out var edit))
            {
                if (revision >= edit.Revision) _followUpEdits.Remove(id);
                else header = header with { Flagged = edit.Value };
            }
            selected.Row.IsFlagged = header.Flagged;
            selected.Row.UpdateEnvelopeColumns(header.Cc,
                header.SentAt?.ToLocalTime().ToString("g"));
            // The overlaid header is stored so later comparisons and reuse checks see what is
            // actually displayed.
            if (header != selected.Header)
                _rows[id] = (selected.Mailbox, header, selected.Row);
        }
        // Clearing the change set stops these ids from being reprocessed if the same prepared
        // dictionary is published again.
        presentation.Clear();
        PublishMessageOrder(ordered, reordered, revision);
    }

    /// <summary>
    /// Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", and 1048576 gives "1.0 MB", with one
    /// decimal in the current culture.
    /// </summary>
    private static string FormatSize(uint bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024d:F1} KB";
        return $"{bytes / 1048576d:F1} MB";
    }

    public async Task OpenMessageAsync(MailMessageItem row, CancellationToken token)
    {
        // Stale row objects (replaced by a reload) are ignored. Switching to another row ends
        // suppression of the manual-unread row.
        if (_manager is null || !_rows.TryGetValue(row.Id, out var selected) || !ReferenceEquals(row, selected.Row)) return;
        if (!ReferenceEquals(_activeReadingRow, row)) _manualUnreadRow = null;
        _activeReadingRow = row;
        if (row.HasLoadedBody)
        {
            // An already loaded body without HTML is confirmed as read right away; HTML bodies are
            // not confirmed here.
            if (row.HtmlDocument is null) await ConfirmDisplayedAsync(row, token);
            return;
        }
        // Each open of a row gets a new request number; `IsCurrent` checks it so that only the
        // latest open of that row changes its content.
        var request = ++_nextBodyRequest;
        _bodyRequests[row.Id] = request;
        row.SetReadingContent("", selected.Header.Recipients, null, null, false, false);
        using var loading = CancellationTokenSource.CreateLinkedTokenSource(token);
        var loadingText = LoadingText();
        try
        {
            var message = await _manager.OpenMessageAsync(selected.Mailbox, selected.Header, token);
            token.ThrowIfCancellationRequested();
            // The loading note is stopped and awaited before real content is set, so it cannot
            // overwrite the body afterwards.
            loading.Cancel(); await loadingText;
            if (IsCurrent())
            {
                row.HasLoadedBody = true;
                row.SetReadingContent(message.Body, message.Recipients, message.AttachmentCount, message.Html,
                    true, false, message.Files);
                RememberDisplayedBody(row);
                if (message.Html is null) await ConfirmDisplayedAsync(row, token);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled load clears the placeholder only if no newer load for this row has
            // already filled it.
            if (IsCurrent() && !row.HasLoadedBody)
                row.SetReadingContent("", selected.Header.Recipients, null, null, false, false);
        }
        catch (ProviderMailboxException ex) when (ex.Code == "source_unavailable")
        {
            if (IsCurrent() && !token.IsCancellationRequested)
            {
                row.HasLoadedBody = false;
                row.SetReadingContent(
                    "The mail server could not supply this message's data. Other messages can still " +
                    "download. Its source identity is preserved; start another pass later to retry.",
                    selected.Header.Recipients, null, null, true, false);
            }
        }
        catch
        {
            if (IsCurrent() && !token.IsCancellationRequested)
            {
                row.HasLoadedBody = false;
                row.SetReadingContent("This original is not available, or could not be read safely. " +
                    "Try opening it again. Existing retained mail is preserved.", selected.Header.Recipients,
                    null, null, true, false);
            }
        }
        finally
        {
            // Cancelling again is harmless after success and stops the note on error paths. The
            // request entry is removed only if no newer open has replaced it.
            loading.Cancel(); await loadingText;
            if (_bodyRequests.TryGetValue(row.Id, out var current) && current == request)
                _bodyRequests.Remove(row.Id);
        }

        async Task LoadingText()
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(RuntimeEnvironment.OpenMessageLoadingNoteDelayMilliseconds), loading.Token);
                // The note appears only after the configured delay, and only while the load is
                // still pending and the row remains in the `Image` reading state.
                if (IsCurrent() && !row.HasLoadedBody && row.ReadingContentState == SelveNex.Workspace.ReadingContentState.Image)
                    row.SetReadingContent(SelveNex.Ui.ReaderText.OpenMessageLoading, selected.Header.Recipients, null, null, true, true);
            }
            catch (OperationCanceledException) { }
        }

        bool IsCurrent()
            => !_disposed && _bodyRequests.TryGetValue(row.Id, out var current) && current == request;
    }

    public Task MarkSelectedMessageReadAsync(MailMessageItem row)
    {
        // Skips rows already being marked, the row the user set to unread, stale row objects, and
        // rows outside the selected mailbox and folder.
        if (_disposed || _pendingMessageReads.ContainsKey(row.Id) ||
            ReferenceEquals(row, _manualUnreadRow) ||
            !_rows.TryGetValue(row.Id, out var selected) || !ReferenceEquals(row, selected.Row) ||
            selected.Mailbox != _selected || selected.Header.Folder != FolderPath)
            return Task.CompletedTask;
        return MarkDisplayedRowReadAsync(row, selected.Mailbox, selected.Header, true);
    }

    public async Task ConfirmDisplayedAsync(MailMessageItem row, CancellationToken token = default)
    {
        // Confirmation needs the active reading row with its body loaded and presented, so rows
        // that were only loaded are not marked read.
        if (token.IsCancellationRequested || _disposed || _pendingMessageReads.ContainsKey(row.Id) ||
            ReferenceEquals(row, _manualUnreadRow) || !ReferenceEquals(row, _activeReadingRow) ||
            !row.HasLoadedBody || !row.HasReadingPresentation ||
            !_rows.TryGetValue(row.Id, out var selected) || !ReferenceEquals(row, selected.Row))
            return;
        await MarkDisplayedRowReadAsync(row, selected.Mailbox, selected.Header);
    }

    private async Task MarkDisplayedRowReadAsync(
        MailMessageItem row, ProviderMailbox box, ProviderHeader header, bool selectedByUser = false)
    {
        // The read mark is applied before saving: the badge drops by one, the row turns read, and
        // the overlay is pinned at `long.MaxValue` while the save runs.
        if (!row.IsUnread || _manager is not { } manager) return;
        var folder = BeginMessageReadBadge(box.Id, header.Folder, -1);
        var operation = ++_displayedReadOperation;
        _displayedReadOperations[row.Id] = operation;
        row.IsUnread = false;
        _displayedReadRevisions[row.Id] = long.MaxValue;
        _rows[row.Id] = (box, header with { Unread = false }, row);
        UnreadPresentationChanged?.Invoke(row);
        try
        {
            if (selectedByUser) await manager.MarkSelectedMessageReadAsync(box, header);
            else await manager.MarkDisplayedReadAsync(box, header);
            // After success the overlay revision becomes the manager's header revision, so it ends
            // once a publish at or after that revision reports the message read.
            if (IsCurrent()) _displayedReadRevisions[row.Id] = manager.HeaderRevision;
        }
        catch
        {
            // Only the latest attempt for this row instance rolls back. It restores unread, adds
            // one back to the badge, and marks the stored header unread.
            if (IsCurrent())
            {
                _displayedReadRevisions.Remove(row.Id); row.IsUnread = true;
                UpdateMessageReadBadge(folder, [], 1);
                if (_rows.TryGetValue(row.Id, out var current) && ReferenceEquals(current.Row, row))
                {
                    _rows[row.Id] = (current.Mailbox, current.Header with { Unread = true }, row);
                    UnreadPresentationChanged?.Invoke(row);
                }
                Status = "Message displayed. Its read status could not be saved; please select it again to retry.";
                Notify();
            }
        }
        finally
        {
            // The operation entry is removed only if no newer attempt replaced it. The badge is
            // finished on every path, including failure.
            var active = _displayedReadOperations.GetValueOrDefault(row.Id) == operation;
            if (active) _displayedReadOperations.Remove(row.Id);
            await FinishMessageReadBadgeAsync(box, header.Folder, folder, manager);
        }

        bool IsCurrent()
            => _rows.TryGetValue(row.Id, out var current) && ReferenceEquals(current.Row, row) &&
               _displayedReadOperations.GetValueOrDefault(row.Id) == operation;
    }

    private void RememberDisplayedBody(MailMessageItem row)
    {
        // Loaded bodies are kept in first-in, first-out order, capped at 32 bodies or 16 MiB in
        // total. The oldest are emptied and must be reloaded on their next open. A single body
        // over 16 MiB evicts everything before it and then itself.
        _displayedBodies.Enqueue(row);
        _displayedBodyBytes += row.ReadingContentBytes;
        while (_displayedBodies.Count > 32 || _displayedBodyBytes > 16 * 1024 * 1024)
        {
            var expired = _displayedBodies.Dequeue();
            _displayedBodyBytes -= expired.ReadingContentBytes;
            expired.HasLoadedBody = false;
            expired.SetReadingContent("", "", null, null, false, false);
        }
    }

    private void RetentionChanged(object? sender, EventArgs e)
    {
        // The interlocked flag collapses a burst of events into one dispatcher post. The flag is
        // reset at the start of the callback, so an event arriving during it posts again.
        if (!_disposed && Interlocked.Exchange(ref _progressPosted, 1) == 0)
            _dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() =>
                {
                    Interlocked.Exchange(ref _progressPosted, 0);
                    _mailboxGroupsDirty = true; _mailboxGroupsRevision++; QueueProgress();
                }));
    }

    private void UserActionHeadersChanged(object? sender, EventArgs e)
    {
        if (_disposed) return;
        // Not coalesced, and posted at `DataBind` priority, which runs ahead of the `Background`
        // posts used by the other handlers. It records the header revision and requests an
        // explicit refresh.
        _dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
        {
            if (_disposed) return;
            _lastUserActionRevision = _manager?.HeaderRevision ?? _lastUserActionRevision;
            _headersDirty = _explicitRefreshPending = _mailboxGroupsDirty = true;
            QueueProgress();
        }));
    }

    private void HeadersChanged(object? sender, EventArgs e)
    {
        // Same coalescing as `RetentionChanged`, but it also marks headers dirty so the next
        // progress tick reloads them.
        if (!_disposed && Interlocked.Exchange(ref _headersPosted, 1) == 0)
            _dispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() =>
                {
                    Interlocked.Exchange(ref _headersPosted, 0);
                    _headersDirty = true; _mailboxGroupsDirty = true; _mailboxGroupsRevision++; QueueProgress();
                }));
    }

    private void QueueProgress()
    {
        // Does nothing after disposal, when `_progress` is null, or when it is already enabled.
        if (!_disposed && _progress is { IsEnabled: false }) _progress.Start();
    }
}

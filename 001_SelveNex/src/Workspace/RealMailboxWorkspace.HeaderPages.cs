/*
 * Builds the pages of folder header rows that the mailbox workspace shows, and applies the results
 * of folder read actions. Captures are trimmed to the UID range of an earlier preview. Page
 * builders sort the index and choose a 50-row page offset from the newest or newly arrived header.
 * They then prepare the rows and return the items, the offset and the ids of those headers. Read
 * results are dropped once superseded, and otherwise they set dirty flags and queue progress.
 */
using SelveNex.Providers;

namespace SelveNex.Workspace;

internal sealed partial class RealMailboxWorkspace : IRealMailboxWorkspace, IMailboxDataSource, IAsyncDisposable
{
    /// <summary>
    /// Trims a local capture to what the preview covered. For example, with preview UidNext 100,
    /// headers with UIDs 98, 99 and 100 keep only 98 and 99, and Complete becomes false because one
    /// was cut. A missing preview or changed UidValidity throws instead.
    /// </summary>
    private static async Task<LocalFolderHeaderSnapshot> CaptureWithinPreviewAsync(
        Task<LocalFolderHeaderSnapshot> localCapture,
        LocalFolderHeaderSnapshot? preview)
    {
        var capture = await localCapture;
        if (preview is null || capture.UidValidity != preview.UidValidity)
        {
            throw new ProviderMailboxException("rule_identity_conflict", null);
        }

        var headers = capture.Headers.Where(h => h.Uid < preview.UidNext).ToArray();
        return capture with
        {
            UidNext = preview.UidNext,
            Headers = Array.AsReadOnly(headers),
            Complete = capture.Complete && headers.Length == capture.Headers.Count,
        };
    }

    private (PreparedHeaderRows Rows, MailMessageItem[] Items, int Offset, string? NewestId, bool HasMore) PrepareNewestPage(
        ProviderMailbox box,
        LocalFolderSortIndex index,
        MailFolderSort sort,
        bool paginated,
        Dictionary<string, (ProviderMailbox, ProviderHeader, MailMessageItem)> existing,
        CancellationToken cancel)
    {
        var sorted = index.GetAll(sort);
        // A null ReceivedAt ranks below any date, and equal times are broken by the higher Uid.
        var newest = sorted.MaxBy(h => (h.ReceivedAt?.UtcTicks ?? long.MinValue, h.Uid));
        // Opens on the page holding the newest header: newest at sorted index 137 gives offset 137
        // / 50 * 50 = 100.
        var offset = PaginationEnabled && newest is not null && sort.Field == MailFolderSortField.Received
            ? sorted.ToList().IndexOf(newest) / 50 * 50
            : 0;
        // Without pagination every sorted header forms one page, so HasMore below is false.
        IReadOnlyList<ProviderHeader> page = paginated ? sorted.Skip(offset).Take(50).ToArray() : sorted;
        var rows = PrepareSortedHeaders(box, page, existing, cancel);
        return (
            rows,
            page.Select(h => rows[HeaderRowId(box, h)].Item3).ToArray(),
            offset,
            newest is null ? null : HeaderRowId(box, newest),
            paginated && offset + page.Count < sorted.Count);
    }

    private (PreparedHeaderRows Rows, MailMessageItem[] Items, int Offset, string? NewestId, MailTableArrival? Arrival) PrepareTablePage(
        ProviderMailbox box,
        LocalFolderSortIndex index,
        MailFolderSort sort,
        bool unread,
        bool paginated,
        bool refresh,
        bool restorePage,
        LocalFolderHeaderSnapshot? previous,
        Dictionary<string, (ProviderMailbox, ProviderHeader, MailMessageItem)> prior,
        CancellationToken cancel)
    {
        var sorted = index.GetAll(sort);
        var newest = -1;
        var arrival = -1;
        // UIDs at or above this floor count as new arrivals. A zero UidNext falls back to the
        // highest previous Uid plus one, or 1 when there were no headers. No previous capture, or
        // a changed UidValidity, gives 0, which turns arrival detection off.
        var arrivalFloor = (ulong)(previous is not null && previous.UidValidity == index.Capture.UidValidity
            ? previous.UidNext != 0u
                ? previous.UidNext
                : previous.Headers.Select(header => header.Uid).DefaultIfEmpty().Max() + 1L
            : 0L);

        // One pass finds both the newest header and the highest-Uid arrival that passes the unread
        // filter.
        for (var i = 0; i < sorted.Count; i++)
        {
            var header = sorted[i];
            if (newest < 0
                || (header.ReceivedAt?.UtcTicks ?? long.MinValue, header.Uid)
                    .CompareTo((sorted[newest].ReceivedAt?.UtcTicks ?? long.MinValue, sorted[newest].Uid)) > 0)
            {
                newest = i;
            }

            if (arrivalFloor > 0
                && header.Uid >= arrivalFloor
                && (!unread || header.Unread)
                && (arrival < 0 || header.Uid > sorted[arrival].Uid))
            {
                arrival = i;
            }
        }

        var offset = _sortOffset;
        if (paginated)
        {
            // An arrival wins the page. Otherwise a refresh or restore keeps the current offset,
            // clamped to the last page start: 120 headers clamp to 100, and none clamp to 0.
            offset = arrival >= 0
                ? arrival / 50 * 50
                : refresh || restorePage
                    ? Math.Min(offset, Math.Max(0, (sorted.Count - 1) / 50 * 50))
                    : newest < 0 || sort.Field != MailFolderSortField.Received ? 0 : newest / 50 * 50;
        }

        IReadOnlyList<ProviderHeader> page = paginated ? sorted.Skip(offset).Take(50).ToArray() : sorted;
        var rows = PrepareSortedHeaders(box, page, prior, cancel);
        return (
            rows,
            page.Select(h => rows[HeaderRowId(box, h)].Item3).ToArray(),
            offset,
            newest < 0 ? null : HeaderRowId(box, sorted[newest]),
            arrival < 0 ? null : new MailTableArrival(HeaderRowId(box, sorted[arrival]), arrival - (paginated ? offset : 0)));
    }

    /// <summary>
    /// Superseded is checked again after every await, so a newer read discards this result before
    /// it touches nodes or rows. Rows change only if they still show this read's preview.
    /// </summary>
    private async Task ApplyFolderReadResultAsync(
        PendingFolderRead pending,
        Guid mailbox,
        string folder,
        FolderActionResult result,
        CancellationToken token)
    {
        if (pending.Superseded) return;
        var mailboxes = await _manager.MailboxesAsync(token);
        var box = mailboxes.FirstOrDefault(b => b.Id == mailbox);
        if (pending.Superseded) return;

        if (box is not null)
        {
            var folders = await _manager.FoldersAsync(box, token);
            if (pending.Superseded) return;
            var current = folders.FirstOrDefault(f => f.Path == folder);
            if (current is not null)
            {
                foreach (var node in pending.Nodes) node.ObserveUnread(current);
            }

            var readStates = await _manager.LocalFolderReadStatesAsync(box, pending.Headers, token);
            if (pending.Superseded) return;
            foreach (var header in readStates)
            {
                if (pending.Rows.TryGetValue(HeaderRowId(box, header), out var row) && row.HasReadPreview(pending.Id))
                {
                    row.ApplyObservedUnread(header.Unread);
                }
            }
        }

        // This still runs when the mailbox is gone, so the read presentation always ends unless
        // superseded.
        EndFolderReadPresentation(pending, result.Succeeded);
        _headersDirty = true;
        _explicitRefreshPending = true;
        _mailboxGroupsDirty = true;
        QueueProgress();
    }

    /// <summary>
    /// Replacing Headers first lets record equality compare the other fields. The header lists are
    /// then compared element by element rather than by reference.
    /// </summary>
    private static bool SameCapture(LocalFolderHeaderSnapshot priorCapture, LocalFolderHeaderSnapshot snapshot)
        => (priorCapture with { Headers = snapshot.Headers }) == snapshot
            && priorCapture.Headers.SequenceEqual(snapshot.Headers);

    private bool StartupInboxCheckStillCurrent(ProviderMailbox box, string folder)
        => !_disposed && IsCheckingStartupInbox && !_navigating && _selected == box && FolderPath == folder;
}

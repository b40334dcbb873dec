using System.Globalization;
using Microsoft.Data.Sqlite;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

// Catalog members for the manager's actions, removal queue, follow-ups and receipts, over the same
// encrypted rows the other parts keep.
internal sealed partial class ProviderMailboxCatalog
{
    private const string ActionAttemptKind = "action-attempt-v1";
    private const string FolderFlagReceiptKind = "folder-flag-receipt-v1";
    private const string FollowUpKind = "follow-up-v1";
    private const string DatabaseSelectionKind = "database-selection-v1";

    // ---- Message actions ----

    /// <summary>The logged attempt of the last action on one message, or null.</summary>
    internal Task<ProviderActionAttempt?> ActionAttemptAsync(ProviderMailbox box, ProviderHeader header,
        CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        return Get<ProviderActionAttempt>(c, tx, ActionAttemptKind, Key(box.Id), HeaderKey(box, header));
    }, token, true);

    /// <summary>Saves an attempt under its message; a completed attempt leaves no record behind.</summary>
    internal Task SaveActionAttemptAsync(ProviderMailbox box, ProviderActionAttempt attempt,
        CancellationToken token) => Run(c =>
    {
        if (attempt.State is not ("Started" or "ServerApplied" or "Uncertain" or "Rejected" or "Completed"))
            throw new ProviderMailboxException("invalid_identity");
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, box);
        var key = HeaderKey(box, attempt.Header);
        var old = Get<ProviderActionAttempt>(c, tx, ActionAttemptKind, Key(box.Id), key);
        // Another operation on the same message may only replace a finished one.
        if (old is not null && old.Operation != attempt.Operation && old.State is "Started" or "ServerApplied" &&
            attempt.State != "Started")
            throw new ProviderMailboxException("action_conflict");
        if (attempt.State == "Completed") Delete(c, tx, ActionAttemptKind, Key(box.Id), key);
        else Put(c, tx, ActionAttemptKind, Key(box.Id), key, attempt);
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return true;
    }, token);

    /// <summary>Attempts the server applied whose local update has not finished.</summary>
    internal Task<IReadOnlyList<ProviderActionAttempt>> AppliedActionsAsync(ProviderMailbox box,
        CancellationToken token) => RunRead<IReadOnlyList<ProviderActionAttempt>>(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        return Range<ProviderActionAttempt>(c, tx, ActionAttemptKind, Key(box.Id), Key(box.ConnectionId) + "/")
            .Where(row => row.Value.State == "ServerApplied" && row.Value.Result is not null &&
                          HeaderKey(box, row.Value.Header) == row.Key)
            .Select(row => row.Value).ToArray();
    }, token);

    /// <summary>
    /// Records the local choice an applied action made: read state, flag, or the message leaving
    /// its folder (the header is dropped and its unread count leaves the folder).
    /// </summary>
    internal Task SaveExplicitActionAsync(ProviderMailbox box, ProviderHeader header, MailMessageAction action,
        string? destination, CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), key = HeaderKey(box, header);
        var now = DateTimeOffset.UtcNow;
        var current = Get<ProviderHeader>(c, tx, "header", owner, key) ?? header;
        var state = Get<ProviderExplicitState>(c, tx, "explicit-state-v1", owner, key) ??
            new ProviderExplicitState(current, null, null, false, "");
        switch (action)
        {
            case MailMessageAction.MarkRead or MailMessageAction.MarkUnread:
                bool unread = action == MailMessageAction.MarkUnread;
                if (current.Unread != unread) AdjustFolderUnread(c, tx, box, current.Folder, unread ? 1 : -1, current.UidValidity);
                Put(c, tx, "explicit-state-v1", owner, key, state with
                {
                    Unread = unread, AppliedAt = now, ServerConfirmed = true, LastObservedUnread = unread, LastReadObservedAt = now
                });
                if (Get<ProviderHeader>(c, tx, "header", owner, key) is { } stored)
                    Put(c, tx, "header", owner, key, stored with { Unread = unread });
                break;
            case MailMessageAction.Flag or MailMessageAction.Unflag:
                bool flagged = action == MailMessageAction.Flag;
                Put(c, tx, "explicit-state-v1", owner, key, state with
                {
                    Flagged = flagged, AppliedAt = now, ServerConfirmed = true, LastObservedFlagged = flagged, LastFlagObservedAt = now
                });
                if (Get<ProviderHeader>(c, tx, "header", owner, key) is { } flaggedHeader)
                    Put(c, tx, "header", owner, key, flaggedHeader with { Flagged = flagged });
                break;
            default:
                if (current.Unread) AdjustFolderUnread(c, tx, box, current.Folder, -1, current.UidValidity);
                Put(c, tx, "explicit-state-v1", owner, key, state with
                {
                    Removed = true, Destination = destination ?? "", AppliedAt = now, ServerConfirmed = true
                });
                Delete(c, tx, "header", owner, key);
                DropSnapshotUids(c, tx, box, current.Folder, current.UidValidity, [current.Uid]);
                break;
        }
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return true;
    }, token);

    /// <summary>Cached headers of one folder generation among the given UIDs, with local choices laid over.</summary>
    internal Task<IReadOnlyList<ProviderHeader>> KnownFolderActionHeadersAsync(ProviderMailbox box, string folder,
        uint epoch, uint[] uids, CancellationToken token) => RunRead(c =>
    {
        if (uids.Length > 2000) throw new ProviderMailboxException("invalid_page");
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), prefix = ExplicitScopePrefix(box, folder, epoch);
        var headers = new List<ProviderHeader>();
        foreach (var uid in uids)
            if (Get<ProviderHeader>(c, tx, "header", owner, prefix + uid.ToString("D10", CultureInfo.InvariantCulture)) is { } header)
                headers.Add(header);
        return ApplyExplicitStates(c, tx, box, folder, epoch, headers);
    }, token, true);

    // ---- Folder counts and whole-folder receipts ----

    /// <summary>Stores a folder's observed unread count (null when unknown) and when it was seen.</summary>
    internal Task SetFolderUnreadObservationAsync(ProviderMailbox box, string folder, int? unread,
        DateTimeOffset observedAt, CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), key = FolderKey(box, folder);
        var current = Get<ProviderFolder>(c, tx, "folder", owner, key) ?? throw new ProviderMailboxException("folder_missing");
        // An older observation never replaces a newer one.
        if (current.UnreadObservedAt is { } seen && seen > observedAt) return false;
        Put(c, tx, "folder", owner, key, current with
        {
            UnreadCount = unread, UnreadObservedAt = observedAt, Unread = unread ?? current.Unread
        });
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return true;
    }, token);

    internal Task SaveFolderFlagReceiptAsync(FolderFlagReceipt receipt, CancellationToken token) => Run(c =>
    {
        if (receipt.Operation == Guid.Empty || receipt.Uids.Length is < 1 or > 2000 || receipt.Epoch == 0 ||
            receipt.Uids.Any(uid => uid == 0 || uid >= receipt.Ceiling) || receipt.State != "ServerApplied")
            throw new ProviderMailboxException("invalid_identity");
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, receipt.Mailbox);
        Put(c, tx, FolderFlagReceiptKind, Key(receipt.Mailbox.Id), FolderReceiptKey(receipt), receipt);
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return true;
    }, token);

    internal Task<IReadOnlyList<FolderFlagReceipt>> PendingFolderFlagReceiptsAsync(ProviderMailbox box,
        CancellationToken token) => RunRead<IReadOnlyList<FolderFlagReceipt>>(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        return Range<FolderFlagReceipt>(c, tx, FolderFlagReceiptKind, Key(box.Id), Key(box.ConnectionId) + "/")
            .Select(row => row.Value.Mailbox == box && FolderReceiptKey(row.Value) == row.Key
                ? row.Value : throw new ProviderMailboxException("identity_conflict"))
            .OrderBy(receipt => receipt.StartedAt).ToArray();
    }, token);

    /// <summary>
    /// Lays an applied whole-folder read change over the cached headers it covers, then recounts
    /// the folder's unread messages from what changed. The receipt stays until it is completed.
    /// </summary>
    internal Task FinishFolderFlagReceiptAsync(FolderFlagReceipt receipt, CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        var box = receipt.Mailbox;
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), prefix = ExplicitScopePrefix(box, receipt.Folder, receipt.Epoch);
        if (Get<FolderFlagReceipt>(c, tx, FolderFlagReceiptKind, owner, FolderReceiptKey(receipt))?.State != "ServerApplied")
            throw new ProviderMailboxException("action_conflict");
        var now = DateTimeOffset.UtcNow;
        int delta = 0;
        foreach (var uid in receipt.Uids)
        {
            token.ThrowIfCancellationRequested();
            var key = prefix + uid.ToString("D10", CultureInfo.InvariantCulture);
            var header = Get<ProviderHeader>(c, tx, "header", owner, key);
            if (header is null) continue;
            if (header.Unread != receipt.Unread) delta += receipt.Unread ? 1 : -1;
            Put(c, tx, "header", owner, key, header with { Unread = receipt.Unread });
            if (Get<ProviderExplicitState>(c, tx, "explicit-state-v1", owner, key) is { } state)
                Put(c, tx, "explicit-state-v1", owner, key, state with
                {
                    Unread = null, LastObservedUnread = receipt.Unread, LastReadObservedAt = now
                });
        }
        AdjustFolderUnread(c, tx, box, receipt.Folder, delta, receipt.Epoch);
        tx.Commit();
        return true;
    }, token);

    /// <summary>
    /// The catalog side of an applied move or purge: the moved headers leave their folder. A
    /// queued chunk's bookkeeping follows when the receipt is completed.
    /// </summary>
    internal Task FinishFolderMoveReceiptAsync(FolderMoveReceipt receipt, CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        var box = receipt.Mailbox;
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), prefix = ExplicitScopePrefix(box, receipt.Folder, receipt.Epoch);
        if (Get<FolderMoveReceipt>(c, tx, "folder-move-receipt-v1", owner, MoveReceiptKey(receipt))?.State != "ServerApplied")
            throw new ProviderMailboxException("action_conflict");
        int unread = 0;
        foreach (var uid in receipt.Uids)
        {
            token.ThrowIfCancellationRequested();
            var key = prefix + uid.ToString("D10", CultureInfo.InvariantCulture);
            if (Get<ProviderHeader>(c, tx, "header", owner, key) is not { } header) continue;
            if (header.Unread && receipt.QueueOperation is null) unread++;
            Delete(c, tx, "header", owner, key);
            Delete(c, tx, "explicit-state-v1", owner, key);
        }
        DropSnapshotUids(c, tx, box, receipt.Folder, receipt.Epoch, receipt.Uids);
        AdjustFolderUnread(c, tx, box, receipt.Folder, -unread, receipt.Epoch);
        tx.Commit();
        return true;
    }, token);

    /// <summary>True when a whole-folder read change left the saved Trash count above what its headers hold.</summary>
    internal Task<bool> RepairSavedTrashUnreadAsync(ProviderMailbox box, string folder, CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), key = FolderKey(box, folder);
        if (Get<ProviderFolder>(c, tx, "folder", owner, key) is not { UnreadCount: int saved } current) return false;
        uint epoch = Get<uint>(c, tx, "folder-current-epoch", owner, key);
        if (epoch == 0 || Get<HeaderSnapshotManifest>(c, tx, SnapshotKind, owner, key) is null) return false;
        int counted = ApplyExplicitStates(c, tx, box, folder, epoch,
            Range<ProviderHeader>(c, tx, "header", owner, ExplicitScopePrefix(box, folder, epoch)).Select(r => r.Value))
            .Count(h => h.Unread);
        if (counted >= saved) return false;
        Put(c, tx, "folder", owner, key, current with { UnreadCount = counted });
        tx.Commit();
        return true;
    }, token);

    // ---- Queued folder removals ----

    /// <summary>The move receipt a queued chunk wrote, or null before the chunk started.</summary>
    internal Task<FolderMoveReceipt?> FolderRemovalReceiptAsync(FolderRemovalJob job, FolderRemovalChunk chunk,
        CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, job.Mailbox);
        var receipt = Get<FolderMoveReceipt>(c, tx, "folder-move-receipt-v1", Key(job.Mailbox.Id),
            Key(job.Mailbox.ConnectionId) + "/" + Key(chunk.Receipt));
        if (receipt is not null && (receipt.QueueOperation != job.Operation || receipt.QueueChunk != chunk.Index))
            throw new ProviderMailboxException("identity_conflict");
        return receipt;
    }, token);

    /// <summary>A job learns the Trash folder the server names; its unread credit moves with it.</summary>
    internal Task<FolderRemovalJob> ResolveRemovalDestinationAsync(FolderRemovalJob job, string destination,
        CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        var box = job.Mailbox;
        var current = RequireRemovalJob(c, tx, box, job.Operation);
        // An empty acts on the folder itself, which is the trash, and keeps no destination.
        if (current.Action == MailMessageAction.EmptyFolder && destination == current.Folder) return current;
        if (current.Action != MailMessageAction.Delete || string.IsNullOrWhiteSpace(destination) || destination == current.Folder)
            throw new ProviderMailboxException("destination_unavailable");
        if (current.DestinationUnreadApplied && current.Destination is { } old && old != destination)
        {
            AdjustFolderUnread(c, tx, box, old, -current.DestinationUnreadCount,
                Get<uint>(c, tx, "folder-current-epoch", Key(box.Id), FolderKey(box, old)));
            AdjustFolderUnread(c, tx, box, destination, current.DestinationUnreadCount,
                Get<uint>(c, tx, "folder-current-epoch", Key(box.Id), FolderKey(box, destination)));
        }
        var updated = current with { Destination = destination };
        Put(c, tx, RemovalJobs, Key(box.Id), RemovalKey(box, job.Operation), updated);
        BumpRemovalIndex(c, tx, box);
        tx.Commit();
        return updated;
    }, token);

    /// <summary>A chunk none of whose messages is still on the server completes without a server call.</summary>
    internal Task CompleteAbsentFolderRemovalChunkAsync(FolderRemovalJob job, FolderRemovalChunk chunk,
        CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        var box = job.Mailbox;
        var current = RequireRemovalJob(c, tx, box, job.Operation);
        if (current.NextChunk != chunk.Index) throw new ProviderMailboxException("action_conflict");
        var prefix = ExplicitScopePrefix(box, current.Folder, current.Epoch);
        var uids = ReadRemovalChunk(c, tx, current, chunk.Index).Uids;
        foreach (var uid in uids)
            Delete(c, tx, "header", Key(box.Id), prefix + uid.ToString("D10", CultureInfo.InvariantCulture));
        DropSnapshotUids(c, tx, box, current.Folder, current.Epoch, uids);
        int next = current.NextChunk + 1;
        Put(c, tx, RemovalJobs, Key(box.Id), RemovalKey(box, job.Operation), current with
        {
            NextChunk = next,
            State = next == current.Chunks && current.DeferredCount == 0 ? "Completed" : current.State == "Queued" ? "Working" : current.State
        });
        BumpRemovalIndex(c, tx, box);
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return true;
    }, token);

    /// <summary>Refuses a chunk whose messages an unresolved single-message action may already have moved.</summary>
    internal Task RequireNoUncertainQueuedOverlapAsync(FolderRemovalJob job, FolderRemovalChunk chunk,
        CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        var box = job.Mailbox;
        RequireProfile(c, tx, box);
        var prefix = ExplicitScopePrefix(box, job.Folder, job.Epoch);
        RequireNoIndividualMoveOverlap(c, tx, Key(box.Id),
            chunk.Uids.Select(uid => prefix + uid.ToString("D10", CultureInfo.InvariantCulture)).ToArray());
        return true;
    }, token);

    /// <summary>A receipt the server never acted on is dropped, so the chunk can start again.</summary>
    internal Task RetireNotStartedRemovalReceiptAsync(FolderMoveReceipt receipt, CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, receipt.Mailbox);
        string owner = Key(receipt.Mailbox.Id), key = MoveReceiptKey(receipt);
        if (Get<FolderMoveReceipt>(c, tx, "folder-move-receipt-v1", owner, key) is { State: "Rejected" })
            Delete(c, tx, "folder-move-receipt-v1", owner, key);
        tx.Commit();
        return true;
    }, token);

    internal Task<FolderRemovalJob> SetFolderRemovalStatusAsync(FolderRemovalJob job, string state, string? notice,
        CancellationToken token, bool? localApplied = null) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        var current = RequireRemovalJob(c, tx, job.Mailbox, job.Operation);
        // A finished job keeps its state.
        var updated = current.State == "Completed" ? current : current with
        {
            State = state,
            Notice = notice ?? current.Notice,
            LocalApplied = localApplied ?? current.LocalApplied
        };
        ValidateRemovalJob(updated, job.Mailbox, job.Operation);
        Put(c, tx, RemovalJobs, Key(job.Mailbox.Id), RemovalKey(job.Mailbox, job.Operation), updated);
        tx.Commit();
        return updated;
    }, token);

    /// <summary>The notice of the first job that waits for attention, or null when none blocks.</summary>
    internal Task<string?> FolderRemovalBlockerAsync(ProviderMailbox box, CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        return ReadRemovalJobs(c, tx, box).FirstOrDefault(job => job.State == "NeedsAttention")?.Notice;
    }, token);

    internal Task<bool> HasPendingFolderRemovalsAsync(ProviderMailbox box, CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        return ReadRemovalJobs(c, tx, box).Any(job => job.State is "Queued" or "Working");
    }, token);

    /// <summary>
    /// A deferred empty whose Trash the server reports empty in a new or same generation is done:
    /// the job completes once its own chunks are through.
    /// </summary>
    internal Task<bool> CompleteObservedDeferredEmptyAsync(FolderRemovalJob job, EmptyTrashObservation observed,
        CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        var box = job.Mailbox;
        var current = RequireRemovalJob(c, tx, box, job.Operation);
        if (!current.AwaitingUnmappedEmpty || observed.Folder != current.DeferredEmptyFolder) return false;
        var updated = current with
        {
            DeferredCount = 0, DeferredAttention = false, DeferredEmptyFolder = null, DeferredAt = null,
            ObservedMoveThrough = current.NextChunk,
            State = current.NextChunk == current.Chunks ? "Completed" : "Working",
            Notice = "Folder change saved · Mailbox updated."
        };
        Put(c, tx, RemovalJobs, Key(box.Id), RemovalKey(box, job.Operation), updated);
        BumpRemovalIndex(c, tx, box);
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return true;
    }, token);

    /// <summary>Hides one slice of a queued chunk locally: its headers are marked removed toward the destination.</summary>
    internal Task MaterializeFolderRemovalChunkAsync(FolderRemovalJob job, FolderRemovalChunk part, string destination,
        CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        var box = job.Mailbox;
        RequireRemovalJob(c, tx, box, job.Operation);
        string owner = Key(box.Id), prefix = ExplicitScopePrefix(box, job.Folder, job.Epoch);
        var now = DateTimeOffset.UtcNow;
        foreach (var uid in part.Uids)
        {
            var key = prefix + uid.ToString("D10", CultureInfo.InvariantCulture);
            if (Get<ProviderHeader>(c, tx, "header", owner, key) is not { } header) continue;
            var state = Get<ProviderExplicitState>(c, tx, "explicit-state-v1", owner, key) ??
                new ProviderExplicitState(header, null, null, false, "");
            Put(c, tx, "explicit-state-v1", owner, key, state with { Removed = true, Destination = destination, AppliedAt = now });
        }
        token.ThrowIfCancellationRequested();
        tx.Commit();
        return true;
    }, token);

    // ---- Database archive selection ----

    /// <summary>The mailbox's saved archive selection; null for a mailbox never chosen.</summary>
    internal Task<MailboxDatabaseSelection?> DatabaseSelectionAsync(ProviderMailbox box, CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        return Get<MailboxDatabaseSelection>(c, tx, DatabaseSelectionKind, Key(box.Id), Key(box.ConnectionId));
    }, token);

    /// <summary>Replaces the selection only while the saved one is still the one the caller read.</summary>
    internal Task SaveDatabaseSelectionAsync(ProviderMailbox box, MailboxDatabaseSelection? expected,
        MailboxDatabaseSelection selected, CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        RequireActiveProfile(c, tx, box);
        var current = Get<MailboxDatabaseSelection>(c, tx, DatabaseSelectionKind, Key(box.Id), Key(box.ConnectionId));
        if (current is null ? expected is not null : !current.SameAs(expected))
            throw new ProviderMailboxException("selection_changed");
        Put(c, tx, DatabaseSelectionKind, Key(box.Id), Key(box.ConnectionId), selected with
        {
            Folders = selected.Folders?.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()
        });
        tx.Commit();
        return true;
    }, token);

    // ---- Search ----

    internal Task<SearchFolderCheckpoint> SearchFolderCheckpointAsync(ProviderMailbox box, string folder,
        CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        return Get<SearchFolderCheckpoint>(c, tx, SearchFolderCheckpointKind, Key(box.Id), FolderKey(box, folder)) ??
            new SearchFolderCheckpoint(0, 0, 0);
    }, token);

    /// <summary>One page of a folder's cached headers that match the request, newest first.</summary>
    internal Task<HeaderSearchBatch> SearchHeadersAsync(ProviderMailbox box, string folder, RetainedSearchRequest request,
        string? beforeKey, CancellationToken token, IndexSearchScope? indexed = null, int window = 50) =>
        RunRead(c => new HeaderSearchPass
        {
            request = request, catalog = this, box = box, folder = folder, beforeKey = beforeKey!,
            indexed = indexed!, window = window, token = token
        }.Search(c), token, true);

    // ---- Follow-up flags ----

    /// <summary>Queues a follow-up flag change and shows it locally at once.</summary>
    internal Task QueueFollowUpAsync(ProviderMailbox box, ProviderHeader header, bool flagged,
        CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        RequireActiveProfile(c, tx, box);
        string owner = Key(box.Id), key = HeaderKey(box, header);
        var current = Get<ProviderHeader>(c, tx, "header", owner, key) ?? throw new ProviderMailboxException("not_cached");
        var queued = Get<FollowUpJob>(c, tx, FollowUpKind, owner, key);
        Put(c, tx, FollowUpKind, owner, key, new FollowUpJob(Guid.NewGuid(), current, flagged, queued?.Prior ?? current.Flagged));
        var state = Get<ProviderExplicitState>(c, tx, "explicit-state-v1", owner, key) ??
            new ProviderExplicitState(current, null, null, false, "");
        Put(c, tx, "explicit-state-v1", owner, key, state with { Flagged = flagged, AppliedAt = DateTimeOffset.UtcNow });
        tx.Commit();
        return true;
    }, token);

    internal Task<IReadOnlyList<FollowUpJob>> FollowUpsAsync(ProviderMailbox box, CancellationToken token) =>
        RunRead<IReadOnlyList<FollowUpJob>>(c =>
        {
            using var tx = c.BeginTransaction(true);
            RequireProfile(c, tx, box);
            return Range<FollowUpJob>(c, tx, FollowUpKind, Key(box.Id), Key(box.ConnectionId) + "/")
                .Select(row => row.Value).ToArray();
        }, token);

    /// <summary>Marks a follow-up job as sent, so a crash after this point is known to be uncertain.</summary>
    internal Task<FollowUpJob> FollowUpAttemptAsync(ProviderMailbox box, FollowUpJob job, CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), key = HeaderKey(box, job.Header);
        if (Get<FollowUpJob>(c, tx, FollowUpKind, owner, key)?.Intent != job.Intent)
            throw new ProviderMailboxException("action_conflict");
        var sent = job with { DispatchedAt = DateTimeOffset.UtcNow };
        Put(c, tx, FollowUpKind, owner, key, sent);
        tx.Commit();
        return sent;
    }, token);

    /// <summary>
    /// Ends a follow-up job: when the server applied it, the flag becomes the observed state;
    /// otherwise the local choice falls back to the flag before the job. A newer job for the same
    /// message stays.
    /// </summary>
    internal Task FollowUpFinishedAsync(ProviderMailbox box, FollowUpJob job, bool applied, CancellationToken token) => Run(c =>
    {
        using var tx = c.BeginTransaction();
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), key = HeaderKey(box, job.Header);
        if (Get<FollowUpJob>(c, tx, FollowUpKind, owner, key)?.Intent != job.Intent) return false;
        Delete(c, tx, FollowUpKind, owner, key);
        var now = DateTimeOffset.UtcNow;
        bool flagged = applied ? job.Desired : job.Prior;
        if (Get<ProviderExplicitState>(c, tx, "explicit-state-v1", owner, key) is { } state)
            Put(c, tx, "explicit-state-v1", owner, key, state with
            {
                Flagged = null, LastObservedFlagged = flagged, LastFlagObservedAt = now
            });
        if (Get<ProviderHeader>(c, tx, "header", owner, key) is { } header)
            Put(c, tx, "header", owner, key, header with { Flagged = flagged });
        tx.Commit();
        return true;
    }, token);

    // ---- Search index source ----

    /// <summary>
    /// One page of the header stream for the search index. The initial pass walks the saved
    /// headers newest row first from the boundary (positions are row ids, as the uncovered bound
    /// of a header search expects); later passes follow search_header_changes after it. A change
    /// whose header is gone is returned as removed; the folder-wide '#visibility' row only moves
    /// the cursor.
    /// </summary>
    internal Task<IndexSourcePage> ReadSearchIndexHeadersAsync(ProviderMailbox box, bool initial, long boundary,
        int limit, CancellationToken token) => RunRead(c =>
    {
        using var tx = c.BeginTransaction(true);
        RequireProfile(c, tx, box);
        string owner = Key(box.Id), prefix = Key(box.ConnectionId) + "/";
        using var command = Command(c, tx, initial
            ? "SELECT rowid,item_key,protected_value FROM provider_items WHERE kind='header' AND owner=$o AND rowid<=$b ORDER BY rowid DESC LIMIT $l;"
            : "SELECT j.sequence,j.item_key,h.protected_value FROM search_header_changes j LEFT JOIN provider_items h ON h.kind='header' AND h.owner=j.owner AND h.item_key=j.item_key WHERE j.owner=$o AND j.sequence>$b ORDER BY j.sequence LIMIT $l;",
            new (string, object)[] { ("$o", owner), ("$b", boundary), ("$l", limit + 1) });
        using var reader = command.ExecuteReader();
        var documents = new List<LocalIndexDocument>();
        var removed = new List<string>();
        long first = 0, last = boundary;
        int rows = 0;
        bool more = false;
        while (reader.Read())
        {
            token.ThrowIfCancellationRequested();
            if (rows == limit) { more = true; break; }
            last = reader.GetInt64(0);
            if (rows++ == 0) first = last;
            string key = reader.GetString(1);
            if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            if (reader.IsDBNull(2)) { removed.Add(key); continue; }
            var header = Decode<ProviderHeader>((byte[])reader.GetValue(2), "header", owner, key);
            documents.Add(new LocalIndexDocument(key, LocalSearchDocument.FromHeader(header, box).ToIndexFields(), false));
        }
        return new IndexSourcePage(documents, removed, last, more, rows, first);
    }, token, false);
}

/*
 * Runs the removal side of a provider mailbox: it prepares reviewed plans to move messages to
 * trash or to empty a trash folder, admits them when queued, tracks how removal jobs are shown,
 * and finishes folder-move receipts by deleting local copies. Plans live in `_removalReviews`
 * under `_removalReviewsLock` for 30 minutes. A plan must be prepared with
 * `PrepareFolderRemovalAsync` and later passed, as the same instance, to
 * `QueueFolderRemovalAsync`. Job display state is kept in `_removalPresentation` and
 * `_incomingEmptyPresentation` under `_removalViewLock`. Concurrent dictionaries track which
 * mailboxes need receipt recovery and the notice text for each mailbox.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Channels;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    /// <summary>
    /// Marks the receipt finished in the catalog, then maps each moved header to its local original
    /// id through the store's source states, and applies a folder delete tagged with the receipt's
    /// operation id. Completion is recorded only after every local delete batch has succeeded. If a
    /// batch fails, the exception propagates before `CompleteFolderMoveReceiptAsync` runs.
    /// </summary>
    private async Task FinishFolderMoveReceiptCoreAsync(FolderMoveReceipt receipt)
    {
        await _catalog.FinishFolderMoveReceiptAsync(receipt, _lifetime.Token).ConfigureAwait(false);
        var known = await _catalog.KnownFolderMoveHeadersAsync(receipt, _lifetime.Token).ConfigureAwait(false);
        if (known.Count > 0)
        {
            var store = await StoreAsync(receipt.Mailbox).ConfigureAwait(false);
            // A set, because headers in different lookup batches can resolve to the same original
            // id, and each id should be deleted once.
            var ids = new HashSet<Guid>();
            // Batches of 500 bound each store call; for example, 1,200 headers give lookups of
            // 500, 500 and 200.
            foreach (var group in known.Chunk(500))
            {
                var states = await store.SearchSourceStatesAsync(
                    receipt.Mailbox.Id,
                    WorkMailEndpoint.SourceNamespace(receipt.Mailbox),
                    group.Select(WorkMailEndpoint.SourceId).ToArray(),
                    _lifetime.Token).ConfigureAwait(false);
                foreach (var state in states.Values)
                    ids.Add(state.OriginalId);
            }
            foreach (var group in ids.Chunk(500))
                await store.ApplyFolderDeleteAsync(receipt.Mailbox.Id, group, receipt.Operation, _lifetime.Token).ConfigureAwait(false);
        }
        await _catalog.CompleteFolderMoveReceiptAsync(receipt, _lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips the catalog entirely when not forced, no recovery is flagged and the mailbox was
    /// already checked. On success the mailbox is marked checked and its flag cleared. On any
    /// failure both flags flip, so the next call retries, and the exception is rethrown.
    /// </summary>
    private async Task RecoverFolderMoveReceiptsCoreAsync(ProviderMailbox box, bool force = false)
    {
        if (!force && !_folderMoveRecoveryNeeded.ContainsKey(box.Id) && _folderMovesChecked.ContainsKey(box.Id))
            return;
        try
        {
            foreach (var receipt in await _catalog.PendingFolderMoveReceiptsAsync(box, _lifetime.Token).ConfigureAwait(false))
                await FinishFolderMoveReceiptCoreAsync(receipt).ConfigureAwait(false);
            _folderMovesChecked[box.Id] = 0;
            _folderMoveRecoveryNeeded.TryRemove(box.Id, out _);
        }
        catch
        {
            _folderMovesChecked.TryRemove(box.Id, out _);
            _folderMoveRecoveryNeeded[box.Id] = 0;
            throw;
        }
    }

    /// <summary>
    /// Asks the catalog which of the saved headers count as removed. It keeps only the saved pairs
    /// whose source id matches one of those, and deletes their distinct local ids under a fresh
    /// operation id. An empty catalog answer returns before the store is opened.
    /// </summary>
    private async Task ApplyCapturedRemovalAsync(
        ProviderMailbox box,
        IReadOnlyList<(ProviderHeader Header, Guid Id)> saved)
    {
        var stable = await _catalog.RemovedCaptureHeadersAsync(box, saved.Select(pair => pair.Header).ToArray(), _lifetime.Token).ConfigureAwait(false);
        if (stable.Count == 0) return;
        // Source ids are compared ordinally, so case differences keep headers distinct.
        var keys = stable.Select(WorkMailEndpoint.SourceId).ToHashSet(StringComparer.Ordinal);
        var ids = saved.Where(pair => keys.Contains(WorkMailEndpoint.SourceId(pair.Header))).Select(pair => pair.Id).Distinct().ToArray();
        var store = await StoreAsync(box).ConfigureAwait(false);
        var operation = Guid.NewGuid();
        foreach (var group in ids.Chunk(500))
            await store.ApplyFolderDeleteAsync(box.Id, group, operation, _lifetime.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the status shown for one folder and epoch. Deferred empty jobs aimed at this folder
    /// are keyed without an epoch, and when any exist they take precedence and are merged with this
    /// epoch's unfinished jobs. Otherwise only this epoch's jobs are used, and null is returned
    /// when there are none.
    /// </summary>
    internal FolderRemovalPresentation? GetFolderRemovalPresentation(ProviderMailbox box, string folder, uint epoch)
    {
        lock (_removalViewLock)
        {
            _removalPresentation.TryGetValue((box.Id, box.ConnectionId, folder, epoch), out var owned);
            _incomingEmptyPresentation.TryGetValue((box.Id, box.ConnectionId, folder), out var incoming);
            var attached = owned?.Values.Where(job => job.State != "Completed").ToArray() ?? [];
            if (incoming?.Count > 0)
            {
                // Example: two deferred jobs holding 3 and 2 messages plus attached jobs counting
                // 10 give a total of 15 and an incoming count of 5.
                var incomingCount = incoming.Values.Sum(job => job.DeferredCount);
                // Attention is raised by any deferred job flagged for attention or in that state,
                // and also by any attached job that needs attention.
                var incomingAttention = incoming.Values.Any(job => job.DeferredAttention || job.State == "NeedsAttention")
                    || attached.Any(job => job.State == "NeedsAttention");
                var noticeText = incomingAttention
                    ? "Mail could not verify every move. Check this folder for remaining messages before emptying it again."
                    : "The request is saved. Mail will finish emptying these messages as their moves are confirmed.";
                return new(
                    box.Id,
                    box.ConnectionId,
                    folder,
                    epoch,
                    incomingCount + attached.Sum(job => job.Count),
                    false,
                    incomingAttention ? FolderRemovalSyncState.NeedsAttention : FolderRemovalSyncState.Queued,
                    MailMessageAction.EmptyFolder,
                    noticeText,
                    incoming.Values.Max(job => job.DeferredAt ?? job.CreatedAt),
                    incomingCount);
            }
            if (owned is null || owned.Count == 0) return null;
            // When every job for this epoch is Completed, only the newest one is presented, so the
            // last result stays visible.
            var selected = attached.Length > 0 ? attached : [owned.Values.MaxBy(job => job.CreatedAt)!];
            // Picks the job whose state drives the display: NeedsAttention over Working over
            // Queued over anything else, with newer jobs winning ties. For example, an older
            // Working job beats a newer Queued one.
            var focus = selected
                .OrderByDescending(job => job.State == "NeedsAttention" ? 3
                    : job.State == "Working" ? 2
                    : job.State == "Queued" ? 1
                    : 0)
                .ThenByDescending(job => job.CreatedAt)
                .First();
            // Completeness holds only if every selected job is complete or is a single-message
            // delete. `Enum.Parse` expects the focus job's state string to name a
            // `FolderRemovalSyncState` member.
            return new(
                box.Id,
                box.ConnectionId,
                folder,
                epoch,
                selected.Sum(job => job.Count),
                selected.All(job => job.Complete || job.SingleMessage),
                Enum.Parse<FolderRemovalSyncState>(focus.State),
                focus.Action,
                focus.Notice,
                selected.Max(job => job.CreatedAt));
        }
    }

    private bool RememberFolderRemoval(FolderRemovalJob job)
    {
        lock (_removalViewLock) return RememberFolderRemovalLocked(job);
    }

    /// <summary>
    /// Caller must hold `_removalViewLock`. Returns true only when the stored view actually
    /// changed. Updates are ignored when their deferred revision or next chunk is lower than the
    /// current one; for example, current chunk 4 and incoming chunk 3 is rejected. They are also
    /// ignored when they would move a Completed job back to another state at the same revision.
    /// </summary>
    private bool RememberFolderRemovalLocked(FolderRemovalJob job)
    {
        var key = (job.Mailbox.Id, job.Mailbox.ConnectionId, job.Folder, job.Epoch);
        if (!_removalPresentation.TryGetValue(key, out var byOperation))
            _removalPresentation.Add(key, byOperation = new());
        if (byOperation.TryGetValue(job.Operation, out var current))
        {
            if (job.DeferredRevision < current.DeferredRevision
                || job.NextChunk < current.NextChunk
                || (job.DeferredRevision == current.DeferredRevision
                    && current.State == "Completed"
                    && job.State != "Completed"))
            {
                return false;
            }
            // An update that changes none of state, notice, chunk or revision is dropped, so no
            // retention notification is raised.
            if (current.State == job.State && current.Notice == job.Notice
                && current.NextChunk == job.NextChunk
                && current.DeferredRevision == job.DeferredRevision)
            {
                return false;
            }
            // When the deferred target folder changes, or the deferred count falls to zero, the
            // job is unlinked from its old incoming entry, and an emptied entry is removed.
            if (current.DeferredEmptyFolder is { } previousEmpty
                && (job.DeferredCount == 0 || previousEmpty != job.DeferredEmptyFolder))
            {
                var incomingKey = (job.Mailbox.Id, job.Mailbox.ConnectionId, previousEmpty);
                if (_incomingEmptyPresentation.TryGetValue(incomingKey, out var incomingJobs))
                {
                    incomingJobs.Remove(job.Operation);
                    if (incomingJobs.Count == 0)
                        _incomingEmptyPresentation.Remove(incomingKey);
                }
            }
        }
        byOperation[job.Operation] = job;
        // Jobs with deferred messages are also indexed under their target trash folder, so that
        // folder's presentation can count them.
        if (job.DeferredCount > 0 && job.DeferredEmptyFolder is { } deferredEmptyFolder)
        {
            var incomingKey = (job.Mailbox.Id, job.Mailbox.ConnectionId, deferredEmptyFolder);
            if (!_incomingEmptyPresentation.TryGetValue(incomingKey, out var incomingJobs))
                _incomingEmptyPresentation.Add(incomingKey, incomingJobs = new());
            incomingJobs[job.Operation] = job;
        }
        return true;
    }

    /// <summary>
    /// Applies several jobs under one lock and raises at most one notification, after the lock is
    /// released.
    /// </summary>
    private void RememberFolderRemovals(IReadOnlyList<FolderRemovalJob> jobs, bool notify = true)
    {
        var changed = false;
        lock (_removalViewLock)
        {
            foreach (var job in jobs) changed |= RememberFolderRemovalLocked(job);
        }
        if (changed && notify) NotifyRetention();
    }

    /// <summary>
    /// Persists the status first, then records the catalog's returned job, so the view reflects
    /// what was stored.
    /// </summary>
    private async Task SetPresentedFolderRemovalStatusAsync(
        FolderRemovalJob job,
        string state,
        string? notice,
        CancellationToken token,
        bool? localApplied = null)
    {
        var updated = await _catalog.SetFolderRemovalStatusAsync(job, state, notice, token, localApplied).ConfigureAwait(false);
        if (RememberFolderRemoval(updated)) NotifyRetention();
    }

    internal string? FolderRemovalStatus(ProviderMailbox box)
        => _removalNotices.GetValueOrDefault(box.Id);

    /// <summary>
    /// Queuing needs a live, writable manager and a mailbox that is neither removed locally nor
    /// marked disconnected.
    /// </summary>
    internal bool CanQueueFolderRemoval(ProviderMailbox box)
        => !_disposed && !_readOnlyCoverage && !IsLocallyRemoved(box) && !_disconnected.ContainsKey(box.Id);

    /// <summary>
    /// Unchanged values do nothing; null clears the notice. Any real change notifies listeners.
    /// </summary>
    private void RemovalNotice(ProviderMailbox box, string? value)
    {
        if (_removalNotices.GetValueOrDefault(box.Id) == value) return;
        if (value is null) _removalNotices.TryRemove(box.Id, out _);
        else _removalNotices[box.Id] = value;
        NotifyRetention();
    }

    internal Task<FolderRemovalReview> PrepareFolderRemovalAsync(
        ProviderMailbox box,
        string folder,
        MailMessageAction action,
        CancellationToken token,
        LocalFolderHeaderSnapshot? preferredSnapshot = null)
        => PrepareRemovalReviewAsync(box, folder, action, token, preferredSnapshot);

    /// <summary>
    /// Validates the action against the folder: EmptyFolder only on a trash-like folder, Delete
    /// only from a folder that is not trash-like. It then captures the owned messages, and for
    /// EmptyFolder any incoming purge chunks, and stores the resulting plan.
    /// </summary>
    private async Task<FolderRemovalReview> PrepareRemovalReviewAsync(
        ProviderMailbox box,
        string folder,
        MailMessageAction action,
        CancellationToken token,
        LocalFolderHeaderSnapshot? preferredSnapshot,
        FolderActionMembership? wire = null,
        IncomingPurgeChunk[]? previousClaims = null)
    {
        if (action is not (MailMessageAction.Delete or MailMessageAction.EmptyFolder))
            throw new ProviderMailboxException("unsupported_action");
        if (!CanQueueFolderRemoval(box)) throw new ProviderMailboxException("mailbox_disconnected");
        if (action == MailMessageAction.EmptyFolder
            && !MailFolderPresentation.LooksLikeDeletedFolder(folder))
        {
            throw new ProviderMailboxException("not_deleted_folder");
        }
        if (action == MailMessageAction.Delete && MailFolderPresentation.LooksLikeDeletedFolder(folder))
            throw new ProviderMailboxException("already_in_trash");
        IncomingPurgeChunk[] incoming = [];
        FolderRemovalSyncState? existingEmpty = null;
        var mayBeStale = false;
        // A supplied snapshot is reused only when it belongs to this mailbox and folder.
        var resident = preferredSnapshot?.Mailbox == box && preferredSnapshot.Folder == folder
            ? preferredSnapshot
            : null;
        RemovalIdentityScope owned;
        string destination;
        if (action == MailMessageAction.EmptyFolder)
        {
            (owned, incoming, existingEmpty, mayBeStale) = await _catalog
                .PrepareTrashScopeAsync(box, folder, resident, token, wire, previousClaims).ConfigureAwait(false);
            destination = folder;
        }
        else
        {
            await _catalog.RequireActiveMailboxAsync(box, token).ConfigureAwait(false);
            var folders = await _catalog.FoldersAsync(box, token).ConfigureAwait(false);
            if (!folders.Any(f => f.Path == folder && f.CanOpen)) throw new ProviderMailboxException("unsupported_folder");
            // Among openable trash-like folders, `[Gmail]/Trash` is preferred for Gmail, and
            // `Deleted Items` (case-insensitive) otherwise. Sorting by a boolean in descending
            // order puts the match first. If no trash-like folder exists, the plan falls back to
            // `Trash`.
            destination = folders
                .Where(f => f.CanOpen && MailFolderPresentation.LooksLikeDeletedFolder(f.Path))
                .OrderByDescending(f => box.IsGmail ? f.Path == "[Gmail]/Trash"
                    : f.Path.Equals("Deleted Items", StringComparison.OrdinalIgnoreCase))
                .Select(f => f.Path)
                .FirstOrDefault() ?? "Trash";
            var snapshot = resident is not null
                ? await _catalog.ReconcileRemovalSnapshotAsync(resident, token).ConfigureAwait(false)
                : await _catalog.LocalHeadersAsync(box, folder, token).ConfigureAwait(false);
            owned = RemovalIdentityScope.From(snapshot);
        }
        var incomingCount = incoming.Sum(chunk => chunk.Count);
        FrozenSet<uint>? verifiedMembership = null;
        FolderRemovalPreviewScope? previewScope = null;
        if (action == MailMessageAction.EmptyFolder)
        {
            // When a wire membership is supplied with the same number of uids as the owned set,
            // the owned set is reused. For example, 40 and 40 share one set, while 40 and 41 build
            // a new set from the wire uids.
            verifiedMembership = owned.Members.Select(h => h.Uid).ToFrozenSet();
            previewScope = new(
                owned.UidValidity,
                verifiedMembership,
                owned.ListedUnread,
                incoming.Sum(chunk => chunk.Unread))
            {
                UnreadObservation = owned.UnreadObservation,
                VerifiedUidNext = wire?.UidNext ?? 0,
                VerifiedMembership = wire is null ? null
                    : wire.Uids.Length == verifiedMembership.Count ? verifiedMembership
                    : wire.Uids.ToFrozenSet()
            };
        }
        // The reported count includes incoming messages. For example, 30 owned plus 12 incoming
        // shows 42.
        var review = new FolderRemovalReview(
            Guid.NewGuid(),
            box,
            folder,
            action,
            owned.Members.Length + incomingCount,
            owned.Complete,
            incomingCount,
            existingEmpty)
        {
            CanRefreshDestination = mayBeStale && wire is null && SupportsTrashRefresh(box),
            VerifyBeforeConfirmation = wire is null && owned.DestinationChangedSinceCapture,
            PreviewScope = previewScope
        };
        // Expired plans are purged before the 32-plan cap is checked, so stale entries do not
        // block new reviews. Each plan is kept for 30 minutes.
        lock (_removalReviewsLock)
        {
            foreach (var stale in _removalReviews.Where(p => p.Value.Expires < DateTimeOffset.UtcNow).Select(p => p.Key).ToArray())
                _removalReviews.Remove(stale);
            if (_removalReviews.Count >= 32) throw new ProviderMailboxException("folder_action_limit");
            _removalReviews.Add(review.ReviewId, new(review, owned, destination, incoming, DateTimeOffset.UtcNow.AddMinutes(30)));
        }
        return review;
    }

    /// <summary>
    /// Removes the plan only if the stored entry is this exact review instance, so a different
    /// review sharing the id is left alone.
    /// </summary>
    internal void DiscardFolderRemovalReview(FolderRemovalReview review)
    {
        lock (_removalReviewsLock)
        {
            if (_removalReviews.TryGetValue(review.ReviewId, out var prepared) && ReferenceEquals(prepared.Review, review))
                _removalReviews.Remove(review.ReviewId);
        }
    }

    internal Task<FolderRemovalAdmission> QueueFolderRemovalAsync(FolderRemovalReview review, CancellationToken token)
        => Track(QueueFolderRemovalCoreAsync(review, token), token);

    /// <summary>
    /// The plan is removed before the expiry check, so each review can be admitted at most once,
    /// and an expired plan cannot be retried.
    /// </summary>
    private async Task<FolderRemovalAdmission> QueueFolderRemovalCoreAsync(FolderRemovalReview review, CancellationToken token)
    {
        PreparedRemoval prepared;
        lock (_removalReviewsLock)
        {
            if (!_removalReviews.TryGetValue(review.ReviewId, out var owned) || !ReferenceEquals(owned.Review, review))
                throw new ProviderMailboxException("folder_action_plan_invalid");
            _removalReviews.Remove(review.ReviewId);
            prepared = owned;
        }
        if (prepared.Expires < DateTimeOffset.UtcNow) throw new ProviderMailboxException("folder_action_plan_expired");
        return await AdmitRemovalAsync(review, prepared.Snapshot, prepared.Destination, token, false, prepared.Incoming).ConfigureAwait(false);
    }

    internal bool CanQueueMessageDelete(ProviderMailbox box, ProviderHeader header)
        => CanQueueFolderRemoval(box) && !MailFolderPresentation.LooksLikeDeletedFolder(header.Folder);

    internal Task<FolderRemovalAdmission> QueueMessageDeleteAsync(ProviderMailbox box, ProviderHeader header, CancellationToken token)
        => Track(QueueMessageDeleteCoreAsync(box, header, token), token);

    /// <summary>
    /// Deletes one message without a prior review. It reloads the header and rejects it when the
    /// Gmail message id changed or the uid is 0 or `uint.MaxValue`; excluding `uint.MaxValue` keeps
    /// `Uid + 1` from overflowing. It then builds an incomplete one-message snapshot, using `Uid +
    /// 1` as its next uid.
    /// </summary>
    private async Task<FolderRemovalAdmission> QueueMessageDeleteCoreAsync(ProviderMailbox box, ProviderHeader header, CancellationToken token)
    {
        if (!CanQueueFolderRemoval(box))
            throw new ProviderMailboxException("mailbox_disconnected");
        if (MailFolderPresentation.LooksLikeDeletedFolder(header.Folder))
            throw new ProviderMailboxException("already_in_trash");
        var current = await _catalog.HeaderAsync(box, header, token).ConfigureAwait(false);
        if (header.GmailMessageId is > 0 && current.GmailMessageId != header.GmailMessageId)
            throw new ProviderMailboxException("identity_changed");
        if (current.Uid is 0 or uint.MaxValue)
            throw new ProviderMailboxException("invalid_identity");
        var folders = await _catalog.FoldersAsync(box, token).ConfigureAwait(false);
        if (!folders.Any(f => f.Path == current.Folder && f.CanOpen))
            throw new ProviderMailboxException("unsupported_folder");
        // Uses the same trash selection as folder deletes, falling back to `Trash`.
        var destination = folders
            .Where(f => f.CanOpen && MailFolderPresentation.LooksLikeDeletedFolder(f.Path))
            .OrderByDescending(f => box.IsGmail ? f.Path == "[Gmail]/Trash"
                : f.Path.Equals("Deleted Items", StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Path)
            .FirstOrDefault() ?? "Trash";
        var review = new FolderRemovalReview(Guid.NewGuid(), box, current.Folder, MailMessageAction.Delete, 1, false, 0, null);
        var snapshotAt = DateTimeOffset.UtcNow;
        var snapshot = new LocalFolderHeaderSnapshot(
            box,
            current.Folder,
            current.UidValidity,
            current.Uid + 1,
            snapshotAt,
            [current],
            Complete: false);
        // The true argument marks this admission as the single-message path; no incoming chunks
        // are passed.
        return await AdmitRemovalAsync(review, RemovalIdentityScope.From(snapshot), destination, token, true).ConfigureAwait(false);
    }
}

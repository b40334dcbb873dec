using System.Collections.Concurrent;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

/// <summary>
/// Opens mailbox-scoped provider sessions and persists headers received while it is open.
/// A provider object and its event handlers must remain inside this manager.
/// </summary>
internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
internal bool CanActOnFolders(ProviderMailbox box)
{
    if (IsLocallyRemoved(box) || _disconnected.ContainsKey(box.Id)) return false;
    var session = _sessions.TryGetValue(box.Id, out var opened) && opened.Mailbox == box ? opened : null;
    return session is null
        ? CanRecoverConnection(box)
        : session.Provider is IWritableMailProvider
            && session.Provider is IProviderFolderActionTransport
            && (ActionConnectionAvailable(session.Provider) || CanRecoverConnection(box));
}

internal Task<FolderActionPlan> PrepareFolderActionAsync(
    ProviderMailbox box,
    string folder,
    MailMessageAction action,
    IProgress<FolderActionProgress>? progress,
    CancellationToken token)
{
    return Track(PrepareFolderActionCoreAsync(box, folder, action, progress, token), token);
}

private async Task<FolderActionPlan> PrepareFolderActionCoreAsync(
    ProviderMailbox box,
    string folder,
    MailMessageAction action,
    IProgress<FolderActionProgress>? progress,
    CancellationToken caller)
{
    if (action is not (MailMessageAction.Delete or MailMessageAction.MarkRead or MailMessageAction.MarkUnread or MailMessageAction.EmptyFolder))
        throw new ProviderMailboxException("unsupported_action");
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(caller, _lifetime.Token);
    var token = linked.Token;
    ReportFolderAction(progress, new FolderActionProgress(0, 0, "Checking mailbox connection"));
    var session = await EnsureUserActionSessionAsync(box, token).ConfigureAwait(false);
    var provider = session.Provider;
    if (provider is not IProviderFolderActionTransport transport || provider is not IWritableMailProvider)
        throw new ProviderMailboxException("unsupported_action");
    var destinationExists = (await _catalog.FoldersAsync(box, token).ConfigureAwait(false))
        .Any(candidate => candidate.Path == folder && candidate.CanOpen);
    if (!destinationExists) throw new ProviderMailboxException("unsupported_folder");
    ReportFolderAction(progress, new FolderActionProgress(0, 0, "Checking the selected folder"));
    if (action == MailMessageAction.EmptyFolder)
        await ReconcileUncertainPurgeReceiptsAsync(box, session, transport, token).ConfigureAwait(false);
    var membership = await transport.PrepareFolderActionAsync(folder, action, token).ConfigureAwait(false);
    RequireSession(box, session);
    token.ThrowIfCancellationRequested();
    var uids = membership.Uids?.ToArray();
    if (uids is null) throw new ProviderMailboxException("headers_incomplete");
    if (action is MailMessageAction.Delete or MailMessageAction.EmptyFolder)
    {
        // Local identity truth always remains the observed `folder`; this value is only the
        // provider transfer mechanism. Validate its label under that observed local identity.
        if (string.IsNullOrEmpty(membership.TrashFolder) || action == MailMessageAction.EmptyFolder && membership.TrashFolder != folder
            || action == MailMessageAction.Delete && membership.TrashFolder == folder
            || membership.TrashFolder.Length > 512 || membership.TrashFolder.Any(char.IsControl))
            throw new ProviderMailboxException("destination_unavailable");
    }
    if (membership.Folder != folder || membership.UidValidity == 0 || membership.UidNext == 0
        || uids.Length > 1_000_000 || uids.Any(uid => uid == 0 || uid >= membership.UidNext)
        || !uids.SequenceEqual(uids.Order()) || uids.Distinct().Count() != uids.Length)
        throw new ProviderMailboxException("headers_incomplete");
    if (box.IsGmail && uids.Length != 0)
    {
        // Confirm source-row and trash indexes before accepting an unlimited IMAP mutation.
    ReportFolderAction(progress, new FolderActionProgress(0, uids.Length, "Preparing Gmail label membership"));
        await _catalog.EnsureGmailMoveIndexAsync(box, token).ConfigureAwait(false);
        RequireSession(box, session);
}
    var plan = new FolderActionPlan(Guid.NewGuid(), box, folder, action, uids.Length);
    lock (_folderPlansLock)
{
    foreach (var expired in _folderPlans.Where(pair => pair.Value.Expires < DateTimeOffset.UtcNow).Select(pair => pair.Key).ToArray())
        _folderPlans.Remove(expired);
    if (_folderPlans.Count >= 16)
        throw new ProviderMailboxException("folder_action_limit");
    token.ThrowIfCancellationRequested();
    _folderPlans.Add(plan.PlanId, new PreparedFolderAction(plan, membership with { Uids = uids }, session, DateTimeOffset.UtcNow.AddMinutes(30)));
}
    ReportFolderAction(progress, new FolderActionProgress(0, plan.Count, "Ready for confirmation"));
    return plan;
}

internal void DiscardFolderActionPlan(FolderActionPlan plan)
{
    lock (_folderPlansLock)
        if (_folderPlans.TryGetValue(plan.PlanId, out var prepared) && ReferenceEquals(prepared.Plan, plan))
            _folderPlans.Remove(plan.PlanId);
}

internal Task<FolderActionResult> ExecuteFolderActionAsync(
    FolderActionPlan plan,
    IProgress<FolderActionProgress>? progress,
    CancellationToken token)
{
    return Track(ExecuteFolderActionCoreAsync(plan, progress, token), CancellationToken.None);
}

private async Task RefreshPartialFolderActionCountsAsync(ProviderMailbox box, Session session)
{
    try
    {
    if (_disposed || _lifetime.IsCancellationRequested
    || !_sessions.TryGetValue(box.Id, out var current) || !ReferenceEquals(current, session)) return;
    var folderObservationStartedAt = DateTimeOffset.UtcNow;
    var observed = await session.Provider.ReadFoldersAsync(_lifetime.Token).ConfigureAwait(false);
    if (_disposed || _lifetime.IsCancellationRequested
    || !_sessions.TryGetValue(box.Id, out current) || !ReferenceEquals(current, session)) return;
    await CommitObservationAsync(box, session, () => _catalog.SaveConnectionAsync(box, observed, _lifetime.Token, folderObservationStartedAt), _lifetime.Token).ConfigureAwait(false);
    NotifyInboxUnreadObservationChanged(box);
    NotifyRetention();
    }
    catch (OperationCanceledException) when (_disposed || _lifetime.IsCancellationRequested) { }
    catch
    {
    if (!_disposed && _sessions.TryGetValue(box.Id, out var current) && ReferenceEquals(current, session))
    {
    _actionStatus[box.Id] = "The completed messages are saved; folder counts will refresh during synchronization.";
    NotifyRetention();
    }
    }
}

private static void ReportFolderAction(IProgress<FolderActionProgress>? progress, FolderActionProgress value)
{
    try { progress?.Report(value); } catch { }
}

private async Task FinishFolderFlagReceiptCoreAsync(FolderFlagReceipt receipt, bool captureReserved = false)
{
    var known = await _catalog.KnownFolderFlagHeadersAsync(receipt.Mailbox, receipt.Folder, receipt.Epoch, receipt.Uids, receipt.GmailIds, _lifetime.Token).ConfigureAwait(false);
    if (!captureReserved)
    {
        using var reservation = await ReserveCaptureAsync(receipt.Mailbox, known, _lifetime.Token).ConfigureAwait(false);
        await FinishFolderFlagReceiptCoreAsync(receipt, true).ConfigureAwait(false);
        return;
    }
    await _catalog.FinishFolderFlagReceiptAsync(receipt, _lifetime.Token).ConfigureAwait(false);
    NotifyInboxUnreadObservationChanged(receipt.Mailbox);
    // Re-read after clearing the uncertain marker; a server result can differ from the request.
    known = await _catalog.KnownFolderFlagHeadersAsync(receipt.Mailbox, receipt.Folder, receipt.Epoch, receipt.Uids, receipt.GmailIds, _lifetime.Token).ConfigureAwait(false);
    var store = await StoreAsync(receipt.Mailbox).ConfigureAwait(false);
    var statesById = new Dictionary<Guid, bool>();
    foreach (var chunk in known.Chunk(500))
    {
        var sourceIds = chunk.Select(WorkMailEndpoint.SourceId).ToArray();
        var rows = await store.SearchSourceStatesAsync(receipt.Mailbox.Id, WorkMailEndpoint.SourceNamespace(receipt.Mailbox), sourceIds, _lifetime.Token).ConfigureAwait(false);
        foreach (var header in chunk)
        {
            if (header.StoredMessageId is { } legacyId) statesById[legacyId] = header.Unread;
            if (rows.TryGetValue(WorkMailEndpoint.SourceId(header), out var row)) statesById[row.Item1] = header.Unread;
        }
    }
    // Apply the observed read states in fixed-size groups.
    foreach (var group in statesById.GroupBy(pair => pair.Value))
        foreach (var ids in group.Select(pair => pair.Key).Chunk(500))
            await store.ApplyFolderReadStateAsync(receipt.Mailbox.Id, ids, group.Key, receipt.Operation, _lifetime.Token).ConfigureAwait(false);
    await _catalog.CompleteFolderFlagReceiptAsync(receipt, _lifetime.Token).ConfigureAwait(false);
}

private async Task RecoverFolderFlagReceiptsCoreAsync(ProviderMailbox box, bool force = false)
{
    if (!force && !_folderFlagRecoveryNeeded.ContainsKey(box.Id) && _folderFlagsChecked.ContainsKey(box.Id)) return;
    try
    {
        foreach (var receipt in await _catalog.PendingFolderFlagReceiptsAsync(box, _lifetime.Token).ConfigureAwait(false))
            await FinishFolderFlagReceiptCoreAsync(receipt).ConfigureAwait(false);
        _folderFlagsChecked[box.Id] = 0;
        _folderFlagRecoveryNeeded.TryRemove(box.Id, out _);
    }
    catch
    {
        // Keep pending server flags recoverable so the next attempt retries them.
        _folderFlagsChecked.TryRemove(box.Id, out _);
        _folderFlagRecoveryNeeded[box.Id] = 0;
        throw;
    }
}


internal bool CanDeleteFolder(ProviderMailbox box)
{
    if (box.IsPop3 || IsLocallyRemoved(box) || _disconnected.ContainsKey(box.Id)) return false;
    var session = _sessions.TryGetValue(box.Id, out var opened) && opened.Mailbox == box ? opened : null;
    return (session is not null && session.Provider is IFolderDeletionTransport transport
        && transport.SupportsFolderDeletion && (ActionConnectionAvailable(session.Provider) || CanRecoverConnection(box)))
        || (session is null && CanRecoverConnection(box));
}

internal Task<FolderDeletionReview> ReviewFolderDeletionAsync(
    ProviderMailbox box,
    string path,
    CancellationToken token)
{
    return Track(ReviewFolderDeletionCoreAsync(box, path, token), token);
}

private async Task<FolderDeletionReview> ReviewFolderDeletionCoreAsync(
    ProviderMailbox box,
    string path,
    CancellationToken caller)
{
    if (!FolderDeletionPolicy.IsEligiblePath(path)) throw new ProviderMailboxException("folder_delete_protected");
    if (box.IsPop3) throw new ProviderMailboxException("unsupported_action");
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(caller, _lifetime.Token);
    var token = linked.Token;
    // Reject a folder this manager never observed before provoking any credential
    // prompt or provider session.
    await _catalog.ValidateFolderDeletionAsync(box, path, token).ConfigureAwait(false);
    var session = await EnsureUserActionSessionAsync(box, token).ConfigureAwait(false);
    if (session.Provider is not IFolderDeletionTransport transport || !transport.SupportsFolderDeletion)
        throw new ProviderMailboxException("unsupported_action");
    var target = await transport.ReviewFolderDeletionAsync(path, token).ConfigureAwait(false);
    RequireSession(box, session);
    if (target.Path != path || string.IsNullOrWhiteSpace(target.ProviderIdentity))
        throw new ProviderMailboxException("identity_unavailable");
    token.ThrowIfCancellationRequested();
    var review = new FolderDeletionReview(box, target, Guid.NewGuid());
    var now = DateTimeOffset.UtcNow;
    lock (_folderDeletionReviews)
    {
        foreach (var expired in _folderDeletionReviews.Where(pair => pair.Value.Expires < now).Select(pair => pair.Key).ToArray())
            _folderDeletionReviews.Remove(expired);
        if (_folderDeletionReviews.Count >= 16) throw new ProviderMailboxException("folder_action_limit");
        _folderDeletionReviews.Add(review.Id, new PreparedFolderDeletion(review, session, now.AddMinutes(10)));
    }
    return review;
}

internal void DiscardFolderDeletion(FolderDeletionReview review)
{
    lock (_folderDeletionReviews)
        if (_folderDeletionReviews.TryGetValue(review.Id, out var prepared) && ReferenceEquals(review, prepared.Review))
            _folderDeletionReviews.Remove(review.Id);
}

internal Task DeleteReviewedFolderAsync(FolderDeletionReview review, CancellationToken token)
{
    return Track(DeleteReviewedFolderCoreAsync(review, token), CancellationToken.None);
}

private async Task<bool> DeleteReviewedFolderCoreAsync(FolderDeletionReview review, CancellationToken caller)
{
    PreparedFolderDeletion prepared;
    lock (_folderDeletionReviews)
    {
        if (!_folderDeletionReviews.TryGetValue(review.Id, out prepared!) || !ReferenceEquals(review, prepared.Review))
            throw new ProviderMailboxException("folder_action_plan_invalid");
        _folderDeletionReviews.Remove(review.Id);
    }
    var box = review.Mailbox;
    using var linked = CancellationTokenSource.CreateLinkedTokenSource(caller, _lifetime.Token);
    var token = linked.Token;
    var operation = _folderOperationGates.GetOrAdd(box.Id, _ => new SemaphoreSlim(1, 1));
    var connection = ConnectionGate(box);
    var actions = ActionGate(box);
    var ownsConnection = false;
    var ownsActions = false;
    await operation.WaitAsync(token).ConfigureAwait(false);
    try
    {
        await connection.WaitAsync(token).ConfigureAwait(false);
        ownsConnection = true;
        await actions.WaitAsync(token).ConfigureAwait(false);
        ownsActions = true;
        // Confirmation waits must delay execution without extending the review's lifetime.
        if (prepared.Expires < DateTimeOffset.UtcNow) throw new ProviderMailboxException("folder_action_plan_expired");
        RequireSession(box, prepared.Session);
        var provider = prepared.Session.Provider;
        if (provider is not IFolderDeletionTransport transport || !transport.SupportsFolderDeletion)
            throw new ProviderMailboxException("unsupported_action");
        await _catalog.ValidateFolderDeletionAsync(box, review.Target.Path, token).ConfigureAwait(false);
        if (provider is IRecoverableActionConnection action) await action.EnsureActionConnectionAsync(token).ConfigureAwait(false);
        RequireSession(box, prepared.Session);
        token.ThrowIfCancellationRequested();
        await transport.DeleteFolderAsync(review.Target, _lifetime.Token).ConfigureAwait(false);
        // The external folder is gone at this point. Guard this post-commit cleanup from both
        // caller cancellation and mailbox shutdown linkage so local convergence still completes.
        try { await _catalog.ConfirmFolderDeletionAsync(box, review.Target, CancellationToken.None).ConfigureAwait(false); }
        catch { throw new ProviderMailboxException("local_update_pending"); }
    }
    finally
    {
        if (ownsActions) actions.Release();
        if (ownsConnection) connection.Release();
        operation.Release();
    }
    NotifyUserActionHeaders(box, true);
    NotifyConnections();
    return true;
}

private void StartPurgeReceiptReconciliation(ProviderMailbox box, IReadOnlyMailProvider provider)
{
    if (provider is not IProviderFolderActionTransport transport
        || !_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box
        || !ReferenceEquals(session.Provider, provider)) return;
    // This background reconciliation uses its own bounded deadline.
    Track(Task.Run(async () =>
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            await ReconcileUncertainPurgeReceiptsAsync(box, session, transport, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch
        {
            if (!_disposed && _sessions.TryGetValue(box.Id, out var current) && ReferenceEquals(current, session))
            {
                _actionStatus[box.Id] = "A previous Deleted Items operation still needs verification. Saved mail remains available; the server command has not been repeated.";
                NotifyRetention();
            }
        }
    }), CancellationToken.None);
}

private async Task ReconcileUncertainPurgeReceiptsAsync(
    ProviderMailbox box,
    Session session,
    IProviderFolderActionTransport transport,
    CancellationToken token)
{
    var operation = _folderOperationGates.GetOrAdd(box.Id, _ => new SemaphoreSlim(1, 1));
    await operation.WaitAsync(token).ConfigureAwait(false);
    try
    {
        await CommitObservationAsync(box, session, () => RecoverFolderMoveReceiptsCoreAsync(box, true), token).ConfigureAwait(false);
        foreach (var receipt in await _catalog.UncertainPurgeReceiptsAsync(box, token).ConfigureAwait(false))
        {
            var membership = new FolderActionMembership(receipt.Folder, receipt.Epoch, receipt.Ceiling,
                DateTimeOffset.UtcNow, receipt.Uids.Order().ToArray(), receipt.GmailIds, receipt.TrashFolder);
            var observation = await transport.InspectPurgeBatchAsync(membership, token).ConfigureAwait(false);
            RequireSession(box, session);
            token.ThrowIfCancellationRequested();
            if (observation is null) continue;
            await CommitObservationAsync(box, session, async () =>
            {
                var resolved = await _catalog.ResolveObservedPurgeAsync(receipt, observation, token).ConfigureAwait(false);
                if (resolved.State == "ServerApplied")
                {
                    _folderMoveRecoveryNeeded[box.Id] = 0;
                    try { await FinishFolderMoveReceiptCoreAsync(resolved).ConfigureAwait(false); }
                    catch { throw new ProviderMailboxException("local_update_pending"); }
                }
            }, token).ConfigureAwait(false);
            NotifyUserActionHeaders(box, true);
            NotifyRetention();
        }
    }
    finally { operation.Release(); }
}
}

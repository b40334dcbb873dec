/*
 * Applies a queued folder removal (a move to trash or an empty-folder purge) to the mail provider,
 * chunk by chunk, resuming from the job's stored next chunk. A per-mailbox semaphore keeps these
 * runs from interleaving. Each chunk is first checked against the catalog's stored progress and
 * any existing receipt, so finished or in-doubt work is reconciled rather than resent. New work
 * gets a "Started" receipt before the provider command, then "ServerApplied", "Rejected" or
 * "Uncertain" after it. Listeners are notified and a count refresh is started once every chunk is
 * handled.
 */
namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, SelveNex.Intelligence.IRetainedMailSearch
{
    /// <summary>Applies a queued folder removal to the provider one stored batch at a time.</summary>
    private async Task ProcessFolderRemovalJobAsync(FolderRemovalJob job, CancellationToken token)
    {
        var mailbox = job.Mailbox;
        // The gate is created on first use for the mailbox id and reused afterwards, so two runs
        // of this method for one mailbox proceed one after the other.
        var gate = _folderOperationGates.GetOrAdd(mailbox.Id, _ => new SemaphoreSlim(1, 1));
        // A cancellation while waiting throws before the try block, so the finally never releases
        // a gate that was not acquired.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var session = await EnsureUserActionSessionAsync(mailbox, token).ConfigureAwait(false);
            // Every provider call below goes through this transport, so a provider without
            // folder-action support stops the job before any chunk is touched.
            if (session.Provider is not IProviderFolderActionTransport transport)
                throw new ProviderMailboxException("unsupported_action", null);
            FolderActionMembership? membership = null;
            var present = new HashSet<uint>();
            // Starts at the NextChunk captured when the job was queued; with Chunks = 5 and
            // NextChunk = 2, chunks 2, 3 and 4 are visited.
            for (var chunkIndex = job.NextChunk; chunkIndex < job.Chunks; chunkIndex++)
            {
                token.ThrowIfCancellationRequested();
                RequireSession(mailbox, session);
                // The stored record is re-read on every pass so that progress saved since the job
                // snapshot is seen; Single throws if the operation is missing or duplicated.
                var current = (await _catalog.FolderRemovalsAsync(mailbox, token).ConfigureAwait(false))
                    .Single(candidate => candidate.Operation == job.Operation);
                if (RememberFolderRemoval(current))
                    NotifyRetention();
                // A stored NextChunk of 3 skips chunkIndex 2, since that chunk is already
                // complete.
                if (current.NextChunk > chunkIndex)
                    continue;

                var chunk = await _catalog.FolderRemovalChunkAsync(job, chunkIndex, token).ConfigureAwait(false);
                if (chunk.Uids.Length > transport.MaximumCommandBatch)
                    throw new ProviderMailboxException("provider_batch_limit_changed", null);

                var receipt = await _catalog.FolderRemovalReceiptAsync(job, chunk, token).ConfigureAwait(false);
                // An applied receipt only needs its local bookkeeping finished; the provider
                // command is not repeated.
                if (receipt?.State == "ServerApplied")
                {
                    await FinishQueuedRemovalReceiptAsync(job, chunk, receipt, token).ConfigureAwait(false);
                    continue;
                }
                if (receipt is not null)
                {
                    // Only a purge left "Started" or "Uncertain" can be settled by inspecting the
                    // server. That happens when no UIDs remain and the mailbox is not Gmail; every
                    // other existing receipt stops the job as uncertain.
                    if (receipt.IsPurge && receipt.State is "Started" or "Uncertain")
                    {
                        var observation = await transport.InspectPurgeBatchAsync(new FolderActionMembership(
                            receipt.Folder,
                            receipt.Epoch,
                            receipt.Ceiling,
                            DateTimeOffset.UtcNow,
                            receipt.Uids.Order().ToArray(),
                            receipt.GmailIds,
                            receipt.TrashFolder), token).ConfigureAwait(false);
                        if (observation?.ExistingUids is { Length: 0 } && !mailbox.IsGmail)
                        {
                            var resolved = await _catalog.ResolveObservedPurgeAsync(receipt, observation, token).ConfigureAwait(false);
                            if (resolved.State == "ServerApplied")
                            {
                                await FinishQueuedRemovalReceiptAsync(job, chunk, resolved, token).ConfigureAwait(false);
                                continue;
                            }
                        }
                    }
                    throw new ProviderMailboxException("action_uncertain", null);
                }

                // Folder membership is read once per run, on the first chunk that needs provider
                // work, and the UID set it fills is reused for later chunks.
                if (membership is null)
                {
                    membership = await transport.PrepareFolderActionAsync(job.Folder, job.Action, token).ConfigureAwait(false);
                    RequireSession(mailbox, session);
                    // The folder must still match the job's name and UIDVALIDITY epoch and report
                    // a nonzero UIDNEXT.
                    if (membership.Folder != job.Folder || membership.UidValidity != job.Epoch || membership.UidNext == 0u)
                        throw new ProviderMailboxException("identity_changed", null);
                    foreach (var uid in membership.Uids)
                    {
                        // Each UID must be nonzero, below UIDNEXT and unique; a repeat makes Add
                        // return false.
                        if (uid == 0u || uid >= membership.UidNext || !present.Add(uid))
                            throw new ProviderMailboxException("headers_incomplete", null);
                    }
                    // Emptying requires the trash folder to be the folder itself, while a move
                    // requires a different one; a blank trash name fails either way.
                    if (string.IsNullOrWhiteSpace(membership.TrashFolder)
                        || (job.Action == MailMessageAction.EmptyFolder
                            ? membership.TrashFolder != job.Folder
                            : membership.TrashFolder == job.Folder))
                        throw new ProviderMailboxException("destination_unavailable", null);
                    // The job is replaced by the catalog's version carrying the discovered trash
                    // folder, and receipts below use membership.TrashFolder.
                    if (job.Destination != membership.TrashFolder)
                    {
                        job = await _catalog.ResolveRemovalDestinationAsync(job, membership.TrashFolder, token).ConfigureAwait(false);
                        RememberFolderRemoval(job);
                        NotifyRetention();
                    }
                }

                // Only UIDs still in the folder are kept: a chunk of {5, 7, 9} with {5, 9} present
                // becomes {5, 9}.
                var uids = chunk.Uids.Where(present.Contains).ToArray();
                // For Gmail, any UID missing from the chunk stops the job instead of narrowing it.
                if (mailbox.IsGmail && uids.Length != chunk.Uids.Length)
                    throw new ProviderMailboxException("action_uncertain", null);
                // When nothing in the chunk remains, it is marked complete without any provider
                // command.
                if (uids.Length == 0)
                {
                    await _catalog.CompleteAbsentFolderRemovalChunkAsync(job, chunk, token).ConfigureAwait(false);
                    continue;
                }

                // The overlap check gets a copy of the chunk narrowed to the remaining UIDs and
                // their Gmail ids; the chunk itself is unchanged.
                await _catalog.RequireNoUncertainQueuedOverlapAsync(job, chunk with
                {
                    Uids = uids,
                    GmailIds = chunk.GmailIds?
                        .Where(pair => uids.Contains(pair.Key))
                        .ToDictionary(pair => pair.Key, pair => pair.Value),
                }, token).ConfigureAwait(false);

                Dictionary<uint, ulong>? gmailIds = mailbox.IsGmail
                    ? await transport.ReadFolderMoveGmailIdsAsync(membership, uids, token).ConfigureAwait(false)
                    : null;
                // A stored Gmail id that the provider no longer reports, or reports with another
                // value, for a remaining UID stops the job.
                if (chunk.GmailIds is not null && gmailIds is not null
                    && chunk.GmailIds.Any(pair => uids.Contains(pair.Key)
                        && (!gmailIds.TryGetValue(pair.Key, out var observed) || observed != pair.Value)))
                    throw new ProviderMailboxException("identity_changed", null);

                // IsPurge is true only for EmptyFolder, which decides below between emptying and
                // moving to trash.
                receipt = new FolderMoveReceipt(
                    chunk.Receipt,
                    mailbox,
                    job.Folder,
                    job.Epoch,
                    job.Ceiling,
                    uids,
                    "Started",
                    null,
                    null,
                    gmailIds,
                    membership.TrashFolder,
                    job.Action == MailMessageAction.EmptyFolder,
                    job.Operation,
                    chunkIndex);
                // Batch numbers are shown one-based: chunkIndex 0 of 4 chunks reads "batch 1 of
                // 4".
                await SetPresentedFolderRemovalStatusAsync(current, "Working",
                    $"Messages removed locally · Synchronizing batch {chunkIndex + 1:N0} of {job.Chunks:N0}.", token).ConfigureAwait(false);
                RemovalNotice(mailbox, $"{job.Folder}: removed locally · Synchronizing batch {chunkIndex + 1:N0} of {job.Chunks:N0}.");

                try
                {
                    // The receipt is stored before the provider command, so an interrupted run
                    // finds it and takes the reconciliation path above. A
                    // "folder_action_batch_completed" error skips the chunk.
                    await _catalog.SaveFolderMoveReceiptAsync(receipt, token).ConfigureAwait(false);
                }
                catch (ProviderMailboxException error) when (error.Code == "folder_action_batch_completed")
                {
                    continue;
                }
                // On cancellation after saving but before sending, the receipt is marked rejected
                // and retired with CancellationToken.None, so this bookkeeping still runs before
                // the cancellation is rethrown.
                if (token.IsCancellationRequested)
                {
                    await _catalog.SaveFolderMoveReceiptAsync(receipt with { State = "Rejected" }, CancellationToken.None).ConfigureAwait(false);
                    await _catalog.RetireNotStartedRemovalReceiptAsync(receipt, CancellationToken.None).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                }

                FolderMoveResult result;
                try
                {
                    // The batch carries the job's ceiling as UIDNEXT in place of the value just
                    // read from the provider.
                    var batch = membership with { Uids = uids, UidNext = job.Ceiling, GmailIds = gmailIds };
                    result = await (receipt.IsPurge
                        ? transport.EmptyFolderBatchAsync(batch, uids, token)
                        : transport.MoveFolderBatchToTrashAsync(batch, uids, token)).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    // These codes mark the command as not applied; any other failure is stored as
                    // "Uncertain", which a later run treats as in doubt.
                    var rejected = error is ProviderMailboxException
                    {
                        Code: "action_not_started" or "not_deleted_folder" or "action_rejected" or "identity_changed"
                            or "folder_changed" or "safe_move_unavailable" or "safe_empty_unavailable"
                    };
                    await _catalog.SaveFolderMoveReceiptAsync(receipt with { State = rejected ? "Rejected" : "Uncertain" }, CancellationToken.None).ConfigureAwait(false);
                    // Of the rejected codes, only these two also retire the receipt.
                    if (error is ProviderMailboxException { Code: "action_not_started" or "folder_changed" })
                        await _catalog.RetireNotStartedRemovalReceiptAsync(receipt, CancellationToken.None).ConfigureAwait(false);
                    throw;
                }

                receipt = receipt with { State = "ServerApplied", Result = result, AppliedAt = DateTimeOffset.UtcNow };
                // CancellationToken.None keeps a cancellation from losing the record of a command
                // the provider has already applied.
                await _catalog.SaveFolderMoveReceiptAsync(receipt, CancellationToken.None).ConfigureAwait(false);
                await FinishQueuedRemovalReceiptAsync(job, chunk, receipt, token).ConfigureAwait(false);
            }

            NotifyUserActionHeaders(mailbox, true);
            NotifyRetention();
            // Clears the inspection entry kept for this mailbox and operation.
            _removalInspected.TryRemove((mailbox.Id, job.Operation), out _);
            // The count refresh is started without being awaited.
            Track(RefreshPartialFolderActionCountsAsync(mailbox, session), CancellationToken.None);
        }
        finally
        {
            gate.Release();
        }
    }
}

/*
 * Applies a folder removal or folder emptying to local state before the mailbox itself is updated.
 * For each of the job's chunks, the catalog first materializes the removal in parts of 64 UIDs.
 * When a retained store exists, the stored message ids for that chunk are then gathered and
 * deleted from the store in batches of 500. After all chunks, the job's presented status becomes
 * queued.
 */
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    private async Task RunFolderRemovalAsync(FolderRemovalJob job, CancellationToken token)
    {
        // Skips all work, including the status update, when job.LocalApplied is already set.
        if (!job.LocalApplied)
        {
            if (job.Mailbox.IsGmail)
            {
                await _catalog.EnsureGmailMoveIndexAsync(job.Mailbox, token).ConfigureAwait(false);
            }
            // A null store means only the catalog is changed and the retained-store deletion below
            // is skipped.
            var store = HasRetainedStore(job.Mailbox) ? await StoreAsync(job.Mailbox).ConfigureAwait(false) : null;
            for (var i = 0; i < job.Chunks; i++)
            {
                var chunk = await _catalog.FolderRemovalChunkAsync(job, i, token).ConfigureAwait(false);
                foreach (var uids in chunk.Uids.Chunk(64))
                {
                    // Each part keeps only the Gmail id entries whose key is among its own UIDs,
                    // so a 150-UID chunk becomes parts of 64, 64 and 22, each with its own subset;
                    // GmailIds stays null when the chunk had none.
                    var part = chunk with { Uids = uids, GmailIds = chunk.GmailIds?
                        .Where(p => uids.Contains(p.Key))
                        .ToDictionary(p => p.Key, p => p.Value) };
                    await _catalog.MaterializeFolderRemovalChunkAsync(
                        job,
                        part,
                        job.Destination ?? (job.Action == MailMessageAction.EmptyFolder ? job.Folder : "Trash"),
                        token).ConfigureAwait(false);
                    await Task.Yield();
                }
                if (store is not null)
                {
                    // The receipt covers the whole chunk's UIDs, not a single part, and is marked
                    // as a purge only for EmptyFolder.
                    var receipt = new FolderMoveReceipt(
                        chunk.Receipt,
                        job.Mailbox,
                        job.Folder,
                        job.Epoch,
                        job.Ceiling,
                        chunk.Uids,
                        "Started",
                        null,
                        null,
                        GmailIds: chunk.GmailIds,
                        TrashFolder: job.Destination ?? (job.Action == MailMessageAction.EmptyFolder ? job.Folder : "Trash"),
                        IsPurge: job.Action == MailMessageAction.EmptyFolder);
                    var headers = await _catalog.KnownFolderMoveHeadersAsync(receipt, token).ConfigureAwait(false);
                    // A set merges ids found through StoredMessageId and through source state
                    // OriginalId, so a message matched both ways is deleted once.
                    var ids = new HashSet<Guid>();
                    foreach (var batch in headers.Chunk(500))
                    {
                        foreach (var header in batch)
                        {
                            if (header.StoredMessageId is { } id)
                            {
                                ids.Add(id);
                            }
                        }
                        var states = await store.SearchSourceStatesAsync(
                            job.Mailbox.Id,
                            WorkMailEndpoint.SourceNamespace(job.Mailbox),
                            batch.Select(WorkMailEndpoint.SourceId).ToArray(),
                            token).ConfigureAwait(false);
                        foreach (var state in states.Values)
                        {
                            ids.Add(state.OriginalId);
                        }
                    }
                    foreach (var batch in ids.Chunk(500))
                    {
                        await store.ApplyFolderDeleteAsync(job.Mailbox.Id, batch, job.Operation, token).ConfigureAwait(false);
                    }
                }
            }
            await SetPresentedFolderRemovalStatusAsync(
                job,
                "Queued",
                "Saved locally · Mailbox update queued.",
                token,
                true).ConfigureAwait(false);
        }
    }
}

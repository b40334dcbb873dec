/*
 * Keeps a mailbox's local search index in step with its source: catalog headers, or saved
 * originals when a local store is given. UpdateSearchIndexAsync records the source identity and a
 * target watermark in side streams of the index. It then either backfills downward or catches up
 * upward from the stream's checkpoint, fetching the next page while applying the current one. Each
 * call handles a bounded turn of pages and tells the caller whether another turn is needed.
 * ReadProviderPageAsync needs an open session for the same mailbox and swaps the returned items
 * for catalog headers.
 */
using System.Buffers;
using System.Data.Common;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using MimeKit;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

// Connection ownership belongs in this class: UI code sends commands and renders coherent events.
internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    private async Task<bool> UpdateSearchIndexAsync(
        SqliteLocalMailStore? store, SearchIndexSlot slot, string stream, MailboxSearchIndex index,
        CancellationToken token)
    {
        var box = slot.Box;
        var identity = store?.SearchSourceIdentity ?? _catalog.SearchSourceIdentity;
        var baseStream = stream + "-source";
        var baseline = index.Watermark(baseStream);
        // A negative watermark means the side stream was never written, so the first pass pins the
        // current identity and later passes fail if the source was swapped.
        if (baseline < 0) index.Apply(baseStream, Array.Empty<LocalIndexDocument>(), Array.Empty<string>(), identity, token);
        else if (baseline != identity) throw new InvalidDataException("The search source changed.");
        var catchUp = index.Watermark(stream);
        var restorationStream = stream + "-base";
        var restore = catchUp < 0; // A base page is never committed as its complex stream's checkpoint.
        var toKnown = restore ? index.Watermark(restorationStream) : catchUp;
        // The restore target is fixed once and kept in its own stream, so later backfill turns aim
        // at the same frontier.
        if (toKnown < 0)
        {
            var frontier = store == null
                                    ? await _catalog.SearchHeaderSequenceAsync(box, token).ConfigureAwait(false)
                                    : (await store.SearchSnapshotAsync(box.Id, token).ConfigureAwait(false)).OriginalWatermark;
            toKnown = frontier;
            index.Apply(restorationStream, Array.Empty<LocalIndexDocument>(), Array.Empty<string>(), toKnown, token);
        }
        // Checkpoint -1 means nothing is indexed, so reading starts from the top. Other negatives
        // are backfill checkpoints: -5 decodes to 3, which is the next page start after a page
        // whose Last was 4.
        var base24 = catchUp == -1 ? long.MaxValue : catchUp < 0 ? -(catchUp + 2) : catchUp;
        using var logs = CancellationTokenSource.CreateLinkedTokenSource(token);
        Task<(IndexSourcePage Page, LocalSearchSourceWindow Source)>? pending = NextAsync(base24, logs.Token);
        var timing = Stopwatch.StartNew();
        try
        {
            var pagesInTurn = 0;
            while (true)
            {
                IndexSourcePage page;
                LocalSearchSourceWindow source;
                (page, source) = await pending!.ConfigureAwait(false);
                pending = null;
                using (source)
                {
                    // The first source identity remains authoritative for the entire catch-up session. Resolving it before each page turns a
                    // SQLite read on the single source connection into a slow additional transaction queued ahead of validation in the next page.
                    if (!page.More && page.Documents.Count == 0 && page.Removed.Count == 0 && toKnown > 0)
                    {
                        var latest = store == null
                            ? await _catalog.SearchHeaderSequenceAsync(box, token).ConfigureAwait(false)
                            : (await store.SearchSnapshotAsync(box.Id, token).ConfigureAwait(false)).OriginalWatermark;
                        // A final empty page with a frontier below the recorded target means the
                        // source went backwards.
                        if (toKnown > latest) throw new InvalidDataException("The search source was restored.");
                    }
                    // Backfill checkpoints are stored negative. For example, Last 4 gives -5,
                    // which never collides with a catch-up cursor. The last backfill page stores
                    // toKnown, so the next call switches to catch-up.
                    var due = restore ? (page.More ? checked(-page.Last - 1) : toKnown) : page.Last;
                    // Prefetching stops after four pages in one turn, after 500 ms, or under
                    // memory pressure. The turn then ends once this page is applied.
                    if (page.More && pagesInTurn < 3 && timing.ElapsedMilliseconds < 500 && !LocalIndexResources.Current.MemoryPressure)
                    {
                        var begin = restore ? page.Last - 1 : page.Last;
                        pending = NextAsync(begin, logs.Token);
                    }
                    // The write is skipped when the page carries no changes and the checkpoint
                    // would not move.
                    if (catchUp != due || page.Documents.Count > 0 || page.Removed.Count > 0)
                    {
                        index.Apply(stream, page.Documents, page.Removed, due, token);
                        // Its monotonic guard must precede any progress write, or an old source
                        // page could briefly expose a larger cursor than survives index recovery.
                        var progress = slot.ProgressBatch;
                        if (progress != null && progress.Backfill == restore)
                        {
                            // A progress batch only follows passes of its own mode. When Commit
                            // rejects a page, the batch is dropped and progress falls back to
                            // Indexing.
                            if (progress.Commit(store != null, page, due)) slot.Progress = progress.Snapshot();
                            else { slot.ProgressBatch = null; slot.Progress = MailboxIndexProgress.Indexing; }
                        }
                    }
                    catchUp = due;
                    if (pending == null)
                    {
                        // A finished backfill still returns true, because catch-up from toKnown
                        // has not run yet.
                        return restore || page.More;
                    }
                }
                pagesInTurn++;
            }
        }
        finally
        {
            // The linked token cancels any prefetch still running. That prefetch is then awaited
            // so its source window is disposed, and any error it raises is discarded.
            logs.Cancel();
            if (pending != null)
            {
                try { (await pending.ConfigureAwait(false)).Source.Dispose(); }
                catch (Exception) { }
            }
        }

        // One source page: headers from the catalog, originals from the local store.
        async Task<(IndexSourcePage Page, LocalSearchSourceWindow Source)> NextAsync(long begin, CancellationToken ct)
        {
            var page = store == null
                ? await _catalog.ReadSearchIndexHeadersAsync(box, restore, begin, LocalIndexResources.Current.MaxReadBatchItems, ct).ConfigureAwait(false)
                : await store.ReadSearchIndexOriginalsAsync(box, restore, begin, slot.Settings?.AttachmentContents == true, ct).ConfigureAwait(false);
            return (page, new LocalSearchSourceWindow());
        }
    }

    public async Task<ProviderPage> ReadProviderPageAsync(ProviderMailbox box, string folder, ProviderPageCursor cursor)
    {
        // A session opened for a different mailbox object counts as not connected.
        if (!_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box)
            throw new ProviderMailboxException("connect_required", null);
        var page = await ReadAndSaveProviderPageAsync(box, session, folder, cursor, _lifetime.Token).ConfigureAwait(false);
        // An empty page is returned as read, without a catalog lookup.
        if (page.Items.Count == 0) return page;
        return page with { Items = await _catalog.HeadersAsync(box, page.Items, _lifetime.Token).ConfigureAwait(false) };
    }
}

/*
 * Serves retained-mail search: it builds previews for search hits, turns provider header pages and
 * header deltas into hits, and runs a background indexer that keeps per-mailbox search index files
 * current. Each mailbox id has one SearchIndexSlot in _searchSlots, holding the current box,
 * settings, progress, open index and retry state. The slot's Gate serializes index work, while its
 * Changing counter and PumpCancellation let settings or box changes stop a running pump. A reset
 * saves the preference with the cleanup flag set before deleting files and clears the flag
 * afterwards, so an interrupted reset is finished later. RunSearchIndexerAsync pumps all retained
 * mailboxes in parallel sweeps and sleeps on _searchIndexWake when none has work left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using SelveNex.Reading;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    private async Task<RetainedSearchPreview> ReadSearchPreviewAsync(Guid id, RetainedSearchHit hit, CancellationToken token)
    {
        // The linked source lets manager shutdown (_lifetime) cancel the preview as well as the
        // caller; token is reassigned so every later await uses the combined token.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        token = cancel.Token;
        var boxes = await _catalog.RetainedMailboxesAsync(token).ConfigureAwait(false);
        // An id that matches no retained mailbox is reported as unknown_mailbox instead of
        // returning an empty preview.
        var box = boxes.SingleOrDefault(x => x.Id == id) ?? throw new ProviderMailboxException("unknown_mailbox");
        // Hits that come from a saved header are opened through the provider message path; all
        // other hits are read from the local store further down.
        if (hit.Source is RetainedSearchSource source)
        {
            var header = await ResolveSearchHeaderAsync(box, source, token).ConfigureAwait(false);
            // If the body is not cached, needs a connection, or the mailbox was removed, this
            // returns an explanatory text body with null HTML rather than failing. IsRemovedAsync
            // picks which of the two messages is shown.
            try
            {
                var opened = await OpenMessageAsync(box, header, token).ConfigureAwait(false);
                return new RetainedSearchPreview(opened.Body, opened.Html);
            }
            catch (ProviderMailboxException issue) when (issue.Code is "body_not_cached" or "connect_required" or "mailbox_removed")
            {
                var removed = await IsRemovedAsync(box, token).ConfigureAwait(false);
                return new RetainedSearchPreview(removed
                    ? "This header was retained, but its original was not downloaded before the mailbox was removed."
                    : "This message matches its saved header. Its original has not been downloaded yet. Connect this mailbox to read it, or let Get Mail finish downloading it.", null);
            }
        }
        var store = await StoreAsync(box).ConfigureAwait(false);
        var saved = await OpenRetainedSearchHitAsync(box, store, hit, token).ConfigureAwait(false);
        HtmlMailDocument? html = null;
        // A local-store failure while building the HTML view is swallowed, so the plain-text body
        // still previews and html stays null.
        try { html = await ReadHtmlPresentationAsync(box, store, saved, token).ConfigureAwait(false); } catch (LocalMailStoreException) { }
        return new RetainedSearchPreview(saved.Content.Text.Body, html);
    }

    /// <summary>
    /// Loads the visible stored original for the hit and rejects it if its source identity differs
    /// from the one the hit recorded. It then re-projects the original through a query rebuilt from
    /// the hit's open-time flags, so a message that no longer fits the hit's scope is reported as
    /// local_original_missing.
    /// </summary>
    private async Task<StoredMailMessage> OpenRetainedSearchHitAsync(
        ProviderMailbox box,
        SqliteLocalMailStore store,
        RetainedSearchHit hit,
        CancellationToken token)
    {
        var saved = await store.GetVisibleSearchOriginalAsync(box.Id, hit.Id, token).ConfigureAwait(false)
            ?? throw new ProviderMailboxException("local_original_missing");
        if (hit.OriginalSource is RetainedSearchOriginalSource original
            && (original.SourceId != saved.Content.SourceId || original.SourceNamespace != saved.Content.SourceNamespace))
            throw new ProviderMailboxException("identity_conflict");
        // The query text is "folder:Trash" for trash-only hits and empty otherwise; the folder
        // list is just the hit's FolderDisplay when folder-scoped, or null for no folder
        // restriction.
        var query = LocalSearchQuery.Parse(new RetainedSearchRequest(
            hit.TrashOnlyOnOpen ? "folder:Trash" : "", [], hit.IncludeDeletedOnOpen,
            hit.FolderScopedOnOpen ? [hit.FolderDisplay] : null));
        using var view = await _catalog.OpenSearchReadViewAsync(box, token).ConfigureAwait(false);
        var folder = SqliteLocalMailStore.SavedSearchFolder(
            saved.Content.SourceNamespace, saved.Content.SourceId, saved.Folder, query.HasFolderScope);
        // Project runs on the thread pool; the token only stops it from starting, not once it is
        // running.
        var document = await Task.Run(() => view.Project(saved,
            LocalSearchDocument.FromOriginal(saved, null, null, folder), query, hit.IncludeDeletedOnOpen), token).ConfigureAwait(false);
        // A null projection means the view hides the original. Trash-only or folder-scoped hits
        // must also still match the query, so a message moved out of that folder fails here.
        if (document is null || ((hit.TrashOnlyOnOpen || hit.FolderScopedOnOpen) && query.Match(document) is null))
            throw new ProviderMailboxException("local_original_missing");
        return saved;
    }

    internal async Task<MailboxSearchFreshness> RefreshRecentSearchMatchesAsync(
        Guid mailboxId,
        RetainedSearchRequest input,
        Func<IReadOnlyList<RetainedSearchHit>, Task> publish,
        CancellationToken token)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        var box = (await RetainedMailboxesAsync(cancel.Token).ConfigureAwait(false)).SingleOrDefault(box => box.Id == mailboxId);
        // A missing mailbox yields a result with an explanatory message instead of an exception.
        if (box is null) return new MailboxSearchFreshness(false, null, "This mailbox is unavailable.");
        // The snapshot of the request is passed on, not the caller's input object.
        return await Track(RefreshRecentSearchCoreAsync(box, input.Snapshot(), publish, cancel.Token), cancel.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches one page of provider headers against the request, then looks up the stored source
    /// state for every match in a single batch call. Each header becomes a hit carrying the stored
    /// message id when one exists.
    /// </summary>
    private async Task<IReadOnlyList<RetainedSearchHit>> MatchRecentSearchPageAsync(
        ProviderMailbox box,
        IReadOnlyList<ProviderHeader> page,
        RetainedSearchRequest request,
        CancellationToken token)
    {
        var matches = await ProviderMailboxCatalog.MatchRecentSearchHeadersAsync(
            await _catalog.HeadersAsync(box, page, token).ConfigureAwait(false), request, token, box).ConfigureAwait(false);
        // Returning early avoids opening the store when nothing matched.
        if (matches.Count == 0) return [];
        var store = await StoreAsync(box).ConfigureAwait(false);
        var sourceNamespace = WorkMailEndpoint.SourceNamespace(box);
        IReadOnlyDictionary<string, (Guid Id, long Version, LocalMailFolder Folder)> existing = await store.SearchSourceStatesAsync(
            box.Id,
            sourceNamespace,
            matches.Select(match => WorkMailEndpoint.SourceId(match.Item1)).ToArray(),
            token).ConfigureAwait(false);
        var unsaved = new List<RetainedSearchHit>();
        foreach (var (header, evidence) in matches)
        {
            var found = existing.TryGetValue(WorkMailEndpoint.SourceId(header), out var state);
            // A stored occurrence the request would not show drops the header entirely; headers
            // with no stored copy still become hits with a null id.
            if (found && !request.ShowsStoredOccurrence(state.Folder, header.Folder)) continue;
            unsaved.Add(CreateHeaderSearchHit(box, header, evidence, found ? state.Id : null));
        }
        return unsaved;
    }

    private void RequireSearchSession(ProviderMailbox box, Session session, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        RequireSession(box, session);
        // Any pause, disconnect or dropped provider connection since the session started aborts
        // the search with connection_changed.
        if (_paused.ContainsKey(box.Id) || _disconnected.ContainsKey(box.Id) || !session.Provider.IsConnected)
            throw new ProviderMailboxException("connection_changed");
    }

    internal Task<LocalSearchHeaderDelta> ReadSearchHeaderDeltaAsync(ProviderMailbox box, RetainedSearchRequest input,
        long afterSequence, CancellationToken token)
        => Track(ReadSearchHeaderDeltaCoreAsync(box, input, afterSequence, token), token);

    /// <summary>
    /// Reads header changes after afterSequence and builds hits for them. Stored states are fetched
    /// only when there are matches and the mailbox has a retained store. A stored occurrence the
    /// request hides is skipped and sets invalidate, so the caller knows the delta alone cannot
    /// update its results.
    /// </summary>
    private async Task<LocalSearchHeaderDelta> ReadSearchHeaderDeltaCoreAsync(ProviderMailbox box,
        RetainedSearchRequest input, long afterSequence, CancellationToken token)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        var ct = cancel.Token; var request = input.Snapshot();
        var page = await _catalog.ChangedSearchHeadersAsync(box, request, afterSequence, ct).ConfigureAwait(false);
        IReadOnlyDictionary<string, (Guid Id, long Version, LocalMailFolder Folder)>? saved = null;
        if (page.Matches.Count > 0 && HasRetainedStore(box))
        {
            var store = await StoreAsync(box).ConfigureAwait(false);
            var ids = page.Matches.Select(m => WorkMailEndpoint.SourceId(m.Header)).ToArray();
            saved = await store.SearchSourceStatesAsync(
                box.Id, WorkMailEndpoint.SourceNamespace(box), ids, ct).ConfigureAwait(false);
        }
        var hits = new List<RetainedSearchHit>();
        var invalidate = page.NeedsRefresh;
        var trashOnly = LocalSearchQuery.Parse(request).TargetsTrash;
        foreach (var match in page.Matches)
        {
            ct.ThrowIfCancellationRequested();
            Guid? saveInput = null;
            // When saved is null the comparison with true fails, so every hit gets a null stored
            // id.
            if (saved?.TryGetValue(WorkMailEndpoint.SourceId(match.Header), out var state) == true)
            {
                if (!request.ShowsStoredOccurrence(state.Folder, match.Header.Folder))
                {
                    invalidate = true; continue;
                }
                saveInput = state.Id;
            }
            // The hit records IncludeDeleted and the trash flag so OpenRetainedSearchHitAsync can
            // later re-check it under the same scope.
            hits.Add(CreateHeaderSearchHit(box, match.Header, match.Evidence, saveInput) with
            {
                IncludeDeletedOnOpen = request.IncludeDeleted, TrashOnlyOnOpen = trashOnly
            });
        }
        return new LocalSearchHeaderDelta(hits, page.Through, page.More, invalidate);
    }

    /// <summary>
    /// Index files for all mailboxes live under _root/search-index, separated by mailbox id.
    /// </summary>
    private string IndexDirectory => Path.Combine(_root, "search-index");

    private void WakeSearchIndexer()
    {
        // Release fails when the semaphore is already at its maximum count; a signal is then
        // already pending, so the exception is ignored.
        try { _searchIndexWake.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// One slot per mailbox id. A later call with a different box for the same id gets the existing
    /// slot, and ActiveSearchSlotAsync swaps its box.
    /// </summary>
    private SearchIndexSlot SearchSlot(ProviderMailbox box) => _searchSlots.GetOrAdd(box.Id,
        _ => new SearchIndexSlot(box));

    private static void InterruptIndexPump(SearchIndexSlot slot)
    {
        // The pump's linked source may already be disposed when it is cancelled here, so that
        // exception is ignored.
        try { Volatile.Read(ref slot.PumpCancellation)?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Returns at once when the slot already holds this box (compared with ==). Otherwise it raises
    /// Changing so new pumps skip the slot, interrupts any running pump and takes the Gate. It then
    /// resets the index for the new box in two phases around the file deletion. The preference is
    /// read before the Gate is taken.
    /// </summary>
    private async Task<SearchIndexSlot> ActiveSearchSlotAsync(ProviderMailbox box, CancellationToken token)
    {
        var slot = SearchSlot(box);
        if (slot.Box == box) return slot;
        var preface = await _catalog.SearchIndexPreferenceAsync(box, token).ConfigureAwait(false);
        Interlocked.Increment(ref slot.Changing);
        try
        {
            InterruptIndexPump(slot);
            await slot.Gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Checked again under the Gate because another caller may have swapped the box
                // while this one waited.
                if (slot.Box != box)
                {
                    await _catalog.SaveSearchPreferenceAsync(box,
                        new SearchIndexPreference(preface.Settings, true), token).ConfigureAwait(false);
                    slot.ResetRequired = true;
                    // Deletion and the second save ignore the caller's token, so once files are
                    // deleted the cleanup flag is cleared even if the caller cancels.
                    await Task.Run(() => ResetIndexFiles(slot), CancellationToken.None).ConfigureAwait(false);
                    slot.Box = box; slot.Settings = preface.Settings;
                    slot.RetryAfter = 0; slot.TriedRebuild = false;
                    await _catalog.SaveSearchPreferenceAsync(box,
                        new SearchIndexPreference(preface.Settings, false), CancellationToken.None).ConfigureAwait(false);
                    slot.ResetRequired = false;
                }
            }
            finally { slot.Gate.Release(); }
        }
        finally { Interlocked.Decrement(ref slot.Changing); }
        return slot;
    }

    internal async Task<MailboxSearchIndexSettings> GetSearchIndexSettingsAsync(ProviderMailbox box, CancellationToken token)
    {
        // Read-only coverage always reports indexing as off and never touches a slot.
        if (_readOnlyCoverage) return new MailboxSearchIndexSettings(LocalSearchIndexMode.Off, false);
        var slot = await ActiveSearchSlotAsync(box, token).ConfigureAwait(false);
        // Cached settings are returned without the Gate; only the first load takes it.
        if (slot.Settings is { } cached) return cached;
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try { return await LoadIndexSettingsAsync(slot, token).ConfigureAwait(false); }
        finally { slot.Gate.Release(); }
    }

    /// <summary>
    /// The caller must hold the Gate. A stored CleanupPending flag becomes ResetRequired, so the
    /// next pump finishes an interrupted reset.
    /// </summary>
    private async Task<MailboxSearchIndexSettings> LoadIndexSettingsAsync(SearchIndexSlot slot, CancellationToken token)
    {
        if (slot.Settings is { } cached) return cached;
        var preference = await _catalog.SearchIndexPreferenceAsync(slot.Box, token).ConfigureAwait(false);
        slot.ResetRequired = preference.CleanupPending;
        slot.Settings = preference.Settings;
        return preference.Settings;
    }

    internal async Task SetSearchIndexSettingsAsync(ProviderMailbox box, MailboxSearchIndexSettings settings,
        CancellationToken token)
    {
        // Enum.IsDefined rejects mode values outside LocalSearchIndexMode.
        if (_readOnlyCoverage || !Enum.IsDefined(settings.Mode)) throw new ProviderMailboxException("unsupported_action");
        var slot = await ActiveSearchSlotAsync(box, token).ConfigureAwait(false);
        // Changing is raised before waiting on the Gate so a running pump is cancelled and no new
        // pump starts. If the wait fails, the counter is lowered here because the outer finally is
        // not reached.
        Interlocked.Increment(ref slot.Changing); InterruptIndexPump(slot);
        try { await slot.Gate.WaitAsync(token).ConfigureAwait(false); }
        catch { Interlocked.Decrement(ref slot.Changing); throw; }
        try
        {
            // Same settings with no pending reset is a no-op, though the finally still wakes the
            // indexer.
            if (await LoadIndexSettingsAsync(slot, token).ConfigureAwait(false) == settings && !slot.ResetRequired) return;
            await _catalog.SaveSearchPreferenceAsync(box,
                new SearchIndexPreference(settings, true), token).ConfigureAwait(false);
            slot.ResetRequired = true;
            slot.Settings = settings;
            slot.Progress = MailboxIndexProgress.Changing;
            await Task.Run(() => ResetIndexFiles(slot), CancellationToken.None).ConfigureAwait(false);
            await _catalog.SaveSearchPreferenceAsync(box,
                new SearchIndexPreference(settings, false), CancellationToken.None).ConfigureAwait(false);
            slot.ResetRequired = false; slot.TriedRebuild = false; slot.RetryAfter = 0;
            // After the reset, progress shows Off or Preparing until the next pump updates it.
            slot.Progress = settings.Mode == LocalSearchIndexMode.Off ? MailboxIndexProgress.Off : MailboxIndexProgress.Preparing;
        }
        finally { Interlocked.Decrement(ref slot.Changing); slot.Gate.Release(); WakeSearchIndexer(); }
    }

    /// <summary>
    /// Callers hold the Gate. The open index is disposed before its files are deleted, and progress
    /// batch state is dropped with it.
    /// </summary>
    private void ResetIndexFiles(SearchIndexSlot slot)
    {
        slot.ProgressBatch = null; slot.ProgressCountRetryAfter = 0;
        slot.Progress = MailboxIndexProgress.Changing;
        var engine = slot.Index; slot.Index = null; engine?.Dispose();
        MailboxSearchIndex.DeleteMailboxFiles(IndexDirectory, slot.Box.Id);
    }

    internal async Task<string> GetSearchIndexStatusAsync(ProviderMailbox box, CancellationToken token) => (await ReadIndexProgressAsync(box, refreshCounts: false, token).ConfigureAwait(false)).Status;

    /// <summary>
    /// Returns a header revision and an originals watermark that callers can compare between calls.
    /// Read-only coverage uses HeaderRevision instead of the catalog sequence, and originals stays
    /// 0 when there is no retained store.
    /// </summary>
    internal async Task<(long Headers, long Originals)> SearchContentRevisionAsync(ProviderMailbox box, CancellationToken token)
    {
        var headers = _readOnlyCoverage
            ? HeaderRevision
            : await _catalog.SearchHeaderSequenceAsync(box, token).ConfigureAwait(false);
        var originals = 0L;
        if (HasRetainedStore(box))
        {
            var store = await StoreAsync(box).ConfigureAwait(false);
            originals = (await store.SearchSnapshotAsync(box.Id, token).ConfigureAwait(false)).OriginalWatermark;
        }
        return (headers, originals);
    }

    /// <summary>
    /// Background loop that ends only when _lifetime is cancelled. After a 900 ms start delay it
    /// re-reads the mailbox list each round. A catalog failure waits up to 15 s or for a wake
    /// before retrying.
    /// </summary>
    private async Task RunSearchIndexerAsync()
    {
        IReadOnlyList<ProviderMailbox>? boxes = null;
        var token = _lifetime.Token;
        try
        {
            await Task.Delay(900, token).ConfigureAwait(false);
            while (true)
            {
                try { boxes = await _catalog.RetainedMailboxesAsync(token).ConfigureAwait(false); }
                catch (ProviderMailboxException) when (!token.IsCancellationRequested)
                { boxes = null; await _searchIndexWake.WaitAsync(TimeSpan.FromSeconds(15), token).ConfigureAwait(false); continue; }
                var sweep = Stopwatch.StartNew(); bool busy;
                do
                {
                    var active = 0;
                    var workers = LocalIndexResources.Current.Workers;
                    // Parallelism is half the index workers rounded up, clamped to 1..8: 5 workers
                    // give 3, 20 give 8, and 0 gives 1.
                    await Parallel.ForEachAsync(boxes,
                        new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp((workers + 1) / 2, 1, 8),
                            CancellationToken = token, TaskScheduler = TaskScheduler.Default },
                        async (box, ct) =>
                        { if (await PumpMailboxSafelyAsync(box, ct).ConfigureAwait(false)) Interlocked.Exchange(ref active, 1); }).ConfigureAwait(false);
                    busy = active != 0;
                    if (busy) await Task.Yield();
                } while (busy && sweep.Elapsed < TimeSpan.FromSeconds(5));
                // Idle rounds wait for a wake signal or 5 s, whichever comes first.
                if (!busy) await _searchIndexWake.WaitAsync(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
                boxes = null;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Skips a slot that is backing off or being changed. A cancellation that did not come from the
    /// indexer token, such as an interrupted pump, just reports no work.
    /// </summary>
    private async Task<bool> PumpMailboxSafelyAsync(ProviderMailbox box, CancellationToken token)
    {
        var slot = SearchSlot(box);
        if (Environment.TickCount64 < Volatile.Read(ref slot.RetryAfter) || Volatile.Read(ref slot.Changing) != 0) return false;
        try { slot = await ActiveSearchSlotAsync(box, token).ConfigureAwait(false);
            return await PumpSearchIndexAsync(slot, token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // Other failures mark the slot Unavailable and back off for 30 s, measured in
            // TickCount64 milliseconds.
            slot.Progress = MailboxIndexProgress.Unavailable;
            Volatile.Write(ref slot.RetryAfter, Environment.TickCount64 + 30000);
            // SQLite codes 11 and 26 (corrupt database, not a database), decryption failures and
            // bad data allow one rebuild. The slot is flagged for reset, its backoff is cleared
            // and true keeps the sweep going, so the next pump deletes and rebuilds the files.
            // TriedRebuild is cleared only by a settings or box change.
            if (ex is SqliteException { SqliteErrorCode: 11 or 26 } or CryptographicException or InvalidDataException)
            {
                await slot.Gate.WaitAsync(token).ConfigureAwait(false);
                try { if (!slot.TriedRebuild) { slot.TriedRebuild = true; slot.ResetRequired = true; slot.RetryAfter = 0; return true; } }
                finally { slot.Gate.Release(); }
            }
            return false;
        }
    }

    /// <summary>
    /// Runs one indexing step for a slot under its Gate and returns whether more work remains.
    /// </summary>
    private async Task<bool> PumpSearchIndexAsync(SearchIndexSlot slot, CancellationToken token)
    {
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        using var pump = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // The pump's source is published before Changing is read. A changer that raised
            // Changing before this point is seen here, and one that raises it later cancels this
            // pump through PumpCancellation.
            Volatile.Write(ref slot.PumpCancellation, pump);
            if (Volatile.Read(ref slot.Changing) != 0) return false;
            token = pump.Token;
            var settings = await LoadIndexSettingsAsync(slot, token).ConfigureAwait(false);
            // Finishes a pending reset, whether from an interrupted change or a corruption
            // rebuild.
            if (slot.ResetRequired)
            {
                ResetIndexFiles(slot);
                await _catalog.SaveSearchPreferenceAsync(slot.Box,
                    new SearchIndexPreference(settings, false), token).ConfigureAwait(false);
                slot.ResetRequired = false;
            }
            if (settings.Mode == LocalSearchIndexMode.Off) return false;
            // The index is opened lazily and kept in the slot until a reset disposes it.
            // WindowsLocalMailProtection is used when no _protection was supplied.
            var engine = slot.Index ??= MailboxSearchIndex.Open(IndexDirectory,
                slot.Box.Id, slot.Box.ConnectionId, settings.Mode, _protection ?? new WindowsLocalMailProtection());
            var store = HasRetainedStore(slot.Box) ? await StoreAsync(slot.Box).ConfigureAwait(false) : null;
            var now = Environment.TickCount64;
            // Progress counts are prepared only while someone watches and no count backoff is
            // active. A failure drops the batch and retries counts after 15 s, while cancellation
            // is rethrown.
            if (Volatile.Read(ref slot.ProgressWatchUntil) > now && slot.ProgressCountRetryAfter <= now)
            {
                try { await PrepareIndexProgressAsync(slot, engine, store, token).ConfigureAwait(false); }
                catch when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                catch (Exception ex) when (ex is SqliteException or ProviderMailboxException or LocalMailStoreException or IOException)
                { slot.ProgressBatch = null; slot.ProgressCountRetryAfter = now + 15000; }
            }
            else slot.ProgressBatch = null;
            // Headers are indexed first without a store; originals only when a retained store
            // exists. A true result from either means more work remains.
            var moreHeaders = await UpdateSearchIndexAsync(null, slot, "headers", engine, token).ConfigureAwait(false);
            var originals = store is not null && await UpdateSearchIndexAsync(
                store, slot, "originals", engine, token).ConfigureAwait(false);
            // The cache is trimmed only when both passes report no remaining work.
            if (!moreHeaders && !originals) engine.TrimIdleCache();
            if (moreHeaders || originals) slot.Progress = slot.ProgressBatch?.Snapshot() ?? MailboxIndexProgress.Indexing;
            else { slot.Progress = MailboxIndexProgress.UpToDate; slot.ProgressBatch = null; }
            return moreHeaders || originals;
        }
        finally { Volatile.Write(ref slot.PumpCancellation, null); slot.Gate.Release(); }
    }
}

using System.Text.Json;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

// Local search members used by ProviderMailboxManager.SearchIndex.cs, .SearchIndexUpdate.cs and
// .RetainedSearch.cs, over the index engine and the catalog and store.
internal sealed partial class ProviderMailboxManager
{
    /// <summary>IMAP names INBOX case-insensitively; every other folder name is compared as it is.</summary>
    private static string NormalizeProviderSearchFolderName(string name) =>
        string.Equals(name, "INBOX", StringComparison.OrdinalIgnoreCase) ? "INBOX" : name;

    /// <summary>
    /// The index candidates of both streams for one search. A stream that was never indexed, a
    /// query with no usable term or too many candidates gives no scope, and the search scans.
    /// </summary>
    private async Task<IndexedSearchInputs> GetIndexedSearchInputsAsync(ProviderMailbox box, LocalSearchQuery query,
        bool includeDeleted, long headerWatermark, long originalSpan, SqliteLocalMailStore store, CancellationToken token)
    {
        var none = new IndexedSearchInputs(null!, null!, false, null);
        if (_readOnlyCoverage) return none;
        var settings = await GetSearchIndexSettingsAsync(box, token).ConfigureAwait(false);
        var slot = SearchSlot(box);
        var terms = query.CandidateTerms();
        if (settings.Mode == LocalSearchIndexMode.Off || slot.ResetRequired || slot.Index is not { } engine || terms.Count == 0)
            return none;
        return await Task.Run(() =>
        {
            var headers = headerWatermark > 0 ? Scope(engine, "headers", terms, token) : null;
            var originals = originalSpan >= 0 ? Scope(engine, "originals", terms, token) : null;
            return new IndexedSearchInputs(headers!, originals!, settings.AttachmentContents, engine.Generation);
        }, token).ConfigureAwait(false);

        // A finished stream is covered through its watermark; during the first pass the rows at or
        // below the resume position are not indexed yet and are scanned.
        static IndexSearchScope? Scope(MailboxSearchIndex engine, string stream, IReadOnlyList<LocalIndexTerm> terms, CancellationToken token)
        {
            var keys = engine.Candidates(stream, terms, 10_000, out var watermark, token);
            if (keys is null || watermark == -1) return null;
            return watermark >= 0
                ? new IndexSearchScope(JsonSerializer.Serialize(keys), 0, watermark)
                : new IndexSearchScope(JsonSerializer.Serialize(keys), -(watermark + 2), Math.Max(0, engine.Watermark(stream + "-base")));
        }
    }

    /// <summary>The indexer's progress; refreshCounts asks the indexer to count for the next minute.</summary>
    private async Task<MailboxIndexProgress> ReadIndexProgressAsync(ProviderMailbox box, bool refreshCounts, CancellationToken token)
    {
        if (_readOnlyCoverage) return MailboxIndexProgress.Off;
        var settings = await GetSearchIndexSettingsAsync(box, token).ConfigureAwait(false);
        if (settings.Mode == LocalSearchIndexMode.Off) return MailboxIndexProgress.Off;
        var slot = SearchSlot(box);
        if (refreshCounts)
        {
            Volatile.Write(ref slot.ProgressWatchUntil, Environment.TickCount64 + 60_000);
            WakeSearchIndexer();
        }
        return slot.Progress;
    }

    /// <summary>
    /// Starts a counted pass: the totals are the rows still to read, bounded by the source
    /// sequences (a first pass reads every saved row, a later one the changes after its checkpoint).
    /// </summary>
    private async Task PrepareIndexProgressAsync(SearchIndexSlot slot, MailboxSearchIndex engine, SqliteLocalMailStore? store,
        CancellationToken token)
    {
        if (slot.ProgressBatch != null) return;
        var headerMark = engine.Watermark("headers");
        var originalMark = store == null ? 0 : engine.Watermark("originals");
        var backfill = headerMark < 0 || originalMark < 0;
        var headers = await _catalog.SearchHeaderSequenceAsync(slot.Box, token).ConfigureAwait(false);
        var (journal, messages) = store == null ? (0L, 0L) : await store.SearchSnapshotAsync(slot.Box.Id, token).ConfigureAwait(false);
        slot.ProgressBatch = backfill
            ? new IndexProgressBatch(true, headerMark < 0 ? headers : 0, originalMark < 0 ? messages : 0)
            : new IndexProgressBatch(false, Math.Max(0, headers - headerMark), Math.Max(0, journal - originalMark));
        slot.Progress = slot.ProgressBatch.Snapshot();
    }

    /// <summary>
    /// Reads the newest pages of each searched folder from the server so matches newer than the
    /// saved headers are published; current only when every folder was covered.
    /// </summary>
    private async Task<MailboxSearchFreshness> RefreshRecentSearchCoreAsync(ProviderMailbox box, RetainedSearchRequest request,
        Func<IReadOnlyList<RetainedSearchHit>, Task> publish, CancellationToken token)
    {
        var checkpoint = await _catalog.SearchMailboxCheckpointAsync(box, token).ConfigureAwait(false);
        if (!_sessions.TryGetValue(box.Id, out var session) || session.Mailbox != box)
            return new MailboxSearchFreshness(false, checkpoint?.CheckedAt, "Connect this mailbox to check the server for new matches.");
        var query = LocalSearchQuery.Parse(request);
        var inventory = await _catalog.SearchInventoryAsync(box.Id, token).ConfigureAwait(false);
        var covered = true;
        try
        {
            foreach (var folder in inventory.Folders.Where(f => query.ContainsFolder(f.Path, NormalizeProviderSearchFolderName)))
                covered &= (await ScanRecentSearchPagesAsync(box, folder.Path, session, request, publish, 4, token).ConfigureAwait(false)).Covered;
        }
        catch (ProviderMailboxException issue) when (issue.Code is "connection_changed" or "folder_changed")
        {
            return new MailboxSearchFreshness(false, checkpoint?.CheckedAt, "The connection or a folder changed while checking. Try again.");
        }
        if (!covered) return new MailboxSearchFreshness(false, checkpoint?.CheckedAt, "Some folders hold more new mail than one check reads.");
        var now = DateTimeOffset.UtcNow;
        await _catalog.SaveSearchMailboxCheckpointAsync(box, now, token).ConfigureAwait(false);
        return new MailboxSearchFreshness(true, now);
    }
}

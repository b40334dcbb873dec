/*
 * Runs one page of a retained-mail search for an account, resuming from a cursor when one is
 * given. The cursor is checked against the query fingerprint, the mailbox folder inventory and the
 * connection. The index inputs are then taken from the plan saved under that cursor, or built
 * fresh on the first page. Header matches are read folder by folder through the catalog first; the
 * local store's original-message search follows, with hits already returned, or pending removal,
 * filtered out. Every page that carries a next cursor is saved with its index inputs, so the
 * following call reuses the same inputs or fails with SearchChangedException when they no longer
 * match the live index.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    async Task<RetainedSearchPage> IRetainedMailSearch.SearchAsync(
        Guid id,
        RetainedSearchRequest input,
        RetainedSearchCursor? cursor,
        CancellationToken token
    )
    {
        // Linking the caller's token with the manager lifetime token and reassigning it means
        // every later await stops on either cancellation.
        using var search = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        token = search.Token;
        // The snapshot is taken once so the fingerprint compared here is the same request used by
        // every later search call.
        var inputSearchRequest = input.Snapshot();
        if (cursor is not null && (cursor.AccountId != id || cursor.Fingerprint != inputSearchRequest.Fingerprint))
        {
            throw new ArgumentException("Search continuation belongs to another query or mailbox.");
        }
        var box = await _catalog.SearchInventoryAsync(id, token).ConfigureAwait(false);
        var generation = box.Box;
        var mailboxFolders = box.Fingerprint;
        var query = LocalSearchQuery.Parse(inputSearchRequest);
        var folders = query.HasFolderScope
            ? box.Folders.Where(folder =>
                query.ContainsFolder(folder.Path, NormalizeProviderSearchFolderName)).ToArray()
            : box.Folders;
        // The folder inventory fingerprint is stored in the cursor, so adding, removing or
        // renaming folders between pages ends the continuation.
        if (cursor is not null && cursor.FolderScope != mailboxFolders) throw new SearchChangedException();
        // A folder scope that matches no folder yields an empty final page with no next cursor,
        // before any store is opened.
        if (folders.Length == 0 && query.HasFolderScope)
        {
            return new RetainedSearchPage([], null, 0, 0, 0);
        }
        var store = await StoreAsync(generation).ConfigureAwait(false);
        var start = await store.SearchSnapshotAsync(id, token).ConfigureAwait(false);
        IndexedSearchInputs indexed;
        if (cursor is not null && _searchContinuationPlans.TryGetValue(cursor, out var savedInputs))
        {
            var liveIndex = SearchSlot(generation);
            // Saved inputs are rejected if the index needs a reset, its generation changed, or the
            // saved header or original watermark is ahead of the current one.
            if (liveIndex.ResetRequired
                || savedInputs.Generation is { } sameGeneration
                && liveIndex.Index?.Generation != sameGeneration
                || savedInputs.Headers is not null && savedInputs.Headers.Watermark > box.HeaderWatermark
                || savedInputs.Originals is not null
                && savedInputs.Originals.Watermark > start.OriginalWatermark)
            {
                throw new SearchChangedException();
            }
            indexed = savedInputs;
        }
        else
        {
            // When the snapshot has no messages (MessageWatermark 0), -1 is passed in place of the
            // original watermark.
            var originalSpan = start.MessageWatermark == 0
                ? -1L
                : start.OriginalWatermark;
            indexed = await GetIndexedSearchInputsAsync(
                generation,
                query,
                inputSearchRequest.IncludeDeleted,
                box.HeaderWatermark,
                originalSpan,
                store,
                token).ConfigureAwait(false);
        }
        // Read-only coverage forces the Off mode without attachment contents, whatever the slot's
        // settings are.
        var configuration = _readOnlyCoverage
            ? new MailboxSearchIndexSettings(LocalSearchIndexMode.Off, false)
            : SearchSlot(generation).Settings;
        var indexState = $"{configuration.Mode}/{configuration.AttachmentContents}";
        var indexGeneration = indexed.Generation is { } guid ? guid.ToString("N") : null;
        // For example, Off mode without attachments gives "Off/False", or "Off/False/" plus 32 hex
        // digits when there is an index generation; a resumed cursor must match one of these two
        // forms.
        var indexIdentity = cursor?.SearchIndexIdentity ?? (indexGeneration is null
            ? indexState
            : $"{indexState}/{indexGeneration}");
        if (indexIdentity != indexState && indexIdentity != $"{indexState}/{indexGeneration}")
            throw new SearchChangedException();
        if (cursor is null)
        {
            // A first-page cursor starts from the current snapshot watermarks and an empty set of
            // returned original ids.
            cursor = new(
                id,
                inputSearchRequest.Fingerprint,
                start.OriginalWatermark,
                long.MaxValue,
                start.MessageWatermark,
                query.RequiresOriginal ? null : 0,
                null,
                generation.ConnectionId,
                mailboxFolders,
                null,
                ImmutableHashSet<Guid>.Empty)
            {
                SearchIndexIdentity = indexIdentity,
                TracksReadOrFlag = query.TracksReadOrFlag
            };
        }
        else if (cursor.ConnectionId != generation.ConnectionId
                 || cursor.OriginalCeiling is null
                 || cursor.OriginalCeiling < 0
                 || cursor.BeforeSequence <= 0
                 || cursor.HeaderFolder is < 0
                 || cursor.ReturnedOriginalIds is null
                 || cursor.ReturnedOriginalIds.Count > 100_000)
        {
            throw new ArgumentException("Search continuation belongs to another query or mailbox.");
        }
        if (cursor.Watermark != start.OriginalWatermark)
        {
            // Validation is needed only when the store's original watermark has moved on since the
            // cursor was created.
            await store.ValidateSearchSnapshotAsync(id, cursor, token).ConfigureAwait(false);
        }
        var stopwatch = Stopwatch.StartNew();
        var examined = 0;
        // Header phase: HeaderFolder indexes into the scoped folder list. Going past its end
        // clears the header fields and falls through to the original phase.
        while (cursor.HeaderFolder is { } index)
        {
            if (index >= folders.Length)
            {
                cursor = cursor with { HeaderFolder = null, HeaderBeforeKey = null, HeaderMembership = null };
                break;
            }
            var batch = await _catalog.SearchHeadersAsync(
                generation,
                folders[index].Path,
                inputSearchRequest,
                cursor.HeaderBeforeKey,
                token,
                indexed.Headers,
                cursor.HeaderReadWindow).ConfigureAwait(false);
            // The membership captured with a partly read folder must still hold, otherwise keys
            // after HeaderBeforeKey could skip or repeat messages.
            if (cursor.HeaderMembership is { } expected
                && expected != batch.Membership)
            {
                throw new SearchChangedException();
            }
            examined += batch.Examined;
            var hits = new List<RetainedSearchHit>();
            string? last = null;
            // Source states for the whole batch are looked up in one call, keyed by the provider
            // source id of each header.
            var sources = await store.SearchSourceStatesAsync(
                id,
                WorkMailEndpoint.SourceNamespace(generation),
                batch.Matches.Select(match => WorkMailEndpoint.SourceId(match.Header)).ToArray(),
                token,
                cursor).ConfigureAwait(false);
            foreach (var match in batch.Matches)
            {
                token.ThrowIfCancellationRequested();
                var header = match.Header;
                var hasSource = sources.TryGetValue(
                    WorkMailEndpoint.SourceId(header),
                    out var source);
                // Headers whose stored copy lives in a folder the request does not show are
                // skipped and do not count toward the page.
                if (hasSource && !inputSearchRequest.ShowsStoredOccurrence(
                        source.Folder,
                        header.Folder))
                    continue;
                hits.Add(CreateHeaderSearchHit(
                    generation,
                    header,
                    match.Evidence,
                    hasSource ? source.OriginalId : null));
                // Originals at or below the ceiling are recorded so the original phase can drop
                // them as duplicates; a new id beyond 100,000 fails with search_match_limit.
                if (hasSource && source.Sequence <= cursor.OriginalCeiling)
                {
                    if (cursor.ReturnedOriginalIds.Count >= 100_000
                        && !cursor.ReturnedOriginalIds.Contains(source.OriginalId))
                    {
                        throw new ProviderMailboxException("search_match_limit", null);
                    }
                    cursor = cursor with
                    {
                        ReturnedOriginalIds = cursor.ReturnedOriginalIds.Add(
                            source.OriginalId)
                    };
                }
                last = match.Key;
                // At 50 hits the loop stops, and last holds the key of the 50th match, which
                // becomes the resume point.
                if (hits.Count == 50) break;
            }
            // The next read window follows the hit rate: 400 examined for 10 matches gives 2000,
            // clamped to 500; 60 for 20 gives 150; no matches gives 500.
            var window = batch.Matches.Count == 0
                ? 500
                : Math.Clamp(
                    50 * batch.Examined
                        / batch.Matches.Count,
                    50,
                    500);
            cursor = cursor with { HeaderReadWindow = window };
            // A full page resumes after its last key; otherwise the batch's own BeforeKey
            // continues this folder; otherwise the next folder starts with the window reset to 50.
            cursor = hits.Count == 50
                ? cursor with
                {
                    HeaderBeforeKey = last,
                    HeaderMembership = batch.Membership
                }
                : batch.BeforeKey is { } resume
                    ? cursor with
                    {
                        HeaderBeforeKey = resume,
                        HeaderMembership = batch.Membership
                    }
                    : cursor with
                    {
                        HeaderFolder = index + 1,
                        HeaderBeforeKey = null,
                        HeaderMembership = null,
                        HeaderReadWindow = 50
                    };
            // An empty batch loops on to further folders in the same call until the progress
            // interval passes.
            if (hits.Count > 0 || stopwatch.Elapsed >= SearchProgressInterval)
            {
                return RememberContinuation(new RetainedSearchPage(
                    hits,
                    cursor,
                    examined,
                    0,
                    0));
            }
        }
        // An original ceiling of 0 means the query is answered by headers alone, so the search
        // ends here without a cursor.
        if (cursor.OriginalCeiling == 0)
        {
            return RememberContinuation(new([], null, examined, 0, 0));
        }
        var unavailableBodies = 0;
        var unavailableAttachments = 0;
        // Original phase: at most 20 store pages (folderIndex 0 to 19) are read per call before a
        // page is returned anyway.
        for (var folderIndex = 0; ; folderIndex++)
        {
            RetainedSearchPage next;
            // The rendered read view is held only for the duration of one store search.
            using (var renderedSearch = await _catalog.OpenSearchReadViewAsync(generation, token)
                       .ConfigureAwait(false))
            {
                next = await store.SearchAsync(
                    id,
                    inputSearchRequest,
                    cursor,
                    token,
                    indexed.Originals,
                    indexed.Attachments,
                    generation,
                    renderedSearch).ConfigureAwait(false);
            }
            examined += next.Examined;
            unavailableBodies += next.UnavailableBodies;
            unavailableAttachments += next.UnavailableAttachments;
            // The identity is copied onto the store's next cursor so the identity check passes on
            // the following call.
            next = next with
            {
                Next = next.Next is null ? null : next.Next with
                {
                    SearchIndexIdentity = indexIdentity
                }
            };
            // Drops originals already returned as header hits in earlier pages.
            next = next with
            {
                Hits = next.Hits.Where(hit => hit.OriginalId is not { } originalId
                    || !cursor.ReturnedOriginalIds.Contains(originalId)).ToArray()
            };
            var hidden = await _catalog.PendingSearchRemovalsAsync(
                generation,
                next.Hits,
                token).ConfigureAwait(false);
            // With IncludeDeleted and no folder scope, pending removals stay visible but are
            // flagged PendingDelete; in every other case they are removed.
            next = next with
            {
                Hits = inputSearchRequest.IncludeDeleted && !query.HasFolderScope
                    ? next.Hits.Select(hit => hit.OriginalId is not { } originalId || !hidden.Contains(originalId)
                        ? hit
                        : hit with { PendingDelete = true }).ToArray()
                    : next.Hits.Where(hit => hit.OriginalId is null || !hidden.Contains(hit.OriginalId.Value)).ToArray()
            };
            // Counters are totals across all loops of this call, not the last store page alone.
            if (next.Hits.Count > 0 || next.Next is null
                 || folderIndex >= 19
                 || stopwatch.Elapsed >= SearchProgressInterval)
            {
                return RememberContinuation(next with
                {
                    Examined = examined,
                    UnavailableBodies = unavailableBodies,
                    UnavailableAttachments = unavailableAttachments
                });
            }
            // Nothing was returned yet, so the search continues from the store's cursor within
            // this call.
            cursor = next.Next!;
        }

        // Saving the inputs under the returned cursor is what lets the next call take the
        // saved-inputs path instead of rebuilding them.
        RetainedSearchPage RememberContinuation(RetainedSearchPage page)
        {
            if (page.Next is not null)
                _searchContinuationPlans.AddOrUpdate(page.Next, indexed);
            return page;
        }
    }
}

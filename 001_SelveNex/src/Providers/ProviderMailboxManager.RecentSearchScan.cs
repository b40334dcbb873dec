/*
 * Scans a folder's headers newest first, one page at a time, matching each page against the
 * retained search and publishing any hits, until it reaches the folder's end, the stored
 * checkpoint or the page limit. The first page fixes the UID validity and ceiling that later pages
 * must match, so any drift throws folder_changed. A covered scan advances the checkpoint.
 */
using SelveNex.Intelligence;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    private async Task<(bool Covered, int Pages)> ScanRecentSearchPagesAsync(
        ProviderMailbox box,
        string folder,
        Session session,
        RetainedSearchRequest request,
        Func<IReadOnlyList<RetainedSearchHit>, Task> publish,
        int pageLimit,
        CancellationToken token)
    {
        SearchFolderCheckpoint checkpoint = await _catalog.SearchFolderCheckpointAsync(box, folder, token).ConfigureAwait(continueOnCapturedContext: false);
        ProviderPageCursor? cursor = null;
        uint epoch = 0u;
        uint ceiling = 0u;
        uint oldest = uint.MaxValue;
        for (int pageNumber = 1; pageNumber <= pageLimit; pageNumber++)
        {
            RequireSearchSession(box, session, token);
            ProviderPage page = await ReadAndSaveProviderPageAsync(box, session, folder, cursor, token).ConfigureAwait(continueOnCapturedContext: false);
            RequireSearchSession(box, session, token);
            if (page.Items.Count == 0)
            {
                // Covered only for an empty folder: first page, no cursor and nothing observed.
                return (cursor == null && page.Next == null && page.ObservedCount == 0, pageNumber);
            }
            if (cursor == null)
            {
                // With no next cursor the ceiling is derived, so a highest UID of 41 gives 42;
                // checked makes overflow throw.
                epoch = page.Next?.UidValidity ?? page.Items[0].UidValidity;
                ceiling = page.Next == null
                    ? checked(page.Items.Max((ProviderHeader header) => header.Uid) + 1u)
                    : page.Next.UidNext;
            }
            ProviderPageCursor? next = page.Next;
            // Headers must share the epoch, be unique and stay below both the ceiling and every
            // UID of earlier pages; the next cursor must repeat epoch, ceiling and count and move
            // BeforeIndex strictly down.
            bool consistent = !page.Items.Any((ProviderHeader header) => header.UidValidity != epoch || header.Uid >= ceiling || header.Uid >= oldest)
                && page.Items.Select((ProviderHeader header) => header.Uid).Distinct().Count() == page.Items.Count
                && (next == null
                    || (next.UidValidity == epoch
                        && next.UidNext == ceiling
                        && next.Count == page.ObservedCount
                        && next.BeforeIndex >= 0
                        && (cursor == null || (next.Count == cursor.Count && next.BeforeIndex < cursor.BeforeIndex))));
            if (!consistent)
            {
                throw new ProviderMailboxException("folder_changed", null);
            }
            IReadOnlyList<RetainedSearchHit> hits = await MatchRecentSearchPageAsync(box, page.Items, request, token).ConfigureAwait(continueOnCapturedContext: false);
            RequireSearchSession(box, session, token);
            if (hits.Count > 0)
            {
                await publish(hits).WaitAsync(token).ConfigureAwait(continueOnCapturedContext: false);
            }
            // Hits are already published, but a source issue keeps the scan from counting as
            // covered.
            if (page.Items.Any((ProviderHeader header) => header.SourceIssue != null))
            {
                return (false, pageNumber);
            }
            oldest = page.Items.Min((ProviderHeader header) => header.Uid);
            bool sameEpoch = checkpoint != null && checkpoint.Epoch == epoch;
            bool reachedEnd = page.Next == null && (cursor != null || page.ObservedCount == page.Items.Count);
            // For example, with a checkpoint ceiling of 500 in the same epoch, a later page whose
            // oldest UID is 480 stops the scan here.
            bool reachedCheckpoint = sameEpoch && (cursor != null || page.Next != null) && oldest < checkpoint!.HeaderCeiling;
            if (reachedEnd || reachedCheckpoint)
            {
                // A higher stored ceiling is kept, not lowered.
                if (sameEpoch && ceiling < checkpoint!.HeaderCeiling)
                {
                    return (true, pageNumber);
                }
                // A new epoch resets the body ceiling to 1.
                SearchFolderCheckpoint updated = new SearchFolderCheckpoint(epoch, ceiling, sameEpoch ? checkpoint!.BodyCeiling : 1u);
                RequireSearchSession(box, session, token);
                await _catalog.SaveSearchFolderCheckpointAsync(box, folder, updated, token).ConfigureAwait(continueOnCapturedContext: false);
                return (true, pageNumber);
            }
            cursor = page.Next;
            if (cursor == null)
            {
                // Reached only from a first page that holds fewer headers than were observed.
                return (false, pageNumber);
            }
        }
        // Hitting the limit leaves the checkpoint unsaved.
        return (false, pageLimit);
    }
}

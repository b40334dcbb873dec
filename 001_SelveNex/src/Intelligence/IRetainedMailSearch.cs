/*
 * Searches retained mail in one mailbox a page at a time, resuming from an optional cursor, and
 * loads a preview for a single hit.
 */
namespace SelveNex.Intelligence;

internal interface IRetainedMailSearch
{
    Task<RetainedSearchPage> SearchAsync(
        Guid mailboxId,
        RetainedSearchRequest request,
        RetainedSearchCursor? cursor,
        CancellationToken token);
    Task<RetainedSearchPreview> ReadPreviewAsync(
        Guid mailboxId,
        RetainedSearchHit hit,
        CancellationToken token);
}

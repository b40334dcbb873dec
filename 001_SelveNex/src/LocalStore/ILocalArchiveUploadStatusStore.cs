namespace SelveNex.LocalStore;

// Public read contract for reliability UI and CAS reconciliation.
// It discloses no object keys or provider message identifiers.
internal interface ILocalArchiveUploadStatusStore
{
    /// <summary>
    /// Paged by sequence; beforeSequence continues from an earlier page, and limit caps each page.
    /// </summary>
    Task<LocalArchiveUploadStatusPage>
    ReadUploadStatusAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        DateTimeOffset now,
        int limit = 10,
        long? beforeSequence = null,
        CancellationToken cancellationToken = default,
        bool consentHistory = false);
}

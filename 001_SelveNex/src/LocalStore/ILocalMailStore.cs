/*
 * Per-account local mail store. It registers accounts and imports messages, which can then be
 * read, listed by folder in pages and changed through mutations. Raw MIME, attachments and earlier
 * content revisions stay readable, and a journal is read in order by sequence. Async disposal ends
 * the store.
 */
namespace SelveNex.LocalStore;

internal interface ILocalMailStore : IAsyncDisposable
{
    Task EnsureAccountAsync(
        Guid accountId,
        string displayName,
        CancellationToken cancellationToken = default);

    Task<StoredMailMessage> ImportAsync(
        LocalMailImport message,
        CancellationToken cancellationToken = default);

    Task<StoredMailMessage> GetAsync(
        Guid accountId,
        Guid messageId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pages by sequence number through beforeSequence, returning at most limit messages per call
    /// (100 by default).
    /// </summary>
    Task<LocalMailPage> ListAsync(
        Guid accountId,
        LocalMailFolder? folder = null,
        long? beforeSequence = null,
        int limit = 100,
        CancellationToken cancellationToken = default);

    Task<StoredMailMessage> MutateAsync(
        LocalMailMutation mutation,
        CancellationToken cancellationToken = default);

    // Reconciliation after a provider action succeeds but the process stops
    // before updating Mail's local projection. This never appends an edit;
    // journal replay can restore the original immutable raw body verbatim.
    Task<StoredMailContent> GetContentRevisionAsync(
        Guid accountId,
        Guid messageId,
        int revision,
        CancellationToken cancellationToken = default);

    Task<byte[]> ReadRawMimeAsync(
        Guid accountId,
        Guid messageId,
        int? contentRevision = null,
        CancellationToken cancellationToken = default);

    Task<byte[]> ReadAttachmentAsync(
        Guid accountId,
        Guid messageId,
        string attachmentKey,
        int? contentRevision = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns journal entries after afterSequence, at most limit per call (100 by default), so
    /// callers resume from the last sequence they read.
    /// </summary>
    Task<IReadOnlyList<LocalMailJournalEntry>> ReadJournalAsync(
        Guid accountId,
        long afterSequence = 0,
        int limit = 100,
        CancellationToken cancellationToken = default);

    Task VerifyIntegrityAsync(CancellationToken cancellationToken = default);
}

namespace SelveNex.LocalStore;

// Internal lease token boundary. Only the ingestion worker may carry it,
// and no public encoding or wire message format may expose it.
internal interface ILocalArchiveUploadStore
{
    /// <summary>
    /// Upload states are keyed by account and target; every lease method needs the same pair.
    /// </summary>
    Task<LocalArchiveCaptureResult> CaptureAsync(
        LocalArchiveCapture capture,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Leases expire after leaseDuration from now; onlyUploadId narrows the batch to one upload.
    /// </summary>
    Task<IReadOnlyList<LocalArchiveUploadLease>> LeasePendingAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        DateTimeOffset now,
        TimeSpan leaseDuration,
        int limit = 10,
        CancellationToken cancellationToken = default,
        Guid? onlyUploadId = null);

    /// <summary>
    /// Reads need the live lease token, so an expired or taken lease cannot read the MIME.
    /// </summary>
    Task<byte[]> ReadUploadMimeAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        Guid uploadId,
        Guid leaseToken,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A renewal returns a lease with a fresh expiry; the worker must keep using the current token.
    /// </summary>
    Task<LocalArchiveUploadLease>
    RenewLeaseAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        Guid uploadId,
        Guid leaseToken,
        DateTimeOffset now,
        TimeSpan leaseDuration,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// acceptedBytes records how far the remote side has taken the upload.
    /// </summary>
    Task RecordProgressAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        Guid uploadId,
        Guid leaseToken,
        long acceptedBytes,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gives the lease back with a retry time and a stored error code.
    /// </summary>
    Task RetryAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        Guid uploadId,
        Guid leaseToken,
        DateTimeOffset retryAt,
        string errorCode,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Blocked uploads wait for ResumeBlockedAsync rather than a timed retry.
    /// </summary>
    Task BlockAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        Guid uploadId,
        Guid leaseToken,
        DateTimeOffset now,
        string errorCode,
        CancellationToken cancellationToken = default);

    // Fresh-authority recovery must prove the same target, unchanged
    // local target generation, lease/attempt lineage, stable failure cause, and
    // still-accepted digest before any inactive auth row is reactivated.
    Task ResumeBlockedAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        Guid uploadId,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The receipt proves remote acceptance; the upload leaves the pending set.
    /// </summary>
    Task CompleteAsync(
        Guid localAccountId,
        ArchiveUploadTarget target,
        Guid uploadId,
        Guid leaseToken,
        ArchiveUploadReceipt receipt,
        DateTimeOffset now,
        CancellationToken cancellationToken = default);
}

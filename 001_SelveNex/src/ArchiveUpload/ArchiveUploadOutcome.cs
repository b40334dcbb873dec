/*
 * Result codes an archive upload attempt reports, from no work to failure.
 */
namespace SelveNex.ArchiveUpload;

internal enum ArchiveUploadOutcome
{
    NoWork,
    Busy,
    OriginalRetained,
    RetryScheduled,
    RequiresAttention,
    LeaseLost,
    StorageUnavailable,
    Failed
}

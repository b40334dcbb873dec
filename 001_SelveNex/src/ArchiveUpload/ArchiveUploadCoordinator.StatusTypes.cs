/*
 * Holds an upload's received byte count, retention state and receipt.
 */
using SelveNex.LocalStore;

namespace SelveNex.ArchiveUpload;

internal sealed record ArchiveIngestionStatus(
    Guid UploadId, long ReceivedBytes, string RetentionState, ArchiveUploadReceipt Receipt);

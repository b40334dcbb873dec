/*
 * Supplies ingestion authorization for an archive upload target; the result may be null.
 */
using SelveNex.LocalStore;

namespace SelveNex.ArchiveUpload;

internal interface IArchiveIngestionAuthorizationProvider
{
    ValueTask<ArchiveIngestionAuthorization?> GetAsync(
        ArchiveUploadTarget target,
        CancellationToken cancellationToken);
}

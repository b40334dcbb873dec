/*
 * Creates an archive key for a request id, or recovers an existing archive's key, from the given
 * key access.
 */
namespace SelveNex.Archives;

internal interface IArchiveKeyRecovery
{
    Task<ArchiveRecoveredKey> CreateAsync(
        ArchiveKeyAccess access,
        Guid requestId,
        CancellationToken token);
    Task<ArchiveRecoveredKey> RecoverAsync(
        ArchiveKeyAccess access,
        Guid archiveId,
        CancellationToken token);
}

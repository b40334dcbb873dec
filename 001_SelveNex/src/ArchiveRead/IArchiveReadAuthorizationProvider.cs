/*
 * Supplies archive read authorization for an expected subject, or null.
 */
namespace SelveNex.ArchiveRead;

internal interface IArchiveReadAuthorizationProvider
{
    ValueTask<ArchiveReadAuthorization?> GetAsync(
        string expectedSubject,
        CancellationToken cancellationToken);
}

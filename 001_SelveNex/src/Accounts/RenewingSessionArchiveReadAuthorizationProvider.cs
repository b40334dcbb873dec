using SelveNex.ArchiveRead;

namespace SelveNex.Accounts;

/// <summary>
/// Hands the archive reader the signed-in account's read access, renewed when it is about to
/// expire, narrowed to the read scope the reader accepts.
/// </summary>
internal sealed class RenewingSessionArchiveReadAuthorizationProvider(
    IMailRenewableReadAccessSession session, Uri origin) : IArchiveReadAuthorizationProvider
{
    public async ValueTask<ArchiveReadAuthorization?> GetAsync(string expectedSubject, CancellationToken cancellationToken)
    {
        var access = await session.GetRenewedReadAccessAsync(expectedSubject, cancellationToken).ConfigureAwait(false);
        if (access is null || access.Subject != expectedSubject ||
            !access.Scope.Split(' ').Contains("mail/archive.read")) return null;
        return new ArchiveReadAuthorization(access.Subject, origin, "mail/archive.read", access.Token,
            access.ExpiresAt, access.SessionId, access.Revoked);
    }
}

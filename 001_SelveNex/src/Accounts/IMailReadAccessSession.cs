namespace SelveNex.Accounts;

// Internal evidence for hosted features that can accept a verified revocation
// and still converge safely when Mail performs an unrelated refresh.
internal interface IMailReadAccessSession
{
    ValueTask<MailReadAccess?> GetReadAccessAsync(string expectedSubject, CancellationToken token);
}

internal interface IMailRenewableReadAccessSession : IMailReadAccessSession
{
    // Rejected server evidence is never renewed from the stored refresh token.
    ValueTask<MailReadAccess?> GetRenewedReadAccessAsync(string expectedSubject, CancellationToken token);
}

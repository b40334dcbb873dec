namespace SelveNex.Accounts;

// Narrow startup dependency for the coordinator. This deliberately does not
// expose credentials, refresh tokens, account management, or provider objects.
internal interface IMailStartupAccountSession
{
    /// <summary>
    /// True while a saved account still awaits ResumeSavedAsync.
    /// </summary>
    bool IsStartupResumePending { get; }
    Task ResumeSavedAsync(CancellationToken cancellationToken = default);
}

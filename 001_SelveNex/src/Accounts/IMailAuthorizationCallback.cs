/*
 * Contracts for a browser authorization round trip: open an authorization URI, start a callback
 * that exposes its redirect URI and waits for the code matching a state value, and check service
 * availability.
 */
namespace SelveNex.Accounts;

internal interface IMailAuthorizationBrowser
{
    void Open(Uri authorizationUri);
}

internal interface IMailAuthorizationCallback : IAsyncDisposable
{
    Uri RedirectUri { get; }
    Task<string> WaitForCodeAsync(string state, CancellationToken cancellationToken);
}

internal interface IMailAuthorizationCallbackFactory
{
    IMailAuthorizationCallback Start();
}

internal interface IMailAuthorizationServiceAvailability
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken);
}

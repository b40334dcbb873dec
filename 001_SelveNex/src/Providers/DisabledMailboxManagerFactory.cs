namespace SelveNex.Providers;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
///     The explicitly disabled composition point. No caller has a manager available.
/// </summary>
internal sealed class DisabledMailboxManagerFactory : IProviderMailboxManagerFactory
{
    /// <summary>This advanced composition root is disabled.</summary>
    public bool IsEnabled => false;

    /// <summary>Refuses an attempt to create a provider session.</summary>
    public Task<ProviderMailboxManager> OpenAsync(CancellationToken token)
    {
        // Throws synchronously rather than returning a faulted task, so callers see the exception
        // at the call.
        throw new ProviderMailboxException("not_enabled", null);
    }
}

namespace SelveNex.Providers;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
///     The factory of a real or advanced provider session.
/// </summary>
internal interface IProviderMailboxManagerFactory
{
    /// <summary>Whether the engine should create the production manager.</summary>
    bool IsEnabled { get; }

    /// <summary>Whether successful opens share one current manager that the creator disposes.</summary>
    bool SharesManager => false;

    /// <summary>Opens a session, which is retained after a successful external validation.</summary>
    Task<ProviderMailboxManager> OpenAsync(CancellationToken token);
}

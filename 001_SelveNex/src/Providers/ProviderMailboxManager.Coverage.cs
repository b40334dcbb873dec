namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager
{
    /// <summary>
    /// The diagnostic coverage report's manager (DownloadCoverageReport): the catalog and the
    /// retained stores open read-only, no recovery is replayed and no indexer or connection starts,
    /// so the inspection changes nothing in the archive.
    /// </summary>
    internal static async Task<ProviderMailboxManager> OpenReadOnlyForCoverageAsync(
        string root, LocalStore.ILocalMailProtection protection, CancellationToken token)
    {
        var catalog = await ProviderMailboxCatalog.OpenReadOnlyForCoverageAsync(root, protection, token).ConfigureAwait(false);
        return new ProviderMailboxManager(root, catalog, new WorkMailProviderFactory(), protection, readOnlyCoverage: true);
    }
}

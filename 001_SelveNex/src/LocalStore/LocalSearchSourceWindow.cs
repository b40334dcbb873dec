namespace SelveNex.LocalStore;

/// <summary>
/// The read window of one search index source page: it holds what the page's read leased (if
/// anything) until the page has been applied to the index, and releases it once.
/// </summary>
internal sealed class LocalSearchSourceWindow(IDisposable? lease = null) : IDisposable
{
    private IDisposable? _lease = lease;

    public void Dispose() => Interlocked.Exchange(ref _lease, null)?.Dispose();
}

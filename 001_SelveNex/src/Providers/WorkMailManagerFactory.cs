namespace SelveNex.Providers;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
///     The production manager owner.
/// </summary>
internal sealed class WorkMailManagerFactory : IProviderMailboxManagerFactory, IAsyncDisposable
{
    private readonly string _root;
    private readonly IReadOnlyMailProviderFactory _providers;
    private Task<ProviderMailboxManager>? _opening;
    private bool _disposed;
    private readonly object _sync = new();

    /// <param name="root">A test root, otherwise the profile-local root.</param>
    /// <param name="providers">The provider factory.</param>
    internal WorkMailManagerFactory(string? root = null, IReadOnlyMailProviderFactory? providers = null)
    {
        _root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelveNex", "Mailboxes", "v1");
        _providers = providers ?? new WorkMailProviderFactory();
    }

    /// <summary>The production manager is always enabled.</summary>
    public bool IsEnabled => true;

    /// <summary>Successful opens share one current manager that this factory disposes.</summary>
    public bool SharesManager => true;

    /// <summary>Opens, caches, or joins the current compatible manager.</summary>
    public Task<ProviderMailboxManager> OpenAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // Checked under the lock so no new open starts after disposal has captured the current
            // task.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A faulted or cancelled open is replaced, so a failed open can be retried; a
            // completed or pending one is reused.
            if (_opening is null || _opening.IsFaulted || _opening.IsCanceled)
            {
                // The open runs without the caller's token so one caller's cancellation cannot
                // cancel the shared task other callers join.
                _opening = ProviderMailboxManager.OpenAsync(_root, _providers, CancellationToken.None, null);
            }

            // WaitAsync lets this caller stop waiting on its own token while the shared open
            // continues.
            return _opening.WaitAsync(token);
        }
    }

    /// <summary>Disposes the successful current manager, if one exists.</summary>
    public async ValueTask DisposeAsync()
    {
        Task<ProviderMailboxManager>? opening;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Set before awaiting, so later opens throw and a second dispose returns at once.
            _disposed = true;
            opening = _opening;
        }

        if (opening is null)
        {
            return;
        }

        ProviderMailboxManager manager;
        try
        {
            manager = await opening.ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        await manager.DisposeAsync().ConfigureAwait(false);
    }
}

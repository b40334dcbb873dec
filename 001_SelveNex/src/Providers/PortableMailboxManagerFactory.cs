/*
 * Opens one shared mail provider manager over the portable archive, but only when the archive
 * service reports it is ready and supplies both a root folder and a protection value. Concurrent
 * callers await the same opening task. A faulted or canceled task is replaced on the next call.
 * Before an open starts, the archive's storage paths are checked for redirection. After the
 * manager opens, automatic sync starts only when no provider factory was injected. Disposal waits
 * for any pending open and disposes the manager it produced.
 */
using SelveNex.Archives;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

// Binds the existing Unlock/Create Local action to the provider account model without allowing a
// mailbox to be added to a portable archive that is not open.
internal sealed class PortableMailboxManagerFactory(PortableArchiveService archives, IReadOnlyMailProviderFactory? providers = null, Func<bool>? getMailAtStartup = null) :
    IProviderMailboxManagerFactory, IAsyncDisposable
{
    private readonly object _sync = new();
    /// <summary>
    /// Held under _sync and shared by all callers, so two overlapping OpenAsync calls result in one
    /// ProviderMailboxManager.OpenAsync call rather than two.
    /// </summary>
    private Task<ProviderMailboxManager>? _opening;
    private bool _disposed;

    public bool IsEnabled => true;
    public bool SharesManager => true;

    public async Task<ProviderMailboxManager> OpenAsync(CancellationToken token)
    {
        await archives.InitializeAsync(token);
        token.ThrowIfCancellationRequested();
        Task<ProviderMailboxManager> opening;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!archives.State.IsReady || archives.State.Root is not { } root || archives.Protection is not { } protection)
            {
                throw new PortableArchiveException("Open Local archive to create or unlock your archive before adding a mailbox.");
            }
            if (_opening is null || _opening.IsFaulted || _opening.IsCanceled)
            {
                EnsureSafeArchiveStoragePaths(root);
                // CancellationToken.None keeps one caller's cancellation from killing the task
                // that other callers share; each caller's own token is applied through WaitAsync
                // below.
                _opening = ProviderMailboxManager.OpenAsync(root, providers ?? new WorkMailProviderFactory(), CancellationToken.None, protection);
            }
            opening = _opening;
        }
        var manager = await opening.WaitAsync(token);
        // Runs after every successful OpenAsync, not just the first. When getMailAtStartup is
        // absent, sync starts automatically.
        if (providers is null && archives.State.ArchiveId is { } archiveId)
        {
            manager.StartAutomaticSync(new DeviceMailboxCredentials(archiveId), startAutomatically: getMailAtStartup?.Invoke() ?? true);
        }
        return manager;
    }

    /// <summary>
    /// Each file the archive keeps is checked: the root, the search index, the catalog database and
    /// its lock, WAL, shared-memory and journal side files, the retained folder, and each entry
    /// inside that folder.
    /// </summary>
    internal static void EnsureSafeArchiveStoragePaths(string root)
    {
        void Check(string path)
        {
            if (LocalStoragePath.IsRedirected(path)) throw new PortableArchiveException("Archive database files must not redirect outside the archive folder. Existing files were preserved.");
        }
        Check(root);
        Check(Path.Combine(root, "search-index"));
        foreach (var suffix in new[] { "", ".lock", "-wal", "-shm", "-journal" }) Check(Path.Combine(root, "provider-catalog.db" + suffix));
        var retained = Path.Combine(root, "retained");
        Check(retained);
        if (!Directory.Exists(retained)) return;
        // Take(1001) is enough to detect more than 1000 entries without listing a huge folder.
        // With 1001 or more entries the method throws before any entry is checked.
        var entries = Directory.EnumerateFileSystemEntries(retained).Take(1001).ToArray();
        if (entries.Length > 1000) throw new PortableArchiveException("The archive has too many storage files. Existing files were preserved.");
        foreach (var path in entries) Check(path);
    }

    public async ValueTask DisposeAsync()
    {
        Task<ProviderMailboxManager>? opening;
        // _disposed is set under the same lock that OpenAsync checks, so any open that begins
        // after this point throws ObjectDisposedException.
        lock (_sync) { if (_disposed) return; _disposed = true; opening = _opening; }
        if (opening is null) return;
        ProviderMailboxManager manager;
        // A failed or canceled open left no manager, so there is nothing to dispose.
        try { manager = await opening.ConfigureAwait(false); } catch { return; }
        await manager.DisposeAsync().ConfigureAwait(false);
    }
}

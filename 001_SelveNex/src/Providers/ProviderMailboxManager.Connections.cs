/*
 * Holds the per-mailbox state shared by the whole manager and runs the connection lifecycle.
 * OpenAsync loads the catalog, restores removal state, starts the search indexer, and returns a
 * ready manager. ConnectAsync checks its inputs, builds a provider through the factory and
 * connects it. It then validates the folder list, and while holding the mailbox's action gate and
 * the global _configuration semaphore it saves the connection and swaps in a new Session before
 * starting background workers. DisconnectAsync flags the mailbox, forgets its credentials and
 * retires its session under _configuration. Track records every long-running task in _operations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, Intelligence.IRetainedMailSearch
{
    /// <summary>
    /// Per-mailbox gates keyed by mailbox Id; connecting takes one of these before _configuration.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _actionGates = [];
    private readonly ConcurrentDictionary<Guid, string> _actionStatus = [];
    /// <summary>
    /// Byte-valued maps like this act as concurrent sets keyed by mailbox Id: only whether a key is
    /// present matters, as with _disconnected, which DisconnectAsync sets to 0 and connecting tests
    /// with ContainsKey.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _syncLoops = [];
    private readonly ConcurrentDictionary<Guid, byte> _syncRestartRequested = [];
    private readonly ConcurrentDictionary<Guid, byte> _disconnected = [];
    private readonly ConcurrentDictionary<Guid, byte> _paused = [];
    private readonly ConcurrentDictionary<Guid, string> _syncStatus = [];
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _syncWake = [];
    /// <summary>
    /// Defaults to a 30-second period between sync passes.
    /// </summary>
    private TimeSpan _syncInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Starts as an already-completed task, so awaiting it before any startup has been assigned
    /// returns at once.
    /// </summary>
    private Task _automaticSyncStartup = Task.CompletedTask;
    private readonly object _captureReservationLock = new();
    /// <summary>
    /// Reservation keys compare case-sensitively; being a plain Dictionary, it is paired with
    /// _captureReservationLock above.
    /// </summary>
    private readonly Dictionary<string, CaptureReservation> _captureReservations = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-mailbox gates that serialize reconnects of the same mailbox in ConnectCoreAsync; new
    /// connections don't use them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _connectionGates = [];
    /// <summary>
    /// When a limit exists for a mailbox, it is handed to a scoped or bounded provider factory as
    /// the worker count.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _reconnectWorkerLimits = [];
    /// <summary>
    /// A mailbox's recovery secret is removed and disposed when a connection is accepted and when
    /// the mailbox is disconnected.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RetryCredential> _recoverySecrets = [];
    /// <summary>
    /// The live session per mailbox; Connected treats a mailbox as online only when its entry
    /// refers to that same mailbox and the provider reports a connection.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Session> _sessions = [];
    private readonly ConcurrentDictionary<Guid, LocalStore.SqliteLocalMailStore> _stores = [];
    /// <summary>
    /// Single-slot semaphore that serializes catalog changes and session swaps across all
    /// mailboxes.
    /// </summary>
    private readonly SemaphoreSlim _configuration = new(1, 1);
    /// <summary>
    /// Linked into every connect attempt, so cancelling it stops in-flight connects as well as
    /// caller cancellation does.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Concurrent set of running tasks; Track adds each task and removes it once it completes.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte> _operations = [];
    /// <summary>
    /// Lazy values let concurrent callers share one started page fetch per session and folder,
    /// since a Lazy runs its factory once.
    /// </summary>
    private readonly ConcurrentDictionary<(Session, string), Lazy<Task<ProviderPage>>> _latestProviderPages = [];
    private readonly ConcurrentDictionary<string, Lazy<Task<ProviderOpenedMessage>>> _openingMessages = [];
    private readonly object _folderPlansLock = new();
    private readonly Dictionary<Guid, PreparedFolderAction> _folderPlans = [];
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _folderOperationGates = [];
    private readonly ConcurrentDictionary<Guid, byte> _folderFlagRecoveryNeeded = [];
    private readonly ConcurrentDictionary<Guid, byte> _folderFlagsChecked = [];
    private readonly Dictionary<Guid, PreparedFolderDeletion> _folderDeletionReviews = [];
    private readonly ConcurrentDictionary<Guid, byte> _folderMoveRecoveryNeeded = [];
    private readonly ConcurrentDictionary<Guid, byte> _folderMovesChecked = [];
    private readonly object _removalViewLock = new();
    /// <summary>
    /// Keys include a version number, so presentations for different versions of the same folder
    /// stay separate.
    /// </summary>
    private readonly Dictionary<(Guid AccountId, Guid Mailbox, string Folder, uint Version), Dictionary<Guid, FolderRemovalJob>> _removalPresentation = [];
    private readonly Dictionary<(Guid AccountId, Guid Mailbox, string Folder), Dictionary<Guid, FolderRemovalJob>> _incomingEmptyPresentation = [];
    private readonly object _removalReviewsLock = new();
    private readonly Dictionary<Guid, PreparedRemoval> _removalReviews = [];
    private readonly ConcurrentDictionary<Guid, byte> _removalWorkers = [];
    private readonly ConcurrentDictionary<Guid, byte> _removalAgain = [];
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _removalWake = [];
    private readonly ConcurrentDictionary<(Guid AccountId, Guid MessageId), DateTimeOffset> _removalInspected = [];
    private readonly ConcurrentDictionary<(Guid AccountId, string Folder), DateTimeOffset> _trashObserved = [];
    private readonly ConcurrentDictionary<Guid, string> _removalNotices = [];
    private readonly ConcurrentDictionary<Guid, byte> _followUpWorkers = [];
    private readonly ConcurrentDictionary<Guid, byte> _followUpWake = [];
    private readonly ConcurrentDictionary<Guid, string> _followUpStatus = [];
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _followUpProjection = [];
    private readonly ConcurrentDictionary<(Guid AccountId, string Folder), Lazy<Task<LocalFolderHeaderSnapshot>>> _headerCaptures = [];
    private readonly ConcurrentDictionary<Guid, long> _mailboxActionRevisions = [];
    private readonly object _htmlCacheGate = new();
    private readonly Dictionary<(Guid Account, Guid Message, int Version), Reading.HtmlMailDocument> _htmlCache = [];
    /// <summary>
    /// Records cache keys in insertion order alongside _htmlCache; both are guarded by
    /// _htmlCacheGate.
    /// </summary>
    private readonly Queue<(Guid Account, Guid Message, int Version)> _htmlCacheOrder = [];
    /// <summary>
    /// Captured in UTC when the manager is constructed.
    /// </summary>
    private readonly DateTimeOffset _outboxSessionStarted = DateTimeOffset.UtcNow;
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _outboxWorkers = [];
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _sentCopyGates = [];
    private readonly ConcurrentDictionary<Guid, int> _folderWorkerLimits = [];
    private readonly ConcurrentDictionary<Guid, byte> _readSync = [];
    private readonly ConcurrentDictionary<Guid, byte> _readAgain = [];
    private readonly ConcurrentDictionary<Guid, string> _readStatus = [];
    private readonly ConcurrentDictionary<Guid,ProviderMailbox> _removedMailboxPins=[];
    private readonly ConcurrentDictionary<Guid,CancellationTokenSource> _connectingMailboxes=[];
    private readonly object _retentionLock = new();
    /// <summary>
    /// 128 * 1024 * 1024 = 134,217,728 bytes; the L suffix keeps the arithmetic in long.
    /// </summary>
    private readonly OriginalDownloadBudget _downloadBudget = new(128L * 1024 * 1024);
    private readonly Dictionary<Guid, RetentionRun> _retentionRuns = [];
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _ruleGates = [];
    private readonly ConcurrentDictionary<Guid, string> _ruleStatus = [];
    private readonly ConcurrentDictionary<Guid, (long Generation, DateTimeOffset At)> _ruleChecks = [];
    private readonly SemaphoreSlim _ruleVisitGate = new(1, 1);
    /// <summary>
    /// Starts with no permits and holds at most one, so waiters block until signalled.
    /// </summary>
    private readonly SemaphoreSlim _ruleWake = new(0, 1);
    /// <summary>
    /// Entries don't keep a cursor alive; each plan disappears once its cursor is
    /// garbage-collected.
    /// </summary>
    private readonly ConditionalWeakTable<Intelligence.RetainedSearchCursor,IndexedSearchInputs> _searchContinuationPlans=[];
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _recentSearchGates = [];
    private readonly ConcurrentDictionary<Guid, SearchIndexSlot> _searchSlots = [];
    private readonly SemaphoreSlim _searchIndexWake = new(0, 1);
    /// <summary>
    /// Not readonly, so the default submission transport can be replaced; connecting checks whether
    /// it also supports verification.
    /// </summary>
    private IMailSubmissionTransport _submission = new WorkMailSubmissionTransport();
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _submissionGates = [];
    private readonly object _trashRefreshLock = new();
    private readonly Dictionary<(Guid Account, string Folder), DateTimeOffset> _trashRefreshRequests = [];

    /// <summary>
    /// Only stores its dependencies; the async setup lives in OpenAsync, which is the path through
    /// which the shown code builds a manager.
    /// </summary>
    private ProviderMailboxManager(string root, ProviderMailboxCatalog catalog, IReadOnlyMailProviderFactory providers, LocalStore.ILocalMailProtection? protection, bool readOnlyCoverage = false)
    {
        _root = root;
        _catalog = catalog;
        _providers = providers;
        _protection = protection;
        _readOnlyCoverage = readOnlyCoverage;
    }

    /// <summary>
    /// The catalog must be open before the manager exists. Removed-mailbox state is restored before
    /// folder-removal recovery, and both happen before the indexer starts.
    /// </summary>
    internal static async Task<ProviderMailboxManager> OpenAsync(string root, IReadOnlyMailProviderFactory providers, CancellationToken token, LocalStore.ILocalMailProtection? protection = null)
    {
        var catalog = await ProviderMailboxCatalog.OpenAsync(root, protection, token).ConfigureAwait(false);
        var manager = new ProviderMailboxManager(root, catalog, providers, protection);
        // If either initialization step or the indexer start throws, the half-built manager is
        // disposed before the exception is rethrown.
        try
        {
            await manager.InitializeRemovedMailboxesAsync(token).ConfigureAwait(false);
            await manager.InitializeFolderRemovalRecoveryAsync(token).ConfigureAwait(false);
            // Tracked with CancellationToken.None and the returned wait discarded, so the indexer
            // runs as a background task recorded in _operations.
            manager.Track(Task.Run(manager.RunSearchIndexerAsync), CancellationToken.None);
            return manager;
        }
        catch { await manager.DisposeAsync().ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// A session whose stored mailbox is not equal to box counts as not connected, even when it has
    /// the same Id.
    /// </summary>
    internal bool Connected(ProviderMailbox box)
        => !IsLocallyRemoved(box) &&
            _sessions.TryGetValue(box.Id, out var session) && session.Mailbox == box && session.Provider.IsConnected;

    internal Task<IReadOnlyList<ProviderMailbox>> MailboxesAsync(CancellationToken token) => _catalog.MailboxesAsync(token);
    internal Task<IReadOnlyList<ProviderFolder>> FoldersAsync(ProviderMailbox box, CancellationToken token) => _catalog.FoldersAsync(box, token);
    internal Task<ProviderFolder?> KnownFolderAsync(ProviderMailbox box, string path, CancellationToken token) => _catalog.KnownFolderAsync(box, path, token);

    /// <summary>
    /// Served only from the catalog's stored headers; no provider call is made.
    /// </summary>
    internal Task<IReadOnlyList<ProviderHeader>> CachedPageAsync(ProviderMailbox box, string folder, string? before, CancellationToken token)
        => _catalog.HeadersAsync(box, folder, before, token);

    /// <summary>
    /// The token is passed into the connect itself and also bounds the caller's wait through Track.
    /// </summary>
    internal Task<ProviderMailbox> ConnectAsync(string name, string address, string region, System.Security.SecureString password, ProviderMailbox? reconnect, CancellationToken token, bool? remember = null)
        => Track(ConnectCoreAsync(name, address, region, password, reconnect, token, remember), token);

    /// <summary>
    /// New mailboxes skip the per-mailbox gate because nothing else can refer to their fresh Id
    /// yet. Reconnects are serialized, and inside the gate the mailbox must still be in the catalog
    /// or connection_conflict is thrown. An automatic reconnect of a mailbox that is already online
    /// returns it unchanged. A stale session is retired before a new transport is built.
    /// </summary>
    private async Task<ProviderMailbox> ConnectCoreAsync(string name, string address, string region, System.Security.SecureString password, ProviderMailbox? reconnect, CancellationToken token, bool? remember, bool automatic = false)
    {
        if (reconnect is null)
            return await ConnectTransportCoreAsync(name, address, region, password, null, token, remember, automatic).ConfigureAwait(false);
        var gate = ConnectionGate(reconnect);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (!(await _catalog.MailboxesAsync(token).ConfigureAwait(false)).Contains(reconnect))
                throw new ProviderMailboxException("connection_conflict");
            if (automatic && Connected(reconnect))
                return reconnect;
            if (!Connected(reconnect))
                await RetireFailedConnectionAsync(reconnect).ConfigureAwait(false);
            return await ConnectTransportCoreAsync(name, address, region, password, reconnect, token, remember, automatic).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Checks run before any provider exists. The name must be non-blank, at most 100 characters
    /// and free of control characters. A reconnect must keep the same name, address and region
    /// exactly, or replacement_requires_migration is thrown.
    /// </summary>
    private async Task<ProviderMailbox> ConnectTransportCoreAsync(string name, string address, string region, System.Security.SecureString password, ProviderMailbox? reconnect, CancellationToken token, bool? remember, bool automatic)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        MailProviderEndpoint.Host(region);
        WorkMailEndpoint.ValidateAddress(address);
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || name.Any(char.IsControl))
            throw new ProviderMailboxException("invalid_name");
        // A new mailbox gets two fresh Guids; a reconnect reuses the existing record and its Ids.
        var box = reconnect ?? new ProviderMailbox(Guid.NewGuid(), Guid.NewGuid(), name, address, region);
        if (box.Name != name || box.Address != address || box.Region != region)
            throw new ProviderMailboxException("replacement_requires_migration");
        if (IsLocallyRemoved(box))
            throw new ProviderMailboxException("mailbox_removed");
        // Cancelled by either the caller's token or the manager lifetime; both this source and the
        // attempt registration are disposed when the method exits.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        using var attempt = RegisterMailboxConnectionAttempt(box, cancel);
        int? workers = _reconnectWorkerLimits.TryGetValue(box.Id, out var limit) ? limit : null;
        // A scoped factory wins even when no worker limit is known. A bounded factory is used only
        // with a limit; otherwise the plain factory creates the provider by region.
        IReadOnlyMailProvider provider = _providers switch
        {
            IScopedMailProviderFactory scoped => scoped.Create(box, _catalog, workers),
            IBoundedMailProviderFactory bounded when workers is int count => bounded.Create(region, count),
            _ => _providers.Create(region)
        };
        // The new provider is disposed in the finally unless it has been stored in a session.
        var accepted = false;
        Session? retired = null;
        try
        {
            // Taken before connecting, so the catalog records a time no later than when the folder
            // list was observed.
            var folderObservationStartedAt = DateTimeOffset.UtcNow;
            var folders = await provider.ConnectAsync(address, password, cancel.Token).ConfigureAwait(false);
            if (CustomMailConnection.Parse(region) is not null && _submission is ICheckMailSubmissionTransport check)
                await check.VerifyConnectionAsync(region, address, password, cancel.Token).ConfigureAwait(false);
            // Accepts 1 to 5000 folders with ordinally unique paths; for example, an empty list,
            // or a list with "Inbox" twice, throws invalid_folders.
            if (folders.Count is < 1 or > 5000 || folders.Select(x => x.Path).Distinct(StringComparer.Ordinal).Count() != folders.Count)
                throw new ProviderMailboxException("invalid_folders");
            foreach (var folder in folders)
            {
                // Each path must be 1 to 512 characters with no control characters, and must not
                // name itself as its parent.
                if (string.IsNullOrEmpty(folder.Path) || folder.Path.Length > 512 || folder.Path.Any(char.IsControl) || folder.Path == folder.ParentPath)
                    throw new ProviderMailboxException("invalid_folders");
            }
            // Taken in this order: the mailbox action gate, then _configuration.
            var connectionActions = ActionGate(box);
            await connectionActions.WaitAsync(cancel.Token).ConfigureAwait(false);
            try
            {
                await _configuration.WaitAsync(cancel.Token).ConfigureAwait(false);
                try
                {
                    // Removal and catalog membership are checked again here because either can
                    // change while waiting for the gates.
                    if (IsLocallyRemoved(box))
                        throw new ProviderMailboxException("mailbox_removed");
                    var mailboxes = await _catalog.MailboxesAsync(cancel.Token).ConfigureAwait(false);
                    if (reconnect is not null && !mailboxes.Contains(reconnect))
                        throw new ProviderMailboxException("connection_conflict");
                    // A new mailbox is refused once 100 exist, or when the same region already
                    // holds this address compared case-insensitively.
                    if (reconnect is null && (mailboxes.Count >= 100 || mailboxes.Any(x => x.Region == region && x.Address.Equals(address, StringComparison.OrdinalIgnoreCase))))
                        throw new ProviderMailboxException("already_configured");
                    cancel.Token.ThrowIfCancellationRequested();
                    // An automatic attempt gives up if the mailbox was disconnected meanwhile, so
                    // it cannot undo a user's disconnect.
                    if (automatic && _disconnected.ContainsKey(box.Id))
                        throw new ProviderMailboxException("connection_changed");
                    await _catalog.SaveConnectionAsync(box, folders, cancel.Token, folderObservationStartedAt).ConfigureAwait(false);
                    // A null remember leaves stored credentials untouched; true saves the password
                    // and false forgets it.
                    if (_credentials is not null && remember is bool keep)
                    {
                        if (keep)
                            await _credentials.SaveAsync(box, password, cancel.Token).ConfigureAwait(false);
                        else
                            await _credentials.ForgetAsync(box, cancel.Token).ConfigureAwait(false);
                    }
                    // Last cancellation check; past this point the session swap is committed.
                    cancel.Token.ThrowIfCancellationRequested();
                    if (_sessions.TryRemove(box.Id, out var previous))
                        retired = previous;
                    // The session keeps its own read-only copy, so the caller's SecureString can
                    // be disposed independently.
                    var secret = password.Copy();
                    secret.MakeReadOnly();
                    _sessions[box.Id] = new Session(box, provider, secret);
                    accepted = true;
                    if (_recoverySecrets.TryRemove(box.Id, out var recovery))
                        recovery.Secret.Dispose();
                }
                finally { _configuration.Release(); }
            }
            finally { connectionActions.Release(); }
            // The replaced provider is disposed outside both gates, and its secret is disposed
            // even if provider disposal throws.
            if (retired is not null)
            {
                try { await retired.Provider.DisposeAsync().ConfigureAwait(false); }
                finally { retired.SendingSecret.Dispose(); }
            }
            // When the mailbox is found removed at this point, accepted is already true, so the
            // finally leaves the new provider to its session.
            if (IsLocallyRemoved(box))
                throw new ProviderMailboxException("mailbox_removed");
            // Only a manual connection clears the disconnected and paused flags and turns
            // automatic pausing back off.
            if (!automatic)
            {
                _disconnected.TryRemove(box.Id, out _);
                _paused.TryRemove(box.Id, out _);
                if (_credentials is not null)
                    await _catalog.SetAutomaticPausedAsync(box, false, cancel.Token).ConfigureAwait(false);
            }
            if (reconnect is not null)
                WakeOutgoing(box);
            // Applied actions are recovered before listeners are notified and before the read,
            // follow-up, removal, sync and purge workers start.
            await RecoverAppliedActionsAsync(box).ConfigureAwait(false);
            NotifyConnections();
            await _catalog.RequeueReadPermissionFailuresAsync(box, _lifetime.Token).ConfigureAwait(false);
            StartReadSync(box);
            StartFollowUpSync(box);
            ResumeFolderRemovalsAfterConnection(box);
            StartSyncLoop(box, !automatic);
            StartPurgeReceiptReconciliation(box, provider);
            return box;
        }
        finally
        {
            if (!accepted)
                await provider.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The disconnected flag is set first, so an automatic connect already in progress fails with
    /// connection_changed instead of restoring the session.
    /// </summary>
    internal async Task DisconnectAsync(ProviderMailbox box)
    {
        _disconnected[box.Id] = 0;
        PauseRetention(box);
        if (_credentials is not null)
            await _credentials.ForgetAsync(box, _lifetime.Token).ConfigureAwait(false);
        Session? retired = null;
        await _configuration.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            // A session is removed only when it belongs to this exact mailbox; listeners are
            // notified only when a session was actually retired.
            if (_sessions.TryGetValue(box.Id, out var session) && session.Mailbox == box && _sessions.TryRemove(box.Id, out session))
                retired = session;
            if (_recoverySecrets.TryRemove(box.Id, out var recovery))
                recovery.Secret.Dispose();
        }
        finally { _configuration.Release(); }
        if (retired is not null)
        {
            try { await retired.Provider.DisposeAsync().ConfigureAwait(false); }
            finally { retired.SendingSecret.Dispose(); }
            NotifyConnections();
        }
    }

    /// <summary>
    /// The continuation reads Exception so a fault is observed and not reported as unobserved, then
    /// drops the task from _operations. WaitAsync lets the waiter's token end only the wait, while
    /// the operation keeps running and stays tracked.
    /// </summary>
    private Task<T> Track<T>(Task<T> operation, CancellationToken waiter)
    {
        _operations.TryAdd(operation, 0);
        operation.ContinueWith(t =>
        {
            _ = t.Exception;
            _operations.TryRemove(t, out _);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return operation.WaitAsync(waiter);
    }

    /// <summary>
    /// Same as the generic overload, for tasks without a result.
    /// </summary>
    private Task Track(Task operation, CancellationToken waiter)
    {
        _operations.TryAdd(operation, 0);
        operation.ContinueWith(t =>
        {
            _ = t.Exception;
            _operations.TryRemove(t, out _);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return operation.WaitAsync(waiter);
    }

    /// <summary>
    /// The page read is started without the token; the token only ends the caller's wait.
    /// </summary>
    internal Task<ProviderPage> ReadPageAsync(ProviderMailbox box, string folder, ProviderPageCursor cursor, CancellationToken token)
        => Track(ReadProviderPageAsync(box, folder, cursor), token);
}

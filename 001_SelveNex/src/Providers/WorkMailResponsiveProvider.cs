/*
 * Combines several IMAP connections into one mail provider. An interactive connection serves user
 * actions, a recent connection serves unread and recent reads, history workers serve folder
 * downloads, and a metadata connection (the recent one unless given) serves folder lists, pages
 * and trash review. ConnectAsync opens the interactive connection first, then the other distinct
 * required connections with its folder list. A background task then adds extra history connections
 * one at a time into _historyWorkers. Connection starts are spaced by a shared interval, and
 * counters and failure tallies feed ConnectionSummary. DisposeAsync waits for the background task
 * before disposing every connection.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security;

namespace SelveNex.Providers;

internal sealed class WorkMailResponsiveProvider
    : IRecoverableActionConnection, IStartupInboxFlagProvider, IEmptyTrashObserver, IProviderFolderActionTransport,
    IFolderDeletionTransport, IProviderRuleFlagTransport, IReadOnlyMailProvider, IAsyncDisposable,
    IWholeFolderHeaderSnapshotProvider, IBulkOriginalMailProvider, IRecentOriginalMailProvider, IMarkReadMailProvider,
    IConcurrentFolderMailProvider, IWritableMailProvider
{
    /// <summary>
    /// Set to 1 once the interactive connection succeeds, then raised atomically by the background
    /// task for each extra worker it tries.
    /// </summary>
    private int _connectionAttempts;
    /// <summary>
    /// Set to 1 once all required connections are open, then raised for each extra worker that
    /// connects; OpenedDownloadWorkers never reports less than 1.
    /// </summary>
    private int _connectionsOpened;
    private readonly IReadOnlyMailProvider _interactive;
    private readonly IReadOnlyMailProvider _recent;
    private readonly IReadOnlyMailProvider _history;
    /// <summary>
    /// Falls back to the recent provider when no metadata provider is passed, so the Distinct calls
    /// in ConnectAsync and DisposeAsync connect and dispose that shared instance only once.
    /// </summary>
    private readonly IReadOnlyMailProvider _metadata;

    /// <summary>
    /// Keeps at most 63 extra history providers, so with _history there are at most 64 download
    /// workers; passing 70 extras keeps the first 63. The start interval must lie between zero and
    /// five seconds, otherwise the constructor throws.
    /// </summary>
    internal WorkMailResponsiveProvider(IReadOnlyMailProvider interactive, IReadOnlyMailProvider recent,
        IReadOnlyMailProvider history, IReadOnlyMailProvider? metadata = null,
        IReadOnlyList<IReadOnlyMailProvider>? extraHistory = null, TimeSpan? connectionStartInterval = null)
    {
        _interactive = interactive;
        _recent = recent;
        _history = history;
        _metadata = metadata ?? recent;
        _extraHistory = extraHistory is null ? [] : extraHistory.Take(63).ToArray();
        // Starts with only the required history worker; the background task later replaces the
        // whole array as extra connections succeed.
        _historyWorkers = [_history];
        _connectionStartInterval = connectionStartInterval ?? TimeSpan.Zero;
        if (_connectionStartInterval < TimeSpan.Zero || _connectionStartInterval > TimeSpan.FromSeconds(5))
            throw new ArgumentOutOfRangeException(nameof(connectionStartInterval));
    }

    /// <summary>
    /// Reflects only the interactive connection, which every action method below is routed to.
    /// </summary>
    public bool ActionConnected => _disposed == 0 && _interactive.IsConnected;

    public bool CanRecoverActions => _disposed == 0 && (_interactive.IsConnected ||
        (_interactive is IRecoverableActionConnection recovering && recovering.CanRecoverActions));

    /// <summary>
    /// Disposal and cancellation throw at once. A provider without recovery yields a completed task
    /// when connected and a faulted task with connection_failed when not, instead of throwing.
    /// </summary>
    public Task EnsureActionConnectionAsync(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        token.ThrowIfCancellationRequested();
        if (_interactive is not IRecoverableActionConnection recoverable)
            return _interactive.IsConnected
                ? Task.CompletedTask
                : Task.FromException(new ProviderMailboxException("connection_failed"));
        return recoverable.EnsureActionConnectionAsync(token);
    }

    /// <summary>
    /// The interface cast throws InvalidCastException when the interactive provider does not
    /// implement it; the other forwarding members behave the same way.
    /// </summary>
    public Task<FolderUnreadObservation> ReadFolderUnreadAsync(string folder, CancellationToken token) =>
        ((IProviderFolderActionTransport)_interactive).ReadFolderUnreadAsync(folder, token);

    /// <summary>
    /// Tallies failures by their described text, so two failures whose codes describe the same give
    /// one entry with count 2.
    /// </summary>
    private static void Record(ConcurrentDictionary<string, int> failures, string code) =>
        failures.AddOrUpdate(MailConnectionFailure.Describe(code), 1, static (_, count) => count + 1);

    public void RecordWorkerFailure(string code) => Record(_workerFailures, code);

    /// <summary>
    /// Adds the failures from the background task at sign-in to those reported later through
    /// RecordWorkerFailure.
    /// </summary>
    internal int ConnectionFailureCount => _startupFailures.Values.Sum() + _workerFailures.Values.Sum();

    /// <summary>
    /// For example, with a target of 3, 3 attempts and 2 opened, the text says 3 planned, 3
    /// attempted and 2 opened. The connected-now figure counts the published workers that are
    /// connected at the moment of reading.
    /// </summary>
    internal string ConnectionSummary =>
        $"Download connections: {_connectionTarget} planned · {_connectionAttempts} attempted · {_connectionsOpened} opened at sign-in · " +
        $"{DownloadWorkers} connected now. " +
        DescribeFailures("Startup failures", _startupFailures) + " " +
        DescribeFailures("Worker failures", _workerFailures);

    /// <summary>
    /// Entries are sorted by description and written as count then description; one entry with
    /// count 2 renders as the label, a colon, "2 " plus its description and a full stop.
    /// </summary>
    private static string DescribeFailures(string label, ConcurrentDictionary<string, int> failures) =>
        label + ": " + (failures.IsEmpty
            ? "none recorded."
            : string.Join("; ", failures.OrderBy(static p => p.Key).Select(static p => $"{p.Value} {p.Key}")) + ".");

    /// <summary>
    /// Served from the recent connection; without that capability the task faults with
    /// unsupported_action rather than throwing.
    /// </summary>
    public Task<StartupInboxFlagSnapshot> ReadStartupInboxFlagsAsync(string folder, CancellationToken token) =>
        _recent is IStartupInboxFlagProvider capability
            ? capability.ReadStartupInboxFlagsAsync(folder, token)
            : Task.FromException<StartupInboxFlagSnapshot>(new ProviderMailboxException("unsupported_action"));

    /// <summary>
    /// Returns null when the metadata connection cannot observe the trash; otherwise it first asks
    /// a recoverable connection to reconnect.
    /// </summary>
    public async Task<EmptyTrashObservation?> ObserveEmptyTrashAsync(string folder, CancellationToken token)
    {
        if (_metadata is not IEmptyTrashObserver observer) return null;
        if (_metadata is IRecoverableActionConnection recoverable)
            await recoverable.EnsureActionConnectionAsync(token).ConfigureAwait(false);
        return await observer.ObserveEmptyTrashAsync(folder, token).ConfigureAwait(false);
    }

    public Task<PurgeBatchObservation> InspectPurgeBatchAsync(FolderActionMembership membership, CancellationToken token) =>
        ((IProviderFolderActionTransport)_interactive).InspectPurgeBatchAsync(membership, token);

    public Task<FolderMoveResult> EmptyFolderBatchAsync(FolderActionMembership membership,
        IReadOnlyList<uint> uids, CancellationToken token) =>
        ((IProviderFolderActionTransport)_interactive).EmptyFolderBatchAsync(membership, uids, token);

    internal bool MetadataConnected => _metadata.IsConnected;

    /// <summary>
    /// True when the metadata connection is up or can be recovered, as done by
    /// PrepareTrashReviewMembershipAsync and ReadFoldersAsync.
    /// </summary>
    internal bool CanRefreshTrashMetadata => MetadataConnected ||
        (_metadata is IRecoverableActionConnection recovering && recovering.CanRecoverActions);

    /// <summary>
    /// Trash review membership comes from the metadata connection after recovery, while
    /// PrepareFolderActionAsync uses the interactive one.
    /// </summary>
    public async Task<FolderActionMembership> PrepareTrashReviewMembershipAsync(string folder,
        CancellationToken token)
    {
        if (_metadata is IRecoverableActionConnection recoverable)
            await recoverable.EnsureActionConnectionAsync(token).ConfigureAwait(false);
        return await ((IProviderFolderActionTransport)_metadata).PrepareTrashReviewMembershipAsync(folder, token)
            .ConfigureAwait(false);
    }

    public int MaximumCommandBatch =>
        ((IProviderFolderActionTransport)_interactive).MaximumCommandBatch;

    public Task<FolderActionMembership> PrepareFolderActionAsync(string folder, MailMessageAction action,
        CancellationToken token) =>
        ((IProviderFolderActionTransport)_interactive).PrepareFolderActionAsync(folder, action, token);

    public Task SetFolderReadBatchAsync(FolderActionMembership membership, IReadOnlyList<uint> uids,
        bool unread, CancellationToken token) =>
        ((IProviderFolderActionTransport)_interactive).SetFolderReadBatchAsync(membership, uids, unread, token);

    /// <summary>
    /// True only when the interactive provider implements folder deletion and reports support for
    /// it.
    /// </summary>
    public bool SupportsFolderDeletion =>
        _interactive is IFolderDeletionTransport { SupportsFolderDeletion: true };

    public Task<FolderDeletionTarget> ReviewFolderDeletionAsync(string path,
        CancellationToken token) => DeletionTransport().ReviewFolderDeletionAsync(path, token);

    public Task DeleteFolderAsync(FolderDeletionTarget target, CancellationToken token) =>
        DeletionTransport().DeleteFolderAsync(target, token);

    /// <summary>
    /// Because the callers are not async methods, an unsupported interactive provider makes them
    /// throw unsupported_action directly instead of returning a faulted task.
    /// </summary>
    private IFolderDeletionTransport DeletionTransport() =>
        _interactive is IFolderDeletionTransport { SupportsFolderDeletion: true } transport
            ? transport
            : throw new ProviderMailboxException("unsupported_action");

    public Task<Dictionary<uint, ulong>> ReadFolderMoveGmailIdsAsync(
        FolderActionMembership membership, IReadOnlyList<uint> uids, CancellationToken token) =>
        ((IProviderFolderActionTransport)_interactive).ReadFolderMoveGmailIdsAsync(membership, uids, token);

    public Task<FolderMoveResult> MoveFolderBatchToTrashAsync(FolderActionMembership membership,
        IReadOnlyList<uint> uids, CancellationToken token) =>
        ((IProviderFolderActionTransport)_interactive).MoveFolderBatchToTrashAsync(membership, uids, token);

    /// <summary>
    /// Recalculated in ConnectAsync from the folder list; 1 until then.
    /// </summary>
    private int _connectionTarget = 1;
    /// <summary>
    /// Keys are failure descriptions compared ordinally; both dictionaries may be written from the
    /// background task and from callers at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _startupFailures = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, int> _workerFailures = new(StringComparer.Ordinal);

    /// <summary>
    /// A WorkMail region or a custom IMAP selector: four IMAP connections plus one extra download
    /// connection per worker beyond the first, started 500 ms apart, as for Gmail.
    /// </summary>
    internal WorkMailResponsiveProvider(string region, int maximumFolderWorkers)
        : this(new WorkMailImapProvider(region), new WorkMailImapProvider(region),
            new WorkMailImapProvider(region), new WorkMailImapProvider(region),
            Enumerable.Range(1, Math.Max(0, maximumFolderWorkers - 1))
                .Select(_ => (IReadOnlyMailProvider)new WorkMailImapProvider(region))
                .ToArray(), TimeSpan.FromMilliseconds(500))
    {
    }

    /// <summary>
    /// Every Gmail connection shares one access session. The worker count is clamped to 1–4, so 10
    /// workers gives 3 extra history connections and 0 gives none. The object initializer hands the
    /// session to the new instance, which disposes it in DisposeAsync.
    /// </summary>
    internal static WorkMailResponsiveProvider Gmail(GmailClientConfiguration client, int workers)
    {
        var auth = new GmailAccessSession(client);
        try
        {
            return new WorkMailResponsiveProvider(
                new WorkMailImapProvider("google-gmail", auth),
                new WorkMailImapProvider("google-gmail", auth),
                new WorkMailImapProvider("google-gmail", auth), new WorkMailImapProvider("google-gmail", auth),
                Enumerable.Range(1, Math.Clamp(workers, 1, 4) - 1)
                    .Select(_ => (IReadOnlyMailProvider)new WorkMailImapProvider("google-gmail", auth))
                    .ToArray(), TimeSpan.FromMilliseconds(500)) { _gmailSession = auth };
        }
        catch
        {
            // Reached only when creating the provider throws, so the session has no owner yet and
            // is disposed here.
            auth.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Needs the interactive, recent and metadata connections plus at least one connected history
    /// worker.
    /// </summary>
    public bool IsConnected => _disposed == 0 && _interactive.IsConnected && _recent.IsConnected &&
        _historyWorkers.Any(static p => p.IsConnected) && _metadata.IsConnected;
    /// <summary>
    /// Opening order is interactive, then the remaining distinct required connections, then the
    /// optional history workers in the background. Any failure disposes this whole instance and
    /// rethrows, so a failed sign-in leaves it unusable.
    /// </summary>
    public async Task<IReadOnlyList<ProviderFolder>> ConnectAsync(string address, SecureString password,
        CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // Linking to the lifetime token lets DisposeAsync cancel a sign-in that is still
        // connecting.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        try
        {
            // Works on a read-only copy of the password, which the finally block disposes whether
            // or not connecting succeeds.
            var secret = password.Copy();
            try
            {
                secret.MakeReadOnly();
                // On failure it cancels the linked token before rethrowing, so anything else
                // observing that token also stops.
                async Task<IReadOnlyList<ProviderFolder>> connect(IReadOnlyMailProvider provider,
                    IReadOnlyList<ProviderFolder>? knownFolders = null)
                {
                    try
                    {
                        return await OpenConnectionAsync(provider, address, secret, knownFolders, linked.Token)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                        linked.Cancel();
                        throw;
                    }
                }

                try
                {
                    var folders = await connect(_interactive).ConfigureAwait(false);
                    // Plans at most one download connection per openable folder, capped by the
                    // available workers and never below 1. With 3 extras and 2 openable folders
                    // the target is 2; with no openable folder it is 1.
                    _connectionTarget = Math.Max(1, Math.Min(_extraHistory.Length + 1,
                        folders.Count(static f => f.CanOpen)));
                    _connectionAttempts = 1;
                    // Each connection is given the folder list the interactive connection read.
                    foreach (var provider in new[] { _recent, _history, _metadata }.Distinct())
                        await connect(provider, folders).ConfigureAwait(false);
                    _connectionsOpened = 1;
                    // A separate copy is needed because the finally block disposes the first copy
                    // as soon as ConnectAsync returns, while the background task keeps running.
                    // The task owns this copy and disposes it with its using declaration.
                    var backgroundSecret = secret.Copy();
                    backgroundSecret.MakeReadOnly();
                    // Not awaited here. WaitForFolderWorkersAsync lets callers wait for it, and
                    // DisposeAsync awaits it before disposing providers.
                    _optionalConnections = Task.Run(async () =>
                    {
                        using var _ = backgroundSecret;
                        await OpenOptionalHistoryAsync(address, backgroundSecret, folders).ConfigureAwait(false);
                    });

                    return folders;
                }
                catch
                {
                    await DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
            finally { secret.Dispose(); }
        }
        finally { linked.Dispose(); }
    }

    /// <summary>
    /// Spaces connection starts rather than completions. With a 500 ms interval and 120 ms since
    /// the last start, it waits 380 ms, rounded up to whole milliseconds with a minimum of 1, and
    /// re-measures after each delay.
    /// </summary>
    private async Task<IReadOnlyList<ProviderFolder>> OpenConnectionAsync(IReadOnlyMailProvider provider,
        string address, SecureString secret, IReadOnlyList<ProviderFolder>? knownFolders,
        CancellationToken token)
    {
        if (_lastConnectionStarted is { } started)
            while ((_connectionStartInterval - Stopwatch.GetElapsedTime(started)) is var wait && wait > TimeSpan.Zero)
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1, Math.Ceiling(wait.TotalMilliseconds))), token)
                    .ConfigureAwait(false);
        var connection = provider.ConnectAsync(address, secret, knownFolders, token);
        // The timestamp is taken once ConnectAsync has returned its task, before waiting for the
        // connection to finish.
        _lastConnectionStarted = Stopwatch.GetTimestamp();
        return await connection.ConfigureAwait(false);
    }

    /// <summary>
    /// Tries at most one extra worker per openable folder beyond the first. With 5 openable folders
    /// and 3 extras all 3 are tried; with 2 openable folders only 1 is.
    /// </summary>
    private async Task OpenOptionalHistoryAsync(string address, SecureString secret,
        IReadOnlyList<ProviderFolder> folders)
    {
        var accepted = new List<IReadOnlyMailProvider> { _history };
        foreach (var provider in _extraHistory.Take(Math.Max(0, folders.Count(static f => f.CanOpen) - 1)))
        {
            if (_lifetime.IsCancellationRequested) break;
            // Interlocked is used because ConnectionSummary may read the counters while this task
            // runs.
            Interlocked.Increment(ref _connectionAttempts);
            try
            {
                await OpenConnectionAsync(provider, address, secret, folders, _lifetime.Token).ConfigureAwait(false);
                Interlocked.Increment(ref _connectionsOpened);
                accepted.Add(provider);
                // A fresh array is published each time, so readers of _historyWorkers see either
                // the old set or the new one, never a partly filled array.
                Volatile.Write(ref _historyWorkers, accepted.ToArray());
            }
            catch (Exception problem)
            {
                // Failures caused by disposal are not counted. Others record the provider's detail
                // code, operation_timeout for a cancellation, or connection_failed for any other
                // error.
                if (!_lifetime.IsCancellationRequested) Record(_startupFailures,
                    problem is ProviderMailboxException mailbox ? mailbox.DetailCode :
                    problem is OperationCanceledException ? "operation_timeout" : "connection_failed");
                // Disposal errors of the rejected provider are ignored. Extras after it are never
                // attempted and stay open only as objects, to be disposed by DisposeAsync.
                try { await provider.DisposeAsync().ConfigureAwait(false); }
                catch (Exception) { }
                return; // A rejected optional worker stays disposed and is never retried.
            }
        }
    }

    /// <summary>
    /// Completes at once before ConnectAsync has started the background task.
    /// </summary>
    public Task WaitForFolderWorkersAsync(CancellationToken token) =>
        _optionalConnections.WaitAsync(token);

    public async Task<IReadOnlyList<ProviderFolder>> ReadFoldersAsync(CancellationToken token)
    {
        if (_metadata is IRecoverableActionConnection recoverable)
            await recoverable.EnsureActionConnectionAsync(token).ConfigureAwait(false);
        return await _metadata.ReadFoldersAsync(token).ConfigureAwait(false);
    }
    public Task<ProviderPage> ReadPageAsync(string folder, ProviderPageCursor cursor, CancellationToken token) =>
        _metadata.ReadPageAsync(folder, cursor, token);

    /// <summary>
    /// Uses the first connected download worker; First throws InvalidOperationException when none
    /// is connected.
    /// </summary>
    public Task<RetentionPage> ReadRetentionPageAsync(string folder, RetentionCursor cursor, CancellationToken token) =>
        FolderWorkers.First().ReadRetentionPageAsync(folder, cursor, token);

    public Task<byte[]> ReadOriginalAsync(ProviderHeader header, CancellationToken token) =>
        _interactive.ReadOriginalAsync(header, token);

    public Task<IReadOnlyDictionary<uint, byte[]>> ReadOriginalBatchAsync(IReadOnlyList<ProviderHeader> headers,
        CancellationToken token) => ((IBulkOriginalMailProvider)FolderWorkers.First()).ReadOriginalBatchAsync(headers, token);

    public Task<IReadOnlyDictionary<uint, byte[]>> ReadRecentOriginalBatchAsync(IReadOnlyList<ProviderHeader> headers,
        CancellationToken token) => ((IBulkOriginalMailProvider)_recent).ReadOriginalBatchAsync(headers, token);

    /// <summary>
    /// Full snapshots run on the metadata connection and unread snapshots on the recent one.
    /// ReadHeaderSnapshotBatchAsync uses the snapshot's UnreadOnly flag to return to the same
    /// connection.
    /// </summary>
    public Task<ProviderHeaderSnapshot> BeginHeaderSnapshotAsync(string folder, CancellationToken token) =>
        ((IWholeFolderHeaderSnapshotProvider)_metadata).BeginHeaderSnapshotAsync(folder, token);

    public Task<ProviderHeaderSnapshot> BeginUnreadHeaderSnapshotAsync(string folder, CancellationToken token) =>
        ((IWholeFolderHeaderSnapshotProvider)_recent).BeginUnreadHeaderSnapshotAsync(folder, token);

    public Task<IReadOnlyList<ProviderHeader>> ReadHeaderSnapshotBatchAsync(ProviderHeaderSnapshot snapshot,
        IReadOnlyList<uint> uids, CancellationToken token) =>
        ((IWholeFolderHeaderSnapshotProvider)(snapshot.UnreadOnly ? _recent : _metadata))
            .ReadHeaderSnapshotBatchAsync(snapshot, uids, token);

    public Task MarkReadAsync(ProviderHeader header, CancellationToken token) =>
        ((IMarkReadMailProvider)_interactive).MarkReadAsync(header, token);

    public Task<ProviderActionResult> ExecuteAsync(ProviderHeader header, MailMessageAction action,
        string destination, CancellationToken token) =>
        ((IWritableMailProvider)_interactive).ExecuteAsync(header, action, destination, token);

    public Task<RuleFlagObservation> ReadRuleFlagsAsync(string folder, uint epoch,
        IReadOnlyList<uint> uids, CancellationToken token) =>
        ((IProviderRuleFlagTransport)_interactive).ReadRuleFlagsAsync(folder, epoch, uids, token);

    public Task AppendSentAsync(byte[] mime, CancellationToken token) =>
        ((IWritableMailProvider)_interactive).AppendSentAsync(mime, token);

    /// <summary>
    /// 0 while live and 1 once DisposeAsync has begun; set only through Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Cancelled by DisposeAsync to stop sign-in and the background worker task.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private Task _optionalConnections = Task.CompletedTask;
    private readonly IReadOnlyMailProvider[] _extraHistory;
    private IReadOnlyMailProvider[] _historyWorkers;
    /// <summary>
    /// Set only by the Gmail factory; this instance owns and disposes it.
    /// </summary>
    private GmailAccessSession? _gmailSession;
    private readonly TimeSpan _connectionStartInterval;
    /// <summary>
    /// A Stopwatch timestamp of the latest connection start, or null before the first one.
    /// </summary>
    private long? _lastConnectionStarted;

    public async ValueTask DisposeAsync()
    {
        // The exchange makes disposal run once; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _lifetime.Cancel();
        try
        {
            // Cancelled optional connects may still be writing IMAP commands. Stop all providers only
            // after that task observes cancellation so disposal cannot interleave a protocol command.
            try { await _optionalConnections.ConfigureAwait(false); }
            finally
            {
                // Providers are disposed concurrently and deduplicated, since metadata may be the
                // recent provider. Extras are included whether or not they were ever opened.
                await Task.WhenAll(new[] { _interactive, _recent, _history, _metadata }
                        .Concat(_extraHistory)
                        .Distinct()
                        .Select(p => p.DisposeAsync().AsTask()))
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs even when awaiting the background task or disposing a provider throws.
            _gmailSession?.Dispose();
            _lifetime.Dispose();
        }
    }

    /// <summary>
    /// Counts the connected workers in the currently published array, which can drop when a
    /// connection is lost.
    /// </summary>
    internal int DownloadWorkers => _historyWorkers.Count(static provider => provider.IsConnected);
    internal int OpenedDownloadWorkers => Math.Max(1, _connectionsOpened);

    /// <summary>
    /// Returns a new array of the workers connected at the moment of the call, which download
    /// callers then use.
    /// </summary>
    internal IReadOnlyList<IReadOnlyMailProvider> FolderWorkers =>
        _historyWorkers.Where(static provider => provider.IsConnected).ToArray();

    IReadOnlyList<IReadOnlyMailProvider> IConcurrentFolderMailProvider.FolderWorkers => FolderWorkers;
}

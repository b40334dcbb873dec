/*
 * Runs AI responders over a local archive. OpenAsync creates the responder workspace once, under
 * the archive root, and hooks a manual-reply callback into the mailbox manager. The constructor
 * starts two background loops on a shared lifetime token. Every five seconds one loop opens the
 * workspace if its state file exists, pulls new messages for mailboxes that need watching, and
 * processes due work. Every ten seconds the other polls status endpoints. Failures inside either
 * loop set Notice and the loop keeps going; disposal stops both loops before releasing what the
 * coordinator owns.
 */
using System.IO;
using System.Linq;
using SelveNex.Archives;
using SelveNex.Providers;

namespace SelveNex.Responders;

internal sealed class MailResponderCoordinator : IAsyncDisposable
{
    private readonly IProviderMailboxManagerFactory _factory;
    private readonly PortableArchiveService _archives;
    private readonly IResponderReplyGenerator _generator;
    /// <summary>
    /// Serializes OpenAsync so the background loop and an outside caller cannot both build a
    /// workspace or register the callback twice.
    /// </summary>
    private readonly SemaphoreSlim _openGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _loop;
    private readonly Task _statusLoop;
    private ResponderWorkspace? _workspace;
    private ProviderMailboxManager? _boundManager;
    private bool _disposed;
    internal string? Notice { get; private set; }
    internal ProtectedStatusEndpointAccessStore StatusAccess { get; } = new();

    internal MailResponderCoordinator(IProviderMailboxManagerFactory factory, PortableArchiveService archives,
        IResponderReplyGenerator generator)
    { _factory = factory; _archives = archives; _generator = generator; _loop = Task.Run(RunAsync); _statusLoop = Task.Run(RunStatusAsync); }

    /// <summary>
    /// Null until the archive is ready. For example, a root of "/data" gives
    /// "/data/responders/workspace.dat".
    /// </summary>
    private string? StatePath => _archives?.State is { IsReady: true, Root: { } root }
        ? Path.Combine(root, "responders", "workspace.dat") : null;
    internal async Task<IResponderWorkspace> OpenAsync(CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _openGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Later calls return the cached workspace without opening the manager or initializing
            // observation again.
            if (_workspace is not null) return _workspace;
            var path = StatePath ?? throw new ResponderException("archive_required", "Create or unlock your local archive before setting up AI Responders.");
            var manager = await _factory.OpenAsync(token).ConfigureAwait(false);
            var boxes = await manager.MailboxesAsync(token).ConfigureAwait(false);
            // Observation is initialized for every mailbox before the workspace exists, so no
            // mailbox is observed without a starting point.
            foreach (var box in boxes)
                await manager.InitializeResponderObservationAsync(box, token).ConfigureAwait(false);
            _workspace = await ResponderWorkspace.OpenAsync(path, _generator, new ProviderResponderDelivery(_factory), _archives.Protection, token: token).ConfigureAwait(false);
            // When the user replies by hand, the message ids in parent and refs pick out
            // conversations in that mailbox and connection whose thread key or messages match.
            // Every active conversation that matched directly, or that lists a matched one as
            // related, is then paused. The work runs through Task.Run, so the manager's call
            // returns at once.
            _boundManager = manager; manager.ConfigureResponderManualReply((box, parent, refs, ct) => Task.Run(async () =>
            {
                if (_disposed || _workspace is not { } workspace) return;
                var ids = refs.Append(parent).Where(v => !string.IsNullOrEmpty(v)).ToHashSet(StringComparer.Ordinal);
                // If parent and refs are all null or empty, nothing can match and nothing is
                // paused.
                if (ids.Count == 0) return;
                var snapshot = await workspace.SnapshotAsync(ct).ConfigureAwait(false);
                var direct = snapshot.Conversations.Where(c => c.MailboxId == box.Id &&
                    c.ConnectionId == box.ConnectionId && (ids.Contains(c.ThreadKey) ||
                        c.Messages.Any(m => ids.Contains(m.MessageId)))).Select(c => c.Id).ToHashSet();
                foreach (var item in snapshot.Conversations.Where(c => c.State == ResponderConversationState.Active &&
                    (direct.Contains(c.Id) || c.RelatedConversationIds.Any(direct.Contains))))
                    await workspace.SetConversationStateAsync(item.Id, ResponderConversationState.Paused, ct).ConfigureAwait(false);
            }, ct));
            return _workspace;
        }
        finally { _openGate.Release(); }
    }
    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
            {
                try
                {
                    // Opening only when the state file already exists keeps the loop from raising
                    // archive_required on every tick before setup.
                    if (_workspace is null && StatePath is { } path && File.Exists(path))
                        await OpenAsync(_lifetime.Token).ConfigureAwait(false);
                    if (_workspace is not { } workspace) continue;
                    var snapshot = await workspace.SnapshotAsync(_lifetime.Token).ConfigureAwait(false);
                    // Only active conversations that have not expired keep their mailboxes
                    // watched.
                    var openContexts = snapshot.Conversations.Where(c => c.State == ResponderConversationState.Active &&
                        c.ExpiresAt > DateTimeOffset.UtcNow).ToArray();
                    var contextIds = openContexts.SelectMany(c => c.RelatedConversationIds).ToHashSet();
                    // Keys from three sources are watched: mailboxes of open conversations,
                    // mailboxes of conversations those list as related, and mailboxes of enabled
                    // activation rules.
                    var active = openContexts.Select(c => (c.MailboxId, c.ConnectionId))
                        .Concat(snapshot.Conversations.Where(c => contextIds.Contains(c.Id)).Select(c => (c.MailboxId, c.ConnectionId)))
                        .Concat((snapshot.ActivationRules ?? []).Where(r => r.Enabled)
                            .Select(r => (r.MailboxId, r.ConnectionId))).Distinct().ToHashSet();
                    if (active.Count > 0)
                    {
                        var manager = await _factory.OpenAsync(_lifetime.Token).ConfigureAwait(false);
                        foreach (var box in (await manager.MailboxesAsync(_lifetime.Token).ConfigureAwait(false))
                            .Where(b => active.Contains((b.Id, b.ConnectionId))))
                        {
                            // Each mailbox is drained while observation reports more, for about
                            // one second at most, so one busy mailbox cannot starve the rest. The
                            // time is checked only after each call returns, so one slow call can
                            // run past it.
                            var watch = System.Diagnostics.Stopwatch.StartNew();
                            while (await manager.ObserveResponderMessagesAsync(box, workspace, _lifetime.Token)
                                .ConfigureAwait(false) && watch.Elapsed < TimeSpan.FromSeconds(1)) { }
                        }
                    }
                    await workspace.ProcessDueAsync(_lifetime.Token).ConfigureAwait(false);
                    // A full successful pass clears any earlier notice, including one set by the
                    // status loop.
                    Notice = null;
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { break; }
                catch { Notice = "Responder background work needs attention. Pending replies are preserved."; }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task RunStatusAsync()
    {
        var polling = new StatusEndpointCoordinator(StatusAccess);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
            {
                // Polling waits until the workspace has been opened, either by OpenAsync or by the
                // other loop.
                if (_workspace is not { } workspace) continue;
                try { await polling.PollAsync(workspace, _lifetime.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { break; }
                catch { Notice = "Linked work could not refresh. Last known context is preserved."; }
            }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// The lifetime token is cancelled and the callback removed before waiting on the loops, so no
    /// new pause work starts. The workspace is disposed only after both loops have ended, because
    /// they still use it until then.
    /// </summary>
    public async ValueTask DisposeAsync() { if (_disposed) return; _disposed = true; _lifetime.Cancel(); _boundManager?.ConfigureResponderManualReply(null); await Task.WhenAll(_loop, _statusLoop).ConfigureAwait(false); if (_workspace is not null) await _workspace.DisposeAsync().ConfigureAwait(false); StatusAccess.Dispose(); (_generator as IDisposable)?.Dispose(); _lifetime.Dispose(); }
}

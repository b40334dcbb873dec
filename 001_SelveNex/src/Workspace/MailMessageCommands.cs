/*
 * Defines the command surface a message view uses, covering capabilities, read and flag state,
 * folders, composing and executing actions, plus a provider-backed implementation.
 * ProviderMessageCommands forwards each action to ProviderMailboxManager for its box and header.
 * It prefers caller-supplied callbacks for deletion results and for read and flag state when they
 * are given. It keeps a local copy of the header, updated after flag and read changes, so later
 * calls act on the new state.
 */
using SelveNex.Composition;
using SelveNex.Providers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SelveNex.Workspace;

internal interface IMailMessageCommands
{
    bool CanChangeServer { get; }
    /// <summary>
    /// Default members tie delete and flag ability to CanChangeServer and make ObserveDisplayedRead
    /// a no-op; the provider class supplies its own.
    /// </summary>
    bool CanDelete => CanChangeServer;
    bool IsUnread { get; }
    bool CanFlag => CanChangeServer;
    bool IsFlagged { get; }
    void ObserveDisplayedRead() { }
    Task<IReadOnlyList<ProviderFolder>> FoldersAsync(CancellationToken token);
    Task<IMailComposerSessionFactory> ComposeAsync(
        MailMessageAction kind,
        CancellationToken token);
    Task ExecuteAsync(
        MailMessageAction action,
        string? destination,
        CancellationToken token);
}

internal sealed class ProviderMessageCommands(
    ProviderMailboxManager manager,
    ProviderMailbox box,
    ProviderHeader header,
    Func<MailMessageAction, CancellationToken, Task> changed,
    Func<FolderRemovalAdmission, CancellationToken, Task>? removed = null,
    Func<bool>? currentUnread = null,
    Func<bool, CancellationToken, Task>? setUnread = null,
    Func<bool>? currentFlag = null,
    Func<bool, CancellationToken, Task>? setFlag = null) : IMailMessageCommands
{
    private ProviderHeader _header = header;
    /// <summary>
    /// Set once any explicit mark read or unread runs; after that, merely displaying the message no
    /// longer marks the local header read.
    /// </summary>
    private bool _manualReadState;
    private Task _readChange = Task.CompletedTask;
    /// <summary>
    /// Holds the state a detached read change asked for while it is in flight, so IsUnread reports
    /// it before the server call finishes.
    /// </summary>
    private bool? _requestedUnread;
    internal string Subject => _header.Subject;
    public bool CanChangeServer => manager.CanAct(box);
    public bool CanDelete => manager.CanQueueMessageDelete(box, _header);
    /// <summary>
    /// Precedence: the supplied callback, then a pending detached request, then the local header.
    /// </summary>
    public bool IsUnread => currentUnread?.Invoke() ?? _requestedUnread ?? _header.Unread;
    public bool CanFlag => manager.CanQueueFollowUp(box);
    public bool IsFlagged => currentFlag?.Invoke() ?? _header.Flagged;
    public void ObserveDisplayedRead()
    {
        if (!_manualReadState) _header = _header with { Unread = false };
    }
    public Task<IMailComposerSessionFactory> ComposeAsync(
        MailMessageAction kind, CancellationToken token) =>
        ProviderComposerDrafts.CreateAsync(manager, box, _header, kind, token);
    public async Task ExecuteAsync(MailMessageAction action,
        string? destination, CancellationToken token)
    {
        if (action == MailMessageAction.Delete)
        {
            var removal = await manager.QueueMessageDeleteAsync(
                box, _header, token);
            // With a removed callback the deletion result goes there and changed is not called.
            if (removed is not null)
                await removed(removal, token);
            else
                await changed(action, token);
            return;
        }
        if (action is MailMessageAction.MarkRead
            or MailMessageAction.MarkUnread)
        {
            _manualReadState = true;
            bool unread = action == MailMessageAction.MarkUnread;
            if (setUnread is not null)
                await setUnread(unread, token);
            else
                await SetDetachedReadStateAsync(unread, token);
            return;
        }
        if (action is MailMessageAction.Flag or MailMessageAction.Unflag)
        {
            bool desired = action == MailMessageAction.Flag;
            if (setFlag is not null)
                await setFlag(desired, token);
            else
                await manager.QueueFollowUpAsync(box, _header, desired, token);
            // The local header is updated only when the flag change completed without throwing.
            _header = _header with { Flagged = desired };
            return;
        }
        // Any other action goes to the manager with the optional destination, and only then does
        // the changed callback run.
        await manager.ExecuteActionAsync(
            box, _header, action, destination, token);
        await changed(action, token);
    }

    private async Task SetDetachedReadStateAsync(
        bool unread, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        _requestedUnread = unread;
        // Chaining on the previous task runs read changes in call order; its failure is swallowed
        // so one failed change does not block the next.
        var previous = _readChange;
        async Task operation()
        {
            try { await previous; }
            catch { }
            var action = unread
                ? MailMessageAction.MarkUnread
                : MailMessageAction.MarkRead;
            // The server call uses CancellationToken.None, so once started it is not cancelled by
            // the caller's token; only the changed callback receives that token.
            await manager.ExecuteActionAsync(
                box, _header, action, null, CancellationToken.None);
            _header = _header with { Unread = unread };
            await changed(action, token);
        }

        var operation2 = operation();
        _readChange = operation2;
        try
        {
            await operation2;
        }
        finally
        {
            // Only the latest change clears the pending state. Example: mark unread then quickly
            // mark read; when the first finishes, _readChange points at the second, so
            // _requestedUnread stays false.
            if (ReferenceEquals(_readChange, operation2))
                _requestedUnread = null;
        }
    }
    public Task<IReadOnlyList<ProviderFolder>> FoldersAsync(
        CancellationToken token) => manager.FoldersAsync(box, token);
}

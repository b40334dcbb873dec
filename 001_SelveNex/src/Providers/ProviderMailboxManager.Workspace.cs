namespace SelveNex.Providers;

// Members the main mail workspace (Workspace/RealMailboxWorkspace) calls: the main inbox slot,
// mailbox presentation and the workspace's reads.
internal sealed partial class ProviderMailboxManager
{
    /// <summary>
    /// Names the mailbox whose root Inbox unread count the workspace shows in its main inbox slot;
    /// null stops the observation.
    /// </summary>
    internal void ObserveMainInboxUnread(ProviderMailbox? box) => Volatile.Write(ref _observedMainInboxMailbox, box);

    /// <summary>
    /// Marks a message read because its body was shown. The original must be saved on this PC; the
    /// change is queued for the server and sent by the mailbox's read worker.
    /// </summary>
    internal Task MarkDisplayedReadAsync(ProviderMailbox box, ProviderHeader header) =>
        MarkReadLocallyAsync(box, header, true);

    /// <summary>
    /// Marks a message read because the user selected it in the list; the original need not be
    /// saved, but the folder's identity must not have changed since the header was listed.
    /// </summary>
    internal Task MarkSelectedMessageReadAsync(ProviderMailbox box, ProviderHeader header) =>
        MarkReadLocallyAsync(box, header, false);

    private async Task MarkReadLocallyAsync(ProviderMailbox box, ProviderHeader header, bool requireOriginal)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(ProviderMailboxManager));
        var gate = ActionGate(box);
        await gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try
        {
            await _catalog.MarkDisplayedReadAsync(box, header, _lifetime.Token, requireOriginal).ConfigureAwait(false);
        }
        finally { gate.Release(); }
        NotifyUserActionHeaders(box, false);
        StartReadSync(box);
    }

    /// <summary>
    /// Reads the first page of the root Inbox from the server, which saves the server's read state
    /// and unread count. True when the server answered; false when the mailbox has no connection or
    /// no Inbox to check.
    /// </summary>
    internal async Task<bool> RefreshStartupInboxReadStateAsync(ProviderMailbox box, CancellationToken token)
    {
        if (_disposed || box.IsPop3) return false;
        if (!Connected(box))
        {
            if (!AutomaticSyncEnabled || !CanRecoverConnection(box)) return false;
            await EnsureDownloadConnectionAsync(box, token).ConfigureAwait(false);
            if (!Connected(box)) return false;
        }
        var inbox = (await FoldersAsync(box, token).ConfigureAwait(false))
            .FirstOrDefault(f => f.CanOpen && MailFolderPresentation.IsRootInbox(f));
        if (inbox is null) return false;
        var page = await ReadPageAsync(box, inbox.Path, null!, token).ConfigureAwait(false);
        await RefreshMainInboxUnreadAsync(box, inbox.Path, page.UnreadObservation, token).ConfigureAwait(false);
        NotifyHeaders();
        return true;
    }

    /// <summary>
    /// The number of download connections the mailbox uses for Get Mail: the user's choice, else the
    /// count kept from the last reconnect, else one a processor.
    /// </summary>
    internal int FolderWorkerLimit(ProviderMailbox box) =>
        _folderWorkerLimits.TryGetValue(box.Id, out var limit) ? limit
        : _reconnectWorkerLimits.TryGetValue(box.Id, out var reconnect) ? reconnect
        : MailDownloadConcurrency.ForCpu(Environment.ProcessorCount);

    /// <summary>
    /// Saves the user's download connection count (1 to 64); the next connection of the mailbox
    /// opens that many workers.
    /// </summary>
    internal void SetFolderWorkerLimit(ProviderMailbox box, int limit)
    {
        var bounded = MailDownloadConcurrency.ForCpu(limit);
        _folderWorkerLimits[box.Id] = bounded;
        _reconnectWorkerLimits[box.Id] = bounded;
    }

    /// <summary>The saved mailbox order and main mailbox, as the mailbox list and picker show them.</summary>
    internal Task<MailboxPresentationPreferences> MailboxPresentationAsync(CancellationToken token) =>
        _catalog.MailboxPresentationAsync(token);

    /// <summary>
    /// Saves a new mailbox order and main mailbox over the presentation it was edited from, then
    /// tells the open views.
    /// </summary>
    internal async Task<MailboxPresentationPreferences> SaveMailboxPresentationAsync(
        MailboxPresentationPreferences expected, IReadOnlyList<Guid> mailboxOrder, Guid? mainMailboxId,
        CancellationToken token)
    {
        var saved = await _catalog.SaveMailboxPresentationAsync(expected, mailboxOrder, mainMailboxId, token)
            .ConfigureAwait(false);
        try { PresentationChanged?.Invoke(this, EventArgs.Empty); } catch { }
        return saved;
    }
}

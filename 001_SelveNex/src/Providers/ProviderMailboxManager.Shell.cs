using SelveNex.Intelligence;

namespace SelveNex.Providers;

// Manager members the Shell windows (MailboxesWindow, MailboxOrderWindow, MailSearchPanel) call:
// mostly forwarders to the catalog, over the fields in ProviderMailboxManager.Connections.cs. The rules
// members stand with the engine (ProviderMailboxManager.RuleEngine.cs).
internal sealed partial class ProviderMailboxManager
{
    /// <summary>Raised with the mailbox id and folder once a Trash folder's members were read again.</summary>
    internal event Action<Guid, string>? TrashMembershipRefreshed;

    private void NotifyTrashMembershipRefreshed(ProviderMailbox box, string folder)
    {
        try { TrashMembershipRefreshed?.Invoke(box.Id, folder); } catch { }
    }

    // ---- Get Mail coverage ----
    // (MailboxPresentationAsync, SaveMailboxPresentationAsync and RemoveMailboxAsync, which the
    // windows call too, are written with the workspace and manager parts.)

    internal Task<IReadOnlyList<MailboxRetentionFolder>> MailboxCoverageAsync(ProviderMailbox box, Guid run, int start,
        CancellationToken token) => _catalog.MailboxCoverageAsync(box, run, start, token);

    /// <summary>
    /// Ends the mailbox's Get Mail pass: a running pass is paused and awaited, then the stored pass
    /// is closed as cancelled, so the next Get Mail starts a new one.
    /// </summary>
    internal async Task EndMailboxPassAsync(ProviderMailbox box)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        RetentionRun? run;
        lock (_retentionLock)
        {
            _retentionRuns.TryGetValue(box.Id, out run);
            if (run is not null) run.Pause = true;
        }
        if (run is not null) try { await run.Task.ConfigureAwait(false); } catch { }
        var status = await _catalog.MailboxRetentionAsync(box, _lifetime.Token).ConfigureAwait(false);
        if (status is { Job.Ended: false })
            await _catalog.UpdateMailboxRetentionAsync(box, status.Job, "cancelled", "clean", true, _lifetime.Token).ConfigureAwait(false);
        NotifyRetention();
    }

    // ---- Search ----

    internal Task<IReadOnlySet<Guid>> HiddenSearchHitsAsync(ProviderMailbox box, IReadOnlyList<RetainedSearchHit> hits,
        RetainedSearchRequest request, CancellationToken token) => _catalog.HiddenSearchHitsAsync(box, hits, request, token);

    /// <summary>
    /// How a message window reads a search hit: a hit with a header source reads through the
    /// mailbox like a listed message, a hit on a saved original reads that original. The header is
    /// resolved (and the mailbox found) before the reader is handed out.
    /// </summary>
    internal async Task<Func<CancellationToken, Task<ProviderOpenedMessage>>> SearchHitReaderAsync(Guid mailboxId,
        RetainedSearchHit hit, CancellationToken token)
    {
        var boxes = await _catalog.RetainedMailboxesAsync(token).ConfigureAwait(false);
        var box = boxes.SingleOrDefault(x => x.Id == mailboxId) ?? throw new ProviderMailboxException("unknown_mailbox");
        if (hit.Source is RetainedSearchSource source)
        {
            var header = await ResolveSearchHeaderAsync(box, source, token).ConfigureAwait(false);
            return t => OpenMessageAsync(box, header, t);
        }
        return async t =>
        {
            var store = await StoreAsync(box).ConfigureAwait(false);
            var saved = await OpenRetainedSearchHitAsync(box, store, hit, t).ConfigureAwait(false);
            Reading.HtmlMailDocument? html = null;
            try { html = await ReadHtmlPresentationAsync(box, store, saved, t).ConfigureAwait(false); } catch (LocalStore.LocalMailStoreException) { }
            return Present(store, saved, true, html);
        };
    }
}

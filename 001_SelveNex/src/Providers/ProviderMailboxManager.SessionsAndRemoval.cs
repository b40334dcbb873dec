using System.Collections.Concurrent;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

// Mailbox removal, sessions, observation commits and other members the manager's parts and its
// callers share, over the fields in ProviderMailboxManager.Connections.cs.
internal sealed partial class ProviderMailboxManager
{
    Task<RetainedSearchPreview> IRetainedMailSearch.ReadPreviewAsync(Guid mailboxId, RetainedSearchHit hit, CancellationToken token)
        => ReadSearchPreviewAsync(mailboxId, hit, token);

    /// <summary>Removes a mailbox, its session, saved mail and credential (RemoveMailboxCoreAsync in .8).</summary>
    internal Task RemoveMailboxAsync(ProviderMailbox box, CancellationToken token) => Track(RemoveMailboxCoreAsync(box, token), token);

    private bool IsLocallyRemoved(ProviderMailbox box) => _removedMailboxPins.ContainsKey(box.Id);

    /// <summary>Throws when the mailbox's live session is no longer the one the work started with.</summary>
    private void RequireSession(ProviderMailbox box, Session session)
    {
        if (_disposed || IsLocallyRemoved(box) || !_sessions.TryGetValue(box.Id, out var current) || !ReferenceEquals(current, session))
            throw new ProviderMailboxException("connection_changed");
    }

    private bool HasRetainedStore(ProviderMailbox box) => File.Exists(Path.Combine(_root, "retained", box.Id.ToString("N") + ".db"));

    /// <summary>Pins every mailbox the catalog holds as removed, so nothing reconnects it.</summary>
    private async Task InitializeRemovedMailboxesAsync(CancellationToken token)
    {
        foreach (var box in await _catalog.RemovedMailboxesAsync(token).ConfigureAwait(false))
            _removedMailboxPins[box.Id] = box;
    }

    /// <summary>Registers a running connect so a removal can cancel it; disposing unregisters it.</summary>
    private IDisposable RegisterMailboxConnectionAttempt(ProviderMailbox box, CancellationTokenSource cancel)
    {
        _connectingMailboxes[box.Id] = cancel;
        return new CaptureLease(() => ((ICollection<KeyValuePair<Guid, CancellationTokenSource>>)_connectingMailboxes)
            .Remove(new KeyValuePair<Guid, CancellationTokenSource>(box.Id, cancel)));
    }

    private void ReleaseCaptureReservations(List<(string Key, CaptureReservation Reservation)> entries, int acquired)
    {
        lock (_captureReservationLock)
        {
            for (var i = 0; i < entries.Count; i++)
            {
                var (key, reservation) = entries[i];
                if (i < acquired) reservation.Gate.Release();
                if (--reservation.Users == 0) _captureReservations.Remove(key);
            }
        }
    }

    internal Task<bool> IsRemovedAsync(ProviderMailbox box, CancellationToken token) => _catalog.IsRemovedAsync(box, token);
    internal Task RequireActiveMailboxAsync(ProviderMailbox box, CancellationToken token) => _catalog.RequireActiveMailboxAsync(box, token);
    internal Task<IReadOnlyList<ProviderMailbox>> RetainedMailboxesAsync(CancellationToken token) => _catalog.RetainedMailboxesAsync(token);
    internal Task<IReadOnlyList<ProviderMailbox>> RemovedMailboxesAsync(CancellationToken token) => _catalog.RemovedMailboxesAsync(token);
    internal Task<IReadOnlyList<MailDraftInfo>> DraftsAsync(ProviderMailbox box, CancellationToken token) => _catalog.DraftsAsync(box, token);
    internal Task<IReadOnlyList<MailDraftInfo>> OutgoingDraftsAsync(ProviderMailbox box, CancellationToken token) => _catalog.OutgoingDraftsAsync(box, token);
    internal ProviderMailboxCatalog DraftCatalog => _catalog;

    internal event EventHandler? PresentationChanged;
    internal event EventHandler? InboxUnreadObservationChanged;

    private void NotifyInboxUnreadObservationChanged(ProviderMailbox box)
    {
        // A failing subscriber must not stop the work that observed the count.
        try { InboxUnreadObservationChanged?.Invoke(this, EventArgs.Empty); } catch { }
    }

    /// <summary>
    /// Commits what a live session observed under the mailbox action gate, and only while that
    /// session is still the mailbox's current one, so a replaced connection never writes.
    /// </summary>
    private async Task CommitObservationAsync(ProviderMailbox box, Session session, Func<Task> commit, CancellationToken token)
    {
        var gate = ActionGate(box);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            RequireSession(box, session);
            await commit().ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>Saves headers a live session read; true when the cache changed.</summary>
    private async Task<bool> SaveObservedHeadersAsync(ProviderMailbox box, Session session, IReadOnlyList<ProviderHeader> headers,
        CancellationToken token, DateTimeOffset? observedAt = null)
    {
        var changed = false;
        await CommitObservationAsync(box, session, async () =>
            changed = await _catalog.SaveHeadersAsync(box, headers, token, observedAt).ConfigureAwait(false), token).ConfigureAwait(false);
        return changed;
    }

    internal Task<MailboxRetentionProgress?> MailboxRetentionStatusAsync(ProviderMailbox box, CancellationToken token)
        => _catalog.MailboxRetentionAsync(box, token);

    /// <summary>A retention page must stay in its folder and epoch and move strictly forward.</summary>
    private static void ValidateRetentionPage(string folder, RetentionCursor? previous, RetentionPage page)
    {
        if (page.Cursor is null || page.Items.Count > 50 ||
            page.Items.Any(x => x.Folder != folder || x.Uid == 0 || x.UidValidity != page.Cursor.UidValidity || x.Uid >= page.Cursor.UidNext) ||
            previous is not null && (page.Cursor.UidValidity != previous.UidValidity || page.Cursor.AfterUid < previous.AfterUid ||
                page.Items.Any(x => x.Uid <= previous.AfterUid)))
            throw new ProviderMailboxException("invalid_page");
    }
}

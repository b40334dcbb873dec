using System.Collections.Concurrent;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

// Members the other parts of the manager and its callers use that no part declared, written from
// their callers and the fields that already exist (ProviderMailboxManager.3.cs).
internal sealed partial class ProviderMailboxManager
{
    Task<RetainedSearchPreview> IRetainedMailSearch.ReadPreviewAsync(Guid mailboxId, RetainedSearchHit hit, CancellationToken token)
        => ReadSearchPreviewAsync(mailboxId, hit, token);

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
}

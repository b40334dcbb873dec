/*
 * Applies a provider action that has already succeeded to the local store and the catalog. When
 * the header has a stored message id, read and flag actions update the stored message in place.
 * Any other action becomes a local mutation of that message. If the provider also reported a valid
 * destination, the raw MIME is re-imported as a new local copy under that destination and linked
 * in the catalog, and the source is marked replaced. In every case the action is then recorded and
 * the attempt saved as completed, with that save happening last.
 */
using System.Security.Cryptography;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    internal async Task ApplyDurableMailMutationAsync(
        ProviderActionAttempt attempt,
        ProviderMailbox box)
    {
        var header = attempt.Header;
        var action = attempt.Action;
        var result = attempt.Result;
        // Without a stored id there is nothing local to change, so only the catalog records at the
        // end are written.
        if (header.StoredMessageId is { } id)
        {
            var store = await StoreAsync(box).ConfigureAwait(false);
            // The boolean argument is "unread", so MarkUnread passes true and MarkRead passes
            // false.
            if (action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread)
            {
                await store.ApplyFolderReadStateAsync(
                        box.Id,
                        [id],
                        action == MailMessageAction.MarkUnread,
                        attempt.Operation,
                        _lifetime.Token)
                    .ConfigureAwait(false);
            }
            else if (action is MailMessageAction.Flag or MailMessageAction.Unflag)
            {
                await store.ApplyFollowUpFlagAsync(
                        box.Id,
                        [id],
                        action == MailMessageAction.Flag,
                        attempt.Operation,
                        _lifetime.Token)
                    .ConfigureAwait(false);
            }
            else
            {
                // Archive, Delete and any other action need the current local record, both to skip
                // work already done and for the version the mutation is keyed on.
                var current = await store.GetAsync(box.Id, id, _lifetime.Token)
                    .ConfigureAwait(false)
                    ?? throw new ProviderMailboxException("local_original_missing");
                // Any action other than Archive or Delete falls through to SetProviderMissing,
                // with missing set to true.
                var kind = action switch
                {
                    MailMessageAction.Archive => LocalMailMutationKind.Archive,
                    MailMessageAction.Delete => LocalMailMutationKind.Delete,
                    _ => LocalMailMutationKind.SetProviderMissing
                };
                var missing = kind == LocalMailMutationKind.SetProviderMissing;
                // If the record is already in the target state, for example already in the Deleted
                // folder for a Delete, no mutation is issued, so re-applying the same attempt does
                // not mutate twice.
                var alreadyApplied = kind switch
                {
                    LocalMailMutationKind.Delete => current.Folder == LocalMailFolder.Deleted,
                    LocalMailMutationKind.Archive => current.Folder == LocalMailFolder.Archive,
                    _ => current.ProviderMissing == missing,
                };
                if (!alreadyApplied)
                {
                    await store.MutateAsync(
                            new LocalMailMutation(
                                box.Id,
                                id,
                                current.Version,
                                Guid.NewGuid(),
                                kind,
                                missing),
                            _lifetime.Token)
                        .ConfigureAwait(false);
                }

                // The copy runs only when destination, UID and UID validity are all present and
                // the two numbers are positive; a UID of 0 skips the whole copy.
                if (result.Destination is { } destination &&
                    result.DestinationUid is { } destinationUid && destinationUid > 0 &&
                    result.DestinationValidity is { } destinationValidity && destinationValidity > 0)
                {
                    var raw = await store.ReadRawMimeAsync(box.Id, id, cancellationToken: _lifetime.Token)
                        .ConfigureAwait(false);
                    // A missing original is treated the same as a missing record, and the attempt
                    // is not marked completed.
                    if (raw is null)
                    {
                        throw new ProviderMailboxException("local_original_missing");
                    }

                    try
                    {
                        // The header is cloned for the destination with StoredMessageId cleared,
                        // because the new copy gets its own id from ImportAsync.
                        var target = header with
                        {
                            Folder = destination,
                            Uid = destinationUid,
                            UidValidity = destinationValidity,
                            StoredMessageId = null
                        };
                        await _catalog.SaveHeadersAsync(
                                box,
                                [target],
                                _lifetime.Token)
                            .ConfigureAwait(false);
                        var imported = await store.ImportAsync(
                                ParseOriginal(box, target, raw),
                                _lifetime.Token)
                            .ConfigureAwait(false);
                        await _catalog.LinkOriginalAsync(
                                box,
                                target,
                                imported.Id,
                                _lifetime.Token)
                            .ConfigureAwait(false);
                        // The import may place the copy outside Deleted, so a Delete re-applies
                        // the deletion to the imported record using its fresh version.
                        if (action == MailMessageAction.Delete &&
                            imported.Folder != LocalMailFolder.Deleted)
                        {
                            await store.MutateAsync(
                                    new LocalMailMutation(
                                        box.Id,
                                        imported.Id,
                                        imported.Version,
                                        Guid.NewGuid(),
                                        LocalMailMutationKind.Delete),
                                    _lifetime.Token)
                                .ConfigureAwait(false);
                        }

                        await store.MarkSourceReplacedAsync(
                                box.Id,
                                id,
                                imported.Id,
                                _lifetime.Token)
                            .ConfigureAwait(false);
                        // The source is re-read after the earlier mutation and
                        // MarkSourceReplacedAsync, so the next mutation uses its latest version
                        // instead of current.Version.
                        var source = await store.GetAsync(box.Id, id, _lifetime.Token)
                            .ConfigureAwait(false);
                        // Deletes are skipped here because the source was already moved to Deleted
                        // above. A source already flagged missing also needs no change.
                        if (source is not null &&
                            !source.ProviderMissing &&
                            action != MailMessageAction.Delete)
                        {
                            await store.MutateAsync(
                                    new LocalMailMutation(
                                        box.Id,
                                        id,
                                        source.Version,
                                        Guid.NewGuid(),
                                        LocalMailMutationKind.SetProviderMissing,
                                        true),
                                    _lifetime.Token)
                                .ConfigureAwait(false);
                        }
                    }
                    finally
                    {
                        // Clears the raw message bytes whether or not the import and linking steps
                        // threw.
                        CryptographicOperations.ZeroMemory(raw);
                    }
                }
            }
        }

        await _catalog.SaveExplicitActionAsync(
                box,
                header,
                action,
                result.Destination,
                _lifetime.Token)
            .ConfigureAwait(false);
        // The attempt is saved as Completed only after every store and catalog step above has
        // finished; an exception earlier leaves the saved state unchanged.
        await _catalog.SaveActionAttemptAsync(
                box,
                attempt with
                {
                    State = "Completed",
                    Destination = result.Destination
                },
                _lifetime.Token)
            .ConfigureAwait(false);
    }
}

/*
 * Reconciles workspace state after a folder removal is admitted for a mailbox.
 * ReconcileFolderRemovalAsync checks the admission against any empty-folder preview and the
 * mailbox's current connection, marks the mailbox groups dirty, reloads the folder list, and
 * re-sorts the headers when the affected folder is on screen. That re-sort can use a snapshot
 * built from the captured sort index and the admitted UIDs. After each await the code checks
 * disposal and selection again before touching state.
 */
using SelveNex.Providers;

namespace SelveNex.Workspace;

internal sealed partial class RealMailboxWorkspace : IRealMailboxWorkspace
{
    /// <summary>
    /// Lazy iterator that reads the fields only when enumerated. It yields a match from each source
    /// it checks, so one folder can produce several nodes.
    /// </summary>
    private IEnumerable<MailboxFolderNode> MatchingFolderNodes(Guid mailbox, string folder)
    {
        // Copied to a local so the null check and the yield see the same reference.
        MailboxFolderNode? mainInboxFolder = _mainInboxFolder;
        if (mainInboxFolder != null && mainInboxFolder.MailboxId == mailbox && mainInboxFolder.Path == folder)
        {
            yield return mainInboxFolder;
        }

        ProviderMailbox? selected = _selected;
        if (selected != null && selected.Id == mailbox)
        {
            foreach (MailboxFolderNode node in Flatten(FolderTree).Where(n => n.MailboxId == mailbox && n.Path == folder))
            {
                yield return node;
            }
        }

        foreach (MailboxFolderGroup mailboxFolderGroup in MailboxGroups.Where(g => g.MailboxId == mailbox))
        {
            foreach (MailboxFolderNode node in Flatten(mailboxFolderGroup.Children).Where(n => n.MailboxId == mailbox && n.Path == folder))
            {
                yield return node;
            }
        }
    }

    private async Task ReconcileFolderRemovalAsync(Guid mailboxId, string folder, FolderRemovalAdmission? admission, CancellationToken token)
    {
        if (_disposed || _manager is null)
        {
            return;
        }

        EmptyPreview? preview = null;
        // The preview only counts if the admission's connection is the one the preview was
        // reviewed on.
        if (admission != null && _emptyPreviews.TryGetValue(admission.Operation, out preview) && preview.Review.Mailbox.ConnectionId == admission.ConnectionId)
        {
            preview.AcceptedAtRevision = _manager.PerMailboxActionRevision(mailboxId);
            // Settled when the scope cannot hide rows at all. Otherwise it is settled only when
            // the order no longer matches and no absent rows were hidden.
            preview.RowsSettled = !preview.Scope.CanHideRows || (!MatchesOrder(preview) && !preview.HidAbsentRows);
        }

        PendingFolderRead? pending = null;
        if (admission != null && admission.Count > 0)
        {
            Guid? connectionId;
            ProviderMailbox? selected = _selected;
            if (selected != null && selected.Id == mailboxId)
            {
                connectionId = _selected!.ConnectionId;
            }
            else
            {
                // Yields null if the mailbox is no longer listed. The comparison below then treats
                // that as a mismatch.
                connectionId = (await _manager.MailboxesAsync(token)).FirstOrDefault(m => m.Id == mailboxId)?.ConnectionId;
            }

            // A different or missing connection means the admission is stale, so the preview is
            // rejected and nothing else is reconciled.
            if (connectionId != admission.ConnectionId)
            {
                if (preview != null)
                {
                    RejectEmptyFolderPreview(preview.Review);
                }

                return;
            }

            // Pending folder reads are superseded only for multi-message removals.
            if (!admission.SingleMessage)
            {
                _pendingFolderReads.TryGetValue((mailboxId, folder), out pending);
            }
        }

        _mailboxGroupsDirty = true;
        // The revision bump lets refreshes that are already running detect that the groups changed
        // under them.
        _mailboxGroupsRevision++;
        ProviderMailbox? providerMailbox;
        ProviderMailbox? selected3 = _selected;
        if (selected3 != null && selected3.Id == mailboxId)
        {
            providerMailbox = _selected;
        }
        else
        {
            providerMailbox = (await _manager.MailboxesAsync(token)).FirstOrDefault(m => m.Id == mailboxId);
        }

        if (providerMailbox != null)
        {
            // The revision is read before the folder fetch, so the preview counts settle against
            // the state at request time.
            long revision = _manager.PerMailboxActionRevision(mailboxId);
            IReadOnlyList<ProviderFolder> folders = await _manager.FoldersAsync(providerMailbox, token);
            if (_disposed)
            {
                return;
            }

            SettleEmptyPreviewCounts(providerMailbox, folders, revision);
            // Reference check, because the selection may have changed during the await.
            if (_selected == providerMailbox)
            {
                ApplyFolderInventory(folders);
            }

            await RefreshMailboxGroupsAsync(token, null, providerMailbox, folders, false);
            Notify();
        }

        ProviderMailbox? selected4 = _selected;
        if (selected4 != null && selected4.Id == mailboxId && FolderPath == folder)
        {
            ProviderMailbox? captured = _selected;
            LocalFolderHeaderSnapshot? localFolderHeaderSnapshot = null;
            var capture = IsLocallySorted ? _sortIndex!.Capture : null;
            // The snapshot path needs a pure removal: no preview, a local sort, no incoming
            // messages and a positive UidValidity.
            if (preview == null && capture != null && admission != null && admission.Count > 0 && admission.IncomingCount == 0 && admission.UidValidity > 0)
            {
                var ids = admission.Uids;
                if (ids != null && ids.Count == admission.Count && admission.ConnectionId == capture.Mailbox.ConnectionId && admission.UidValidity == capture.UidValidity)
                {
                    localFolderHeaderSnapshot = await Task.Run(() => BuildRemovalSnapshot(capture, ids), token);
                    // The snapshot was built off-thread, so it is dropped if the selection, folder
                    // or sort capture moved meanwhile.
                    if (_disposed || _selected != capture.Mailbox || FolderPath != folder || !ReferenceEquals(_sortIndex?.Capture, capture))
                    {
                        localFolderHeaderSnapshot = null;
                    }
                }
            }

            if (pending != null)
            {
                SupersedeFolderReadPresentation(pending);
            }

            // The selection changed while awaiting, so only progress is queued.
            if (_disposed || _selected != captured || FolderPath != folder)
            {
                QueueProgress();
                return;
            }

            _headersDirty = false;
            _explicitRefreshPending = false;
            // The sort falls back from the current sort, to the saved preference, to newest
            // received first.
            MailFolderSort sort = Sort ?? _sortPreferences.Load(mailboxId, folder) ?? new MailFolderSort(MailFolderSortField.Received, Descending: true);
            await SortCoreAsync(sort, true, token, null, false, true, localFolderHeaderSnapshot, false);
        }
        else if (pending != null)
        {
            SupersedeFolderReadPresentation(pending);
        }

        QueueProgress();
    }
}

/*
 * Moves a batch of message UIDs from a folder to Trash, or purges them, and records each stage in
 * a durable move receipt. It first takes the mailbox's action gate and finishes any stored flag
 * and move receipts. It then saves a "Started" receipt before calling the provider transport. The
 * outcome is saved as "Rejected", "Uncertain" or "ServerApplied", and only an applied receipt is
 * finished locally before header and retention listeners are notified. The gate is released on
 * every path, including failures.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using MailKit;
using MimeKit;
using SelveNex.Intelligence;
using SelveNex.LocalStore;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    private async Task RunFolderMoveAsync(ProviderMailbox box, Session session, FolderActionMembership membership, uint[] group, bool purge, CancellationToken token, Action<string>? stage)
    {
        var gate = ActionGate(box);
        // The wait task is checked before it is awaited, so the stage message appears only when
        // another action already holds the gate.
        var meaningfulWait = gate.WaitAsync(token);
        if (!meaningfulWait.IsCompleted) stage?.Invoke("Waiting for an earlier mailbox change");
        await meaningfulWait.ConfigureAwait(false);
        try
        {
            // A stored move receipt belongs to the folder where it will be merged. Durable recovery
            // therefore runs only after this mailbox's meaningful-action gate is held, so it cannot
            // flush a move receipt under a concurrently received UID.
            stage?.Invoke("Finishing saved mailbox changes");
            RequireSession(box, session); await RecoverFolderFlagReceiptsCoreAsync(box).ConfigureAwait(false);
            await RecoverFolderMoveReceiptsCoreAsync(box).ConfigureAwait(false);
            var transport = (IProviderFolderActionTransport)session.Provider;
            // Gmail ids are read before the receipt is created, so the saved receipt carries them
            // alongside the UIDs.
            Dictionary<uint, ulong>? gmailIds = box.IsGmail
                ? await transport.ReadFolderMoveGmailIdsAsync(membership, group, token).ConfigureAwait(false)
                : null;
            var receipt = new FolderMoveReceipt(Guid.NewGuid(), box, membership.Folder, membership.UidValidity, membership.UidNext, group, "Started", null, null, gmailIds, membership.TrashFolder, purge);
            token.ThrowIfCancellationRequested();
            RequireSession(box, session);
            await _catalog.SaveFolderMoveReceiptAsync(receipt, token).ConfigureAwait(false);
            stage?.Invoke(purge ? "Removing messages from Deleted Items" : "Moving messages to Trash");
            try
            {
                // The server call gets the manager's lifetime token instead of the caller's token,
                // so the caller's cancellation does not reach the request once the Started receipt
                // exists.
                var result = await (purge
                    ? transport.EmptyFolderBatchAsync(membership with { GmailIds = gmailIds }, group, _lifetime!.Token)
                    : transport.MoveFolderBatchToTrashAsync(membership with { GmailIds = gmailIds }, group, _lifetime!.Token)).ConfigureAwait(false);
                receipt = receipt with { Result = result };
            }
            catch (Exception error)
            {
                // Only these known codes mark the receipt Rejected; any other failure, including
                // cancellation, is recorded as Uncertain.
                var definitivelyRejected = error is ProviderMailboxException known && known.Code is "action_rejected" or "action_not_started" or "not_deleted_folder" or "identity_changed" or "already_in_trash" or "folder_changed" or "safe_move_unavailable" or "safe_empty_unavailable";
                receipt = receipt with { State = definitivelyRejected ? "Rejected" : "Uncertain" };
                await _catalog.SaveFolderMoveReceiptAsync(receipt, CancellationToken.None).ConfigureAwait(false);
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace after
                // the receipt is saved.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            receipt = receipt with { State = "ServerApplied", Result = receipt.Result, AppliedAt = DateTimeOffset.UtcNow };
            try { await _catalog.SaveFolderMoveReceiptAsync(receipt, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception error)
            {
                // If saving the applied state fails, a second save records Uncertain with the
                // result and time cleared.
                await _catalog.SaveFolderMoveReceiptAsync(receipt with { State = "Uncertain", Result = null, AppliedAt = null }, CancellationToken.None).ConfigureAwait(false);
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            stage?.Invoke("Saving confirmed changes locally");
            // The recovery entry is set before finishing and removed only after success, so a
            // failed local finish leaves it in place and surfaces as local_update_pending.
            _folderMoveRecoveryNeeded[box.Id] = 0;
            try { await FinishFolderMoveReceiptCoreAsync(receipt).ConfigureAwait(false); } catch { throw new ProviderMailboxException("local_update_pending"); }
            _folderMoveRecoveryNeeded.TryRemove(box.Id, out _);
            NotifyUserActionHeaders(box);
            NotifyRetention();
        }
        finally { gate.Release(); }
    }
}

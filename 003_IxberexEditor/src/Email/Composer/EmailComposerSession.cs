/*
 * Coordinates one draft's saves and terminal actions with the host through a single semaphore.
 * FlushAsync, send, schedule, discard and the delayed autosave each take it before saving or
 * calling the host, so these calls never overlap one another. After Start, workspace changes
 * restart a three-second timer held in _autosave; explicit actions cancel that timer first.
 * Attachment actions call the host directly, without the gate, and update the workspace only on
 * success. DisposeAsync detaches from the workspace, waits for gated work to finish, then cancels
 * the lifetime token that bounds autosave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// Drives one draft workspace against its host: autosave after edits once started, flush, send,
/// schedule, discard and the attachment actions. Host operations that touch the draft's saved
/// revision run one at a time; every outcome is also raised as a <see cref="Notice"/> once that
/// work has finished.
/// </summary>
public sealed class EmailComposerSession : IAsyncDisposable
{
    /// <summary>
    /// Measured from the most recent qualifying change, because each change restarts the wait.
    /// </summary>
    private static readonly TimeSpan AutosaveDelay = TimeSpan.FromSeconds(3);
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled only on dispose. Autosave saves under this token rather than its per-change token,
    /// so a later edit cannot abort a save already in progress.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The cancellation source of the pending autosave, swapped atomically on each change and
    /// cleared when an explicit action cancels it.
    /// </summary>
    private CancellationTokenSource? _autosave;
    /// <summary>
    /// 0 or 1, set with Interlocked so Start subscribes at most once and DisposeAsync runs at most
    /// once.
    /// </summary>
    private int _started;
    private int _disposed;

    public EmailComposerSession(EmailDraftWorkspace workspace, IEmailComposerHost host)
    {
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        Host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public event EventHandler<EmailComposerSessionNoticeEventArgs>? Notice;

    public EmailDraftWorkspace Workspace { get; }

    public IEmailComposerHost Host { get; }

    /// <summary>Starts autosaving: each content change saves the draft after a short quiet time.</summary>
    public void Start()
    {
        // Start after disposal, or a second Start, does nothing.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _started, 1) != 0) return;
        Workspace.Changed += Workspace_Changed;
    }

    public Task<IReadOnlyList<EmailComposerIdentity>> GetIdentitiesAsync(CancellationToken cancellationToken = default)
        => Host.GetIdentitiesAsync(cancellationToken).AsTask();

    public Task<IReadOnlyList<EmailComposerSignature>> GetSignaturesAsync(string identityId, CancellationToken cancellationToken = default)
        => Host.GetSignaturesAsync(identityId, cancellationToken).AsTask();

    /// <summary>Saves unacknowledged changes now. A failed save is reported as a notice.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Stops a pending timer so it does not save again right after this flush. A save already
        // running is waited for at the gate.
        CancelAutosave();
        await _gate.WaitAsync(cancellationToken);
        EmailComposerActionResult? result;
        // Null when nothing needed saving, and then no notice is raised. Raise runs after Release,
        // so a notice handler that starts another gated action does not wait on this one.
        try { result = await SaveUnderGateAsync(cancellationToken); }
        finally { _gate.Release(); }
        Raise(result);
    }

    public Task<EmailComposerActionResult> SendAsync(CancellationToken cancellationToken = default)
        => RunTerminalAsync(Host.Capabilities.CanSend, "Sending is not available for this draft.", true,
            () =>
            {
                // Sending now drops a pending schedule before the save, so the host holds the
                // revision that goes out.
                if (Workspace.CreateSnapshot().RequestedSendAt is not null) Workspace.SetRequestedSendAt(null, "send-now");
            },
            () =>
            {
                // Built after prepare and the save have run under the gate, so the request
                // reflects the cleared send time and the revision just saved.
                EmailDraftSendRequest request = Workspace.CreateSendRequest();
                return (request.OperationId, request.Snapshot.Fingerprint, EmailDraftTerminalState.Sent,
                    token => Host.SendAsync(request, token));
            }, cancellationToken);

    /// <summary>
    /// Prepare stores the send time before the save, so the saved revision carries it.
    /// </summary>
    public Task<EmailComposerActionResult> ScheduleAsync(DateTimeOffset sendAt, CancellationToken cancellationToken = default)
        => RunTerminalAsync(Host.Capabilities.CanSchedule, "Scheduling is not available for this draft.", true,
            () => Workspace.SetRequestedSendAt(sendAt, "schedule"),
            () =>
            {
                EmailDraftScheduleRequest request = Workspace.CreateScheduleRequest(sendAt);
                return (request.OperationId, request.Snapshot.Fingerprint, EmailDraftTerminalState.Scheduled,
                    token => Host.ScheduleAsync(request, token));
            }, cancellationToken);

    /// <summary>
    /// Discard passes deliver as false: no delivery validation and no save beforehand.
    /// </summary>
    public Task<EmailComposerActionResult> DiscardAsync(CancellationToken cancellationToken = default)
        => RunTerminalAsync(Host.Capabilities.CanDiscard, "Discarding is not available for this draft.", false,
            null,
            () =>
            {
                EmailDraftDiscardRequest request = Workspace.CreateDiscardRequest();
                return (request.OperationId, request.Fingerprint, EmailDraftTerminalState.Discarded,
                    token => Host.DiscardAsync(request, token));
            }, cancellationToken);

    public async Task<EmailComposerActionResult> AddAttachmentsAsync(bool inline, CancellationToken cancellationToken = default)
    {
        EmailComposerActionResult result;
        // The capability check comes first, and even the unavailable result is raised as a notice.
        if (!Host.Capabilities.CanAttachFiles)
            result = EmailComposerActionResult.Unavailable("Attaching files is not available for this draft.");
        else
        {
            try
            {
                IReadOnlyList<EmailAttachmentPick> picks = await Host.PickAttachmentsAsync(
                    new EmailAttachmentPickRequest(Workspace.DraftId, true, inline), cancellationToken);
                // An empty pick is reported as canceled and nothing is staged.
                if (picks.Count == 0)
                    result = EmailComposerActionResult.Canceled("No file was chosen.");
                else
                {
                    IReadOnlyList<EmailDraftAttachment> staged = await Host.StageAttachmentsAsync(
                        new EmailAttachmentStageRequest(Workspace.DraftId, picks, inline), cancellationToken);
                    Workspace.AddAttachments(staged, inline ? "inline-image-add" : "attachment-add");
                    // Exactly one staged file is named; any other count, zero included, is
                    // reported as a number.
                    result = EmailComposerActionResult.Completed(staged.Count == 1
                        ? $"{staged[0].FileName} attached."
                        : $"{staged.Count} files attached.");
                }
            }
            catch (OperationCanceledException)
            {
                // OutOfMemoryException is not caught here or in the other handlers, and propagates
                // to the caller.
                result = EmailComposerActionResult.Canceled("Adding the attachment stopped. The draft itself is safe.");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                result = EmailComposerActionResult.Failed("The attachment could not be added. The draft itself is safe.");
            }
        }
        Raise(result);
        return result;
    }

    public async Task<EmailComposerActionResult> RemoveAttachmentAsync(string attachmentId, CancellationToken cancellationToken = default)
    {
        EmailComposerActionResult result;
        EmailDraftAttachment? attachment = FindAttachment(attachmentId);
        // The id is looked up in a fresh snapshot; a missing attachment fails without a host call.
        if (attachment is null)
            result = EmailComposerActionResult.Failed("That attachment is no longer in the draft.");
        else
        {
            try
            {
                EmailAttachmentMutationReceipt receipt = await Host.RemoveAttachmentAsync(Workspace.DraftId, attachment, cancellationToken);
                // Only Completed removes the attachment from the workspace. Unlike opening, a
                // Simulated completion counts as failure here.
                if (receipt.Completion == EmailComposerOperationCompletion.Completed)
                {
                    Workspace.RemoveAttachment(attachment.AttachmentId, "attachment-remove");
                    result = EmailComposerActionResult.Completed(receipt.Message ?? $"{attachment.FileName} removed.");
                }
                else result = EmailComposerActionResult.Failed(receipt.Message ?? "The attachment could not be removed.");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                result = EmailComposerActionResult.Failed("The attachment could not be removed.");
            }
        }
        Raise(result);
        return result;
    }

    public async Task<EmailComposerActionResult> OpenAttachmentAsync(
        string attachmentId,
        EmailAttachmentOpenDisposition disposition,
        CancellationToken cancellationToken = default)
    {
        EmailComposerActionResult result;
        EmailDraftAttachment? attachment = FindAttachment(attachmentId);
        // Availability is checked before whether the attachment exists, though the lookup has
        // already run.
        if (!Host.Capabilities.CanOpenAttachments)
            result = EmailComposerActionResult.Unavailable("Opening attachments is not available here.");
        else if (attachment is null)
            result = EmailComposerActionResult.Failed("That attachment is no longer in the draft.");
        else
        {
            try
            {
                EmailAttachmentOpenReceipt receipt = await Host.OpenAttachmentAsync(
                    new EmailAttachmentOpenRequest(Workspace.DraftId, attachment, disposition), cancellationToken);
                // Completed and Simulated both count as opened.
                result = receipt.Completion is EmailComposerOperationCompletion.Completed or EmailComposerOperationCompletion.Simulated
                    ? EmailComposerActionResult.Completed(receipt.Message ?? $"{attachment.FileName} opened.")
                    : EmailComposerActionResult.Failed(receipt.Message ?? "The attachment could not be opened.");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                result = EmailComposerActionResult.Failed("The attachment could not be opened.");
            }
        }
        Raise(result);
        return result;
    }

    /// <summary>Stops autosaving and waits for host work already under way.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Unsubscribing first stops new autosaves from being scheduled; Workspace_Changed also
        // checks the disposed flag.
        Workspace.Changed -= Workspace_Changed;
        CancelAutosave();
        // Taking and releasing the gate waits for any save or terminal call that holds it. Only
        // then is the lifetime token cancelled and disposed.
        await _gate.WaitAsync();
        _gate.Release();
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    private async Task<EmailComposerActionResult> RunTerminalAsync(
        bool available,
        string unavailableMessage,
        bool deliver,
        Action? prepare,
        Func<(EmailComposerOperationId OperationId, string Fingerprint, EmailDraftTerminalState State,
            Func<CancellationToken, ValueTask<EmailDraftTerminalReceipt>> Call)> createRequest,
        CancellationToken cancellationToken)
    {
        EmailComposerActionResult result;
        // Unavailable and invalid drafts return before the gate. The validation notice uses the
        // first issue's message.
        if (!available) result = EmailComposerActionResult.Unavailable(unavailableMessage);
        else if (deliver && Workspace.ValidateForDelivery() is { CanDeliver: false } validation)
            result = EmailComposerActionResult.Validation(validation.Issues, validation.Issues[0].Message);
        else
        {
            // Drops a pending autosave so the timer does not queue behind this action.
            CancelAutosave();
            await _gate.WaitAsync(cancellationToken);
            try { result = await RunTerminalUnderGateAsync(deliver, prepare, createRequest, cancellationToken); }
            finally { _gate.Release(); }
        }
        Raise(result);
        return result;
    }

    private async Task<EmailComposerActionResult> RunTerminalUnderGateAsync(
        bool deliver,
        Action? prepare,
        Func<(EmailComposerOperationId OperationId, string Fingerprint, EmailDraftTerminalState State,
            Func<CancellationToken, ValueTask<EmailDraftTerminalReceipt>> Call)> createRequest,
        CancellationToken cancellationToken)
    {
        (EmailComposerOperationId OperationId, string Fingerprint, EmailDraftTerminalState State,
            Func<CancellationToken, ValueTask<EmailDraftTerminalReceipt>> Call) request;
        // Argument or invalid-operation errors from prepare, the save or request creation become a
        // Failed result with their message. The host's terminal call is not made, and the
        // workspace gets no terminal receipt.
        try
        {
            prepare?.Invoke();
            // A delivery goes out from the host's saved copy, so the exact revision is saved first.
            if (deliver && Host.Capabilities.CanSaveDraft && await SaveUnderGateAsync(cancellationToken) is { Succeeded: false } saveFailure)
                return EmailComposerActionResult.Failed(saveFailure.Message ?? "The draft could not be saved.");
            // A save that does not succeed stops the action before the host call. A null save
            // result, meaning nothing needed saving, lets it go on.
            request = createRequest();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return EmailComposerActionResult.Failed(exception.Message);
        }

        EmailDraftTerminalReceipt receipt;
        // Host exceptions are turned into receipts, so the workspace always receives a terminal
        // receipt for the operation.
        try { receipt = await request.Call(cancellationToken); }
        catch (OperationCanceledException)
        {
            receipt = FailedReceipt(request.OperationId, request.State, EmailComposerOperationCompletion.Canceled,
                "The action stopped before the host answered. Check the draft before trying again.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            receipt = FailedReceipt(request.OperationId, request.State, EmailComposerOperationCompletion.Failed,
                "The action could not be completed. Your draft is still here.");
        }

        // If the workspace rejects the host's receipt, a synthesized Failed receipt for the same
        // operation and fingerprint is applied instead.
        try { Workspace.ApplyTerminalReceipt(request.Fingerprint, receipt); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // A receipt for another draft, operation or state leaves the draft editable.
            Workspace.ApplyTerminalReceipt(request.Fingerprint, FailedReceipt(request.OperationId, request.State,
                EmailComposerOperationCompletion.Failed, "The host's answer did not match this draft."));
            return EmailComposerActionResult.Failed("The host's answer did not match this draft. Your draft is still here.");
        }

        // The done message follows the receipt's state, not the requested one. A send answered
        // with Queued reads "Queued in Outbox." The receipt travels with Completed and Failed
        // results but not with Canceled ones.
        return receipt.Completion switch
        {
            EmailComposerOperationCompletion.Completed or EmailComposerOperationCompletion.Simulated
                => EmailComposerActionResult.Completed(receipt.Message ?? DoneMessage(receipt.TerminalState), receipt),
            EmailComposerOperationCompletion.Canceled
                => EmailComposerActionResult.Canceled(receipt.Message ?? "The action was canceled. Your draft is still here."),
            _ => EmailComposerActionResult.Failed(receipt.Message ?? "The action was not completed. Your draft is still here.", receipt)
        };
    }

    /// <summary>Saves the draft when the host holds an older revision; null when nothing was saved.</summary>
    private async Task<EmailComposerActionResult?> SaveUnderGateAsync(CancellationToken cancellationToken)
    {
        // Returns null when the host cannot save, the draft is no longer active, or every change
        // is already acknowledged.
        if (!Host.Capabilities.CanSaveDraft || Workspace.TerminalState != EmailDraftTerminalState.Active
            || !Workspace.HasUnacknowledgedChanges)
            return null;
        // The request fixes the revision that the receipt will later be applied against.
        EmailDraftSaveRequest request = Workspace.CreateSaveRequest();
        EmailDraftSaveReceipt receipt;
        try { receipt = await Host.SaveDraftAsync(request, cancellationToken); }
        catch (OperationCanceledException)
        {
            // Exceptions become receipts, so ApplySaveReceipt always runs for the request.
            receipt = new(Workspace.DraftId, EmailComposerOperationCompletion.Canceled, DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            receipt = new(Workspace.DraftId, EmailComposerOperationCompletion.Failed, DateTimeOffset.UtcNow);
        }

        try { Workspace.ApplySaveReceipt(request, receipt); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // A receipt that does not acknowledge the requested revision counts as a failed save.
            receipt = new(Workspace.DraftId, EmailComposerOperationCompletion.Failed, DateTimeOffset.UtcNow);
            Workspace.ApplySaveReceipt(request, receipt);
        }

        // Conflict maps to Failed with a review prompt; any completion not named here also counts
        // as failed.
        return receipt.Completion switch
        {
            EmailComposerOperationCompletion.Completed => EmailComposerActionResult.Completed(receipt.Message ?? "Draft saved."),
            EmailComposerOperationCompletion.Conflict
                => EmailComposerActionResult.Failed(receipt.Message ?? "The draft was changed elsewhere. Review it before saving again."),
            EmailComposerOperationCompletion.Canceled
                => EmailComposerActionResult.Canceled(receipt.Message ?? "Saving stopped. Your changes are still here."),
            _ => EmailComposerActionResult.Failed(receipt.Message ?? "The draft could not be saved. Your changes are still here.")
        };
    }

    private void Workspace_Changed(object? sender, EmailDraftWorkspaceChangedEventArgs args)
    {
        // Only semantic changes on an active draft schedule a save, and only while the host can
        // save and the session is not disposed.
        if (!args.SemanticChange || args.TerminalState != EmailDraftTerminalState.Active
            || !Host.Capabilities.CanSaveDraft || Volatile.Read(ref _disposed) != 0)
            return;
        CancellationTokenSource next = new();
        // Installing the new source cancels the previous one, so bursts of edits collapse into one
        // save. Edits at 0 s, 1 s and 2 s give a single save attempt at about 5 s.
        Interlocked.Exchange(ref _autosave, next)?.Cancel();
        // Not awaited; AutosaveAsync handles its own cancellation.
        _ = AutosaveAsync(next.Token);
    }

    private async Task AutosaveAsync(CancellationToken token)
    {
        EmailComposerActionResult? result;
        try
        {
            await Task.Delay(AutosaveDelay, token);
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
            // The gate wait ends early if either a newer change or disposal cancels it.
            await _gate.WaitAsync(linked.Token);
            try { result = await SaveUnderGateAsync(_lifetime.Token); }
            finally { _gate.Release(); }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
            // ObjectDisposedException covers linking to a lifetime source that DisposeAsync has
            // already disposed. Both cases end silently.
            return;
        }
        // Raised outside the gate; a null result gives no notice.
        Raise(result);
    }

    /// <summary>
    /// Clearing the field as well as cancelling lets the next change start a fresh timer.
    /// </summary>
    private void CancelAutosave() => Interlocked.Exchange(ref _autosave, null)?.Cancel();

    /// <summary>
    /// Ordinal match against the current snapshot; the first attachment with that id wins.
    /// </summary>
    private EmailDraftAttachment? FindAttachment(string attachmentId)
        => Workspace.CreateSnapshot().Attachments.FirstOrDefault(attachment =>
            string.Equals(attachment.AttachmentId, attachmentId, StringComparison.Ordinal));

    /// <summary>
    /// Stamps the workspace's draft id and the current UTC time on a receipt the host never sent.
    /// </summary>
    private EmailDraftTerminalReceipt FailedReceipt(
        EmailComposerOperationId operationId,
        EmailDraftTerminalState state,
        EmailComposerOperationCompletion completion,
        string message)
        => new(operationId, Workspace.DraftId, state, completion, DateTimeOffset.UtcNow, message: message);

    /// <summary>
    /// Any state not listed, Sent included, reads "Message sent."
    /// </summary>
    private static string DoneMessage(EmailDraftTerminalState state) => state switch
    {
        EmailDraftTerminalState.Queued => "Queued in Outbox.",
        EmailDraftTerminalState.Scheduled => "Delivery scheduled.",
        EmailDraftTerminalState.Discarded => "Draft discarded.",
        _ => "Message sent."
    };

    private void Raise(EmailComposerActionResult? result)
    {
        // A null result means nothing happened worth reporting. Otherwise the notice carries the
        // workspace generation as read at this moment.
        if (result is null) return;
        Notice?.Invoke(this, new EmailComposerSessionNoticeEventArgs(
            Workspace.DraftId, Workspace.Generation, result.Status, result.Message ?? string.Empty));
    }
}

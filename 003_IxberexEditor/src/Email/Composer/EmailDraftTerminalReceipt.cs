/*
 * Records the final outcome of one draft operation and checks it in the constructor, so any
 * instance already meets its rules. Those rules are a terminal state from the four accepted ones,
 * a defined completion value, and a durable receipt ID whenever completion is Completed.
 * Identifiers and the message pass through the EmailComposerGuard checks.
 */
using System;

namespace Ixberex.Editor.Email.Composer;

public sealed class EmailDraftTerminalReceipt
{
    public EmailDraftTerminalReceipt(
        EmailComposerOperationId operationId,
        EmailDraftId draftId,
        EmailDraftTerminalState terminalState,
        EmailComposerOperationCompletion completion,
        DateTimeOffset completedAtUtc,
        string? durableReceiptId = null,
        string? durableMessageId = null,
        DateTimeOffset? scheduledFor = null,
        string? message = null)
    {
        OperationId = operationId ?? throw new ArgumentNullException(nameof(operationId));
        DraftId = draftId ?? throw new ArgumentNullException(nameof(draftId));
        // Only Sent, Scheduled, Discarded and Queued are accepted; any other state value throws.
        if (terminalState is not (
            EmailDraftTerminalState.Sent
            or EmailDraftTerminalState.Scheduled
            or EmailDraftTerminalState.Discarded
            or EmailDraftTerminalState.Queued))
            throw new ArgumentOutOfRangeException(nameof(terminalState));
        // Enum.IsDefined rejects integers cast to the enum type that match no declared member.
        if (!Enum.IsDefined(completion))
            throw new ArgumentOutOfRangeException(nameof(completion));
        // This tests the raw argument before Opaque runs. Opaque rejects empty and malformed IDs
        // regardless of completion, so "" always throws and only null means absent.
        if (completion == EmailComposerOperationCompletion.Completed &&
            string.IsNullOrWhiteSpace(durableReceiptId))
            throw new ArgumentException("A completed terminal operation requires a durable receipt ID.");
        TerminalState = terminalState;
        Completion = completion;
        CompletedAtUtc = completedAtUtc;
        DurableReceiptId = durableReceiptId is null
            ? null
            : EmailComposerGuard.Opaque(durableReceiptId, nameof(durableReceiptId), 512);
        DurableMessageId = durableMessageId is null
            ? null
            : EmailComposerGuard.Opaque(durableMessageId, nameof(durableMessageId), 512);
        // Stored as given, whatever the terminal state.
        ScheduledFor = scheduledFor;
        // The message keeps header rules: single line, no bidirectional controls, at most 4096
        // code units, not trimmed. An empty string is allowed.
        Message = message is null
            ? null
            : EmailComposerGuard.HeaderText(message, nameof(message), 4096, allowEmpty: true);
    }

    public EmailComposerOperationId OperationId { get; }
    public EmailDraftId DraftId { get; }
    public EmailDraftTerminalState TerminalState { get; }
    public EmailComposerOperationCompletion Completion { get; }
    public DateTimeOffset CompletedAtUtc { get; }
    public string? DurableReceiptId { get; }
    public string? DurableMessageId { get; }
    public DateTimeOffset? ScheduledFor { get; }
    public string? Message { get; }
}

/// <summary>
/// Request the transactional host open or focus a safe pop-out for one draft.
/// The Email host must still parent the window and clone only its guarded snapshot.
/// </summary>
public sealed record EmailComposerPopOutRequest(EmailDraftId DraftId, long Generation);

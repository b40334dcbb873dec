/*
 * Defines the results and notices the composer reports to its host. EmailComposerActionResult can
 * only be built through its static factories. Each factory fixes the status and decides which
 * extras the result carries. The notice event args bind a status message to one draft and one
 * session generation.
 */
using System;
using System.Collections.Generic;

namespace Ixberex.Editor.Email.Composer;

/// <summary>Whether a requested host action reached a durable outcome.</summary>
public enum EmailComposerActionStatus
{
    Completed,
    ConfirmationRequired,
    ValidationFailed,
    Busy,
    Unavailable,
    Canceled,
    Failed
}

/// <summary>
/// A bounded user-visible status for a backend-owned composer session.
/// Progress is retrospective: a state change must never masquerade as cancellation
/// of an operation a scheduled or shared backend may already have committed.
/// </summary>
public sealed class EmailComposerActionResult
{
    /// <summary>
    /// A null or whitespace message becomes null and any other message is trimmed. Missing issues
    /// become an empty array, so ValidationIssues is never null.
    /// </summary>
    private EmailComposerActionResult(
        EmailComposerActionStatus status,
        string? message,
        IReadOnlyList<EmailDeliveryIssue>? validationIssues,
        EmailDraftTerminalReceipt? terminalReceipt)
    {
        Status = status;
        Message = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        ValidationIssues = validationIssues ?? Array.Empty<EmailDeliveryIssue>();
        TerminalReceipt = terminalReceipt;
    }

    public EmailComposerActionStatus Status { get; }
    public string? Message { get; }
    public IReadOnlyList<EmailDeliveryIssue> ValidationIssues { get; }
    public EmailDraftTerminalReceipt? TerminalReceipt { get; }
    /// <summary>
    /// Only Completed counts as success; ConfirmationRequired, Busy and the other statuses all read
    /// as false.
    /// </summary>
    public bool Succeeded => Status == EmailComposerActionStatus.Completed;

    /// <summary>
    /// Only Completed and Failed can carry a terminal receipt, and only Validation carries issues.
    /// </summary>
    public static EmailComposerActionResult Completed(
        string? message = null,
        EmailDraftTerminalReceipt? receipt = null)
        => new(EmailComposerActionStatus.Completed, message, null, receipt);

    public static EmailComposerActionResult Confirmation(string message)
        => new(EmailComposerActionStatus.ConfirmationRequired, message, null, null);

    public static EmailComposerActionResult Validation(
        IReadOnlyList<EmailDeliveryIssue> issues,
        string? message = null)
        => new(EmailComposerActionStatus.ValidationFailed, message, issues, null);

    public static EmailComposerActionResult Busy(string message)
        => new(EmailComposerActionStatus.Busy, message, null, null);

    public static EmailComposerActionResult Unavailable(string message)
        => new(EmailComposerActionStatus.Unavailable, message, null, null);

    public static EmailComposerActionResult Canceled(string message)
        => new(EmailComposerActionStatus.Canceled, message, null, null);

    public static EmailComposerActionResult Failed(
        string message,
        EmailDraftTerminalReceipt? receipt = null)
        => new(EmailComposerActionStatus.Failed, message, null, receipt);
}

/// <summary>Pinned to one session generation and held until local mutation work drains.</summary>
public sealed class EmailComposerSessionNoticeEventArgs : EventArgs
{
    /// <summary>
    /// A null draft ID or message throws; an empty message is accepted and the generation is stored
    /// as given.
    /// </summary>
    public EmailComposerSessionNoticeEventArgs(
        EmailDraftId draftId,
        long generation,
        EmailComposerActionStatus status,
        string message)
    {
        DraftId = draftId ?? throw new ArgumentNullException(nameof(draftId));
        Generation = generation;
        Status = status;
        Message = message ?? throw new ArgumentNullException(nameof(message));
    }

    public EmailDraftId DraftId { get; }
    public long Generation { get; }
    public EmailComposerActionStatus Status { get; }
    public string Message { get; }
}

/*
 * Immutable records and EventArgs payloads for an email composer control. The records hold
 * identity, recipient, attachment and choice rows, with display, tooltip and accessible-name text
 * derived from their fields. The EventArgs classes each carry a small payload, such as a
 * formatting command, a recipient lane and text, or an item id.
 */
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using WpfApplication = System.Windows.Application;

namespace Ixberex.Editor.Email.Composer;

internal sealed record EmailComposerIdentityDisplayItem(
    string Id,
    string DisplayName,
    string Address,
    string AccessibleName)
{
    public string DisplayText => string.IsNullOrWhiteSpace(DisplayName)
        ? Address
        : $"{DisplayName}  <{Address}>";

    /// <summary>
    /// Returns the same text as DisplayText, so anything that shows the record through ToString
    /// matches the formatted label.
    /// </summary>
    public override string ToString() => DisplayText;
}

internal sealed record EmailComposerRecipientDisplayItem(
    string TokenId,
    string DisplayName,
    string Address,
    string AccessibleName,
    bool IsResolved = true,
    string? ValidationMessage = null)
{
    /// <summary>
    /// Unlike the identity row, a named recipient shows only the name; the address is still
    /// available through ToolTipText.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(DisplayName) ? Address : DisplayName;

    public string RemoveAccessibleName => $"Remove {AccessibleName}";

    public string ToolTipText => string.IsNullOrWhiteSpace(ValidationMessage)
        ? Address
        : $"{Address} — {ValidationMessage}";
}

internal sealed record EmailComposerAttachmentDisplayItem(
    string Id,
    string FileName,
    string Detail,
    string AccessibleName,
    bool IsGenerated = false)
{
    /// <summary>
    /// Built from FileName rather than AccessibleName.
    /// </summary>
    public string RemoveAccessibleName => $"Remove {FileName}";
}

internal sealed record EmailComposerChoiceDisplayItem(
    string Id,
    string DisplayName)
{
    public override string ToString() => DisplayName;
}

internal sealed class EmailComposerFormattingEventArgs(
    EmailComposerFormattingCommand command,
    EmailComposerFormattingTarget target,
    string? value = null) : EventArgs
{
    public EmailComposerFormattingCommand Command { get; } = command;

    public EmailComposerFormattingTarget Target { get; } = target;

    public string? Value { get; } = value;
}

internal sealed class EmailComposerScheduleRequestedEventArgs(DateTimeOffset scheduledAt) : EventArgs
{
    public DateTimeOffset ScheduledAt { get; } = scheduledAt;
}

internal sealed class EmailComposerTextChangedEventArgs(string value) : EventArgs
{
    public string Value { get; } = value;
}

internal sealed class EmailComposerSelectionChangedEventArgs(string id) : EventArgs
{
    public string Id { get; } = id;
}

internal sealed class EmailComposerRecipientEntryEventArgs(
    EmailRecipientField lane,
    string value) : EventArgs
{
    public EmailRecipientField Lane { get; } = lane;

    public string Value { get; } = value;
}

internal sealed class EmailComposerRecipientRemovedEventArgs(
    EmailRecipientField lane,
    string tokenId) : EventArgs
{
    public EmailRecipientField Lane { get; } = lane;

    public string TokenId { get; } = tokenId;
}

internal sealed class EmailComposerAttachmentEventArgs(string attachmentId) : EventArgs
{
    public string AttachmentId { get; } = attachmentId;
}

internal sealed class EmailComposerBodyModeChangedEventArgs(EmailComposerBodyMode mode) : EventArgs
{
    public EmailComposerBodyMode Mode { get; } = mode;
}

/*
 * Builds an immutable record of how a draft save ended, checking and normalizing its inputs in the
 * constructor so that a receipt reporting completion always carries a host revision, a persisted
 * fingerprint and a durable receipt ID.
 */
using System;

namespace Ixberex.Editor.Email.Composer;

/// <summary>
/// Result returned when a save finishes, fails, or stops because the host is shutting down.
/// </summary>
public sealed class EmailDraftSaveReceipt
{
    /// <summary>
    /// Throws on a null draft ID or an undefined completion value; each optional text field stays
    /// null when omitted and otherwise goes through an EmailComposerGuard check.
    /// </summary>
    public EmailDraftSaveReceipt(
        EmailDraftId draftId,
        EmailComposerOperationCompletion completion,
        DateTimeOffset completedAtUtc,
        EmailDraftHostRevision? hostRevision = null,
        string? persistedFingerprint = null,
        string? durableReceiptId = null,
        string? message = null)
    {
        DraftId = draftId ?? throw new ArgumentNullException(nameof(draftId));
        if (!Enum.IsDefined(completion)) throw new ArgumentOutOfRangeException(nameof(completion));
        // Only Completed requires all three pieces of evidence; failed or shutdown receipts may
        // leave them empty.
        if (completion is EmailComposerOperationCompletion.Completed &&
            (hostRevision is null || string.IsNullOrWhiteSpace(persistedFingerprint) || string.IsNullOrWhiteSpace(durableReceiptId)))
        {
            throw new ArgumentException("A completed draft save requires a new host revision, persisted fingerprint, and durable receipt ID.");
        }
        Completion = completion;
        CompletedAtUtc = completedAtUtc;
        HostRevision = hostRevision;
        // Null skips the guard, so receipts that are not completed can omit the fingerprint
        // without throwing.
        PersistedFingerprint = persistedFingerprint is null ? null : EmailComposerGuard.Sha256(persistedFingerprint, nameof(persistedFingerprint));
        DurableReceiptId = durableReceiptId is null ? null : EmailComposerGuard.Opaque(durableReceiptId, nameof(durableReceiptId), 512);
        Message = message is null ? null : EmailComposerGuard.HeaderText(message, nameof(message), 4096, true);
    }

    public EmailDraftId DraftId { get; }
    public EmailComposerOperationCompletion Completion { get; }
    public DateTimeOffset CompletedAtUtc { get; }
    public EmailDraftHostRevision? HostRevision { get; }
    public string? PersistedFingerprint { get; }
    public string? DurableReceiptId { get; }
    public string? Message { get; }
}

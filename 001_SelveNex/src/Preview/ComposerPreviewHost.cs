/*
 * Implements the composer host for the preview entirely in memory. It reports a fixed capability
 * set, returns sample identities, signatures and recipient suggestions, and builds attachment
 * picks and staged attachments from counters without touching any file. Save, send, schedule and
 * discard wait briefly and then return receipts. Send and schedule also export the draft's
 * document part through the Ixberex export service and check it against the capability size
 * limits. They record the last snapshot and generated document in properties so the preview can
 * inspect them.
 */
using Ixberex.Documents;
using Ixberex.Editor.Email.Composer;

namespace SelveNex.Preview;

internal sealed class ComposerPreviewHost : IEmailComposerHost
{
    /// <summary>
    /// Created once per host and used only by GenerateDocumentAsync.
    /// </summary>
    private readonly IIxberexDocumentExportService _documentExporter = new IxberexDocumentExportService();
    /// <summary>
    /// Advanced atomically by each SaveDraftAsync call, so the first save yields revision
    /// "preview.revision.1" and receipt "preview.receipt.1".
    /// </summary>
    private long _revision;
    /// <summary>
    /// Incremented by PickAttachmentsAsync and read without synchronization by
    /// StageAttachmentsAsync, so staged IDs carry whatever value the counter holds when staging
    /// runs.
    /// </summary>
    private int _attachmentNumber;

    /// <summary>
    /// Set by SendAsync and ScheduleAsync. It is null when the draft's document part is disabled.
    /// </summary>
    internal IxberexGeneratedDocument? LastGeneratedDocument { get; private set; }

    /// <summary>
    /// Assigned before document generation, so it still reflects a send or schedule attempt whose
    /// export threw.
    /// </summary>
    internal EmailDraftSnapshot? LastSendSnapshot { get; private set; }

    /// <summary>
    /// The byte limits work out to 52,428,800 per file and 104,857,600 in total.
    /// GenerateDocumentAsync enforces both against the exported document. CanPopOut is false,
    /// matching the no-op PopOutAsync.
    /// </summary>
    public EmailComposerHostCapabilities Capabilities { get; } = new()
    {
        CanSaveDraft = true,
        CanSend = true,
        CanSchedule = true,
        CanDiscard = true,
        CanPopOut = false,
        CanSuggestRecipients = true,
        CanAttachFiles = true,
        CanOpenAttachments = true,
        CanUseSignatures = true,
        CanGeneratePdfDocument = true,
        CanGenerateWordDocument = true,
        CanGenerateMarkdownDocument = true,
        CanGenerateHtmlDocument = true,
        CanGeneratePlainTextDocument = true,
        MaximumAttachmentCount = 24,
        MaximumSingleAttachmentBytes = 50L * 1024 * 1024,
        MaximumTotalAttachmentBytes = 100L * 1024 * 1024
    };

    public ValueTask<IReadOnlyList<EmailComposerIdentity>> GetIdentitiesAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult(ComposerPreviewSamples.Identities);

    public ValueTask<IReadOnlyList<EmailComposerSignature>> GetSignaturesAsync(
        string identityId,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(ComposerPreviewSamples.Signatures);

    /// <summary>
    /// Ignores the request text and always returns the same three suggestions.
    /// </summary>
    public ValueTask<IReadOnlyList<EmailRecipientSuggestion>> SuggestRecipientsAsync(
        EmailRecipientSuggestionRequest request,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailRecipientSuggestion>>(
        [
            new EmailRecipientSuggestion("suggestion.elena", "Elena Markou", "elena@northstar.example", "Northstar"),
            new EmailRecipientSuggestion("suggestion.daniel", "Daniel Reed", "daniel@studio.example", "Studio"),
            new EmailRecipientSuggestion("suggestion.maria", "Maria Chen", "maria@atelier.example", "Atelier")
        ]);

    public ValueTask<IReadOnlyList<EmailAttachmentPick>> PickAttachmentsAsync(
        EmailAttachmentPickRequest request,
        CancellationToken cancellationToken = default)
    {
        // Each call yields exactly one pick. On the third call with Inline set, this gives ID
        // "selection.preview.3", file "Preview-Attachment-3.png" and length 180 * 1024 + 3 =
        // 184,323 bytes.
        var number = Interlocked.Increment(ref _attachmentNumber);
        var extension = request.Inline ? "png" : "pdf";
        var contentType = request.Inline ? "image/png" : "application/pdf";

        return ValueTask.FromResult<IReadOnlyList<EmailAttachmentPick>>(
        [
            new EmailAttachmentPick(
                $"selection.preview.{number}",
                $"Preview-Attachment-{number}.{extension}",
                contentType,
                180L * 1024 + number)
        ]);
    }

    public async ValueTask<IReadOnlyList<EmailDraftAttachment>> StageAttachmentsAsync(
        EmailAttachmentStageRequest request,
        CancellationToken cancellationToken = default)
    {
        // A cancelled token makes the delay throw, so nothing is staged.
        await Task.Delay(420, cancellationToken);
        return request.Picks.Select((pick, index) => new EmailDraftAttachment(
            $"attachment.preview.{_attachmentNumber}.{index}",
            $"staged.preview.{_attachmentNumber}.{index}",
            pick.FileName,
            pick.ContentType,
            pick.Length,
            request.Inline,
            request.Inline ? $"preview-{_attachmentNumber}-{index}@ixberex.example" : null)).ToArray();
    }

    public async ValueTask<EmailAttachmentMutationReceipt> RemoveAttachmentAsync(
        EmailDraftId draftId,
        EmailDraftAttachment attachment,
        CancellationToken cancellationToken = default)
    {
        // Nothing is stored per draft, so the removal only echoes the draft and attachment IDs
        // back with a Completed status.
        await Task.Delay(280, cancellationToken);
        return new(
            draftId,
            attachment.AttachmentId,
            EmailComposerOperationCompletion.Completed,
            DateTimeOffset.UtcNow,
            "Preview attachment removed.");
    }

    public ValueTask<EmailAttachmentOpenReceipt> OpenAttachmentAsync(
        EmailAttachmentOpenRequest request,
        CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new EmailAttachmentOpenReceipt(
            request.DraftId,
            request.Attachment.AttachmentId,
            EmailComposerOperationCompletion.Completed,
            "Preview only — no external application was opened."));

    public async ValueTask<EmailDraftSaveReceipt> SaveDraftAsync(
        EmailDraftSaveRequest request,
        CancellationToken cancellationToken = default)
    {
        await Task.Delay(420, cancellationToken);
        // The counter advances only after the delay, so a save cancelled during the wait uses up
        // no revision number. The snapshot's fingerprint is echoed unchanged.
        var revision = Interlocked.Increment(ref _revision);
        return new(
            request.Snapshot.DraftId,
            EmailComposerOperationCompletion.Completed,
            DateTimeOffset.UtcNow,
            new EmailDraftHostRevision($"preview.revision.{revision}"),
            request.Snapshot.Fingerprint,
            $"preview.receipt.{revision}",
            "Saved in preview memory only.");
    }

    public async ValueTask<EmailDraftTerminalReceipt> SendAsync(
        EmailDraftSendRequest request,
        CancellationToken cancellationToken = default)
    {
        // Export errors from GenerateDocumentAsync propagate to the caller after this assignment,
        // leaving LastGeneratedDocument at its previous value.
        LastSendSnapshot = request.Snapshot;
        var generated = await GenerateDocumentAsync(request.Snapshot, cancellationToken);
        LastGeneratedDocument = generated;
        await Task.Delay(480, cancellationToken);
        // The state is Sent even though the message text says nothing was sent. The choice of
        // message depends only on whether a document was generated.
        return PreviewOnlyTerminal(
            request.OperationId,
            request.Snapshot.DraftId,
            EmailDraftTerminalState.Sent,
            generated is null
                ? "Preview only — the message was not sent."
                : $"Preview only — {generated.FileName} was generated in memory; nothing was sent.");
    }

    public async ValueTask<EmailDraftTerminalReceipt> ScheduleAsync(
        EmailDraftScheduleRequest request,
        CancellationToken cancellationToken = default)
    {
        LastSendSnapshot = request.Snapshot;
        var generated = await GenerateDocumentAsync(request.Snapshot, cancellationToken);
        LastGeneratedDocument = generated;
        await Task.Delay(480, cancellationToken);
        // The requested SendAt is passed through as the receipt's scheduled time.
        return PreviewOnlyTerminal(
            request.OperationId,
            request.Snapshot.DraftId,
            EmailDraftTerminalState.Scheduled,
            generated is null
                ? "Preview only — no delivery was scheduled."
                : $"Preview only — {generated.FileName} was generated in memory; no delivery was scheduled.",
            request.SendAt);
    }

    public async ValueTask<EmailDraftTerminalReceipt> DiscardAsync(
        EmailDraftDiscardRequest request,
        CancellationToken cancellationToken = default)
    {
        await Task.Delay(360, cancellationToken);
        // Reports the Discarded state while the message tells the user the draft is still
        // available.
        return PreviewOnlyTerminal(
            request.OperationId,
            request.DraftId,
            EmailDraftTerminalState.Discarded,
            "Preview only — the draft remains available.");
    }

    public ValueTask PopOutAsync(
        EmailComposerPopOutRequest request,
        CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;

    private async ValueTask<IxberexGeneratedDocument?> GenerateDocumentAsync(
        EmailDraftSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var part = snapshot.DocumentPart;
        // A disabled part produces no document, so SendAsync and ScheduleAsync fall back to their
        // plain "not sent" or "not scheduled" messages.
        if (!part.IsEnabled)
        {
            return null;
        }

        // ExportFormat is nullable. An enabled part without a format fails the whole send or
        // schedule call.
        if (part.ExportFormat is not { } format)
        {
            throw new InvalidDataException("The generated document format is not supported.");
        }

        var generated = await _documentExporter.ExportAsync(
            new IxberexDocumentExportRequest(
                part.Document,
                format,
                part.AttachmentBaseName),
            cancellationToken);

        // Checked after export because the size is known only then. For example, a 60 MiB document
        // exceeds the 50 MiB per-file limit.
        if (generated.Length > Capabilities.MaximumSingleAttachmentBytes)
        {
            throw new InvalidDataException("The generated document exceeds the per-file attachment limit.");
        }

        // The sum starts at the generated length and adds each existing attachment, and checked
        // makes a long overflow throw OverflowException. For example, a 30 MiB document plus
        // attachments of 40 and 35 MiB totals 105 MiB and fails the 100 MiB check.
        var total = snapshot.Attachments.Aggregate(generated.Length, static (sum, attachment) => checked(sum + attachment.Length));
        if (total > Capabilities.MaximumTotalAttachmentBytes)
        {
            throw new InvalidDataException("The generated document exceeds the total attachment limit.");
        }

        return generated;
    }

    /// <summary>
    /// Every terminal receipt is marked Simulated rather than Completed, so callers can tell that
    /// no delivery or discard really happened.
    /// </summary>
    private static EmailDraftTerminalReceipt PreviewOnlyTerminal(
        EmailComposerOperationId operationId,
        EmailDraftId draftId,
        EmailDraftTerminalState terminalState,
        string message,
        DateTimeOffset? scheduledFor = null)
        => new(
            operationId,
            draftId,
            terminalState,
            EmailComposerOperationCompletion.Simulated,
            DateTimeOffset.UtcNow,
            null,
            null,
            scheduledFor,
            message);
}

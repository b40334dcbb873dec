using Ixberex.Editor.Email.Composer;

namespace SelveNex.Tests.Editor;

/// <summary>
/// A composer host for the tests: the program's own hosts need WPF or a connected mailbox. It
/// keeps every request it is given and answers with the completion the test sets.
/// </summary>
internal sealed class TestComposerHost : IEmailComposerHost
{
    private int _number;

    public EmailComposerOperationCompletion SaveCompletion { get; set; } = EmailComposerOperationCompletion.Completed;
    public EmailComposerOperationCompletion TerminalCompletion { get; set; } = EmailComposerOperationCompletion.Completed;
    public bool ThrowOnSend { get; set; }
    public List<object> Requests { get; } = [];

    public EmailComposerHostCapabilities Capabilities { get; } = new()
    {
        CanSaveDraft = true, CanSend = true, CanSchedule = true, CanDiscard = true,
        CanAttachFiles = true, CanOpenAttachments = true, CanUseSignatures = true
    };

    public ValueTask<IReadOnlyList<EmailComposerIdentity>> GetIdentitiesAsync(CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailComposerIdentity>>([new("identity.main", "Ana", "ana@example.com", true)]);

    public ValueTask<IReadOnlyList<EmailComposerSignature>> GetSignaturesAsync(string identityId, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailComposerSignature>>([]);

    public ValueTask<IReadOnlyList<EmailRecipientSuggestion>> SuggestRecipientsAsync(EmailRecipientSuggestionRequest request, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailRecipientSuggestion>>([]);

    public ValueTask<IReadOnlyList<EmailAttachmentPick>> PickAttachmentsAsync(EmailAttachmentPickRequest request, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailAttachmentPick>>([new("pick.1", "notes.txt", "text/plain", 5)]);

    public ValueTask<IReadOnlyList<EmailDraftAttachment>> StageAttachmentsAsync(EmailAttachmentStageRequest request, CancellationToken cancellationToken = default)
        => ValueTask.FromResult<IReadOnlyList<EmailDraftAttachment>>(request.Picks
            .Select(pick => new EmailDraftAttachment(EmailDraftAttachment.CreateAttachmentId(), pick.SelectionToken, pick.FileName, pick.ContentType, pick.Length))
            .ToArray());

    public ValueTask<EmailAttachmentMutationReceipt> RemoveAttachmentAsync(EmailDraftId draftId, EmailDraftAttachment attachment, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new EmailAttachmentMutationReceipt(draftId, attachment.AttachmentId, EmailComposerOperationCompletion.Completed, DateTimeOffset.UtcNow));

    public ValueTask<EmailAttachmentOpenReceipt> OpenAttachmentAsync(EmailAttachmentOpenRequest request, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(new EmailAttachmentOpenReceipt(request.DraftId, request.Attachment.AttachmentId, EmailComposerOperationCompletion.Completed));

    public async ValueTask<EmailDraftSaveReceipt> SaveDraftAsync(EmailDraftSaveRequest request, CancellationToken cancellationToken = default)
    {
        await Task.Yield();
        Requests.Add(request);
        var number = ++_number;
        return SaveCompletion == EmailComposerOperationCompletion.Completed
            ? new(request.Snapshot.DraftId, SaveCompletion, DateTimeOffset.UtcNow, new EmailDraftHostRevision($"revision.{number}"),
                request.Snapshot.Fingerprint, $"receipt.{number}", "Draft saved by the test host.")
            : new(request.Snapshot.DraftId, SaveCompletion, DateTimeOffset.UtcNow, message: "The test host refused the save.");
    }

    public async ValueTask<EmailDraftTerminalReceipt> SendAsync(EmailDraftSendRequest request, CancellationToken cancellationToken = default)
    {
        await Task.Yield();
        Requests.Add(request);
        if (ThrowOnSend) throw new IOException("connection reset");
        return Terminal(request.OperationId, request.Snapshot.DraftId, EmailDraftTerminalState.Queued);
    }

    public ValueTask<EmailDraftTerminalReceipt> ScheduleAsync(EmailDraftScheduleRequest request, CancellationToken cancellationToken = default)
    {
        Requests.Add(request);
        return ValueTask.FromResult(Terminal(request.OperationId, request.Snapshot.DraftId, EmailDraftTerminalState.Scheduled, request.SendAt));
    }

    public ValueTask<EmailDraftTerminalReceipt> DiscardAsync(EmailDraftDiscardRequest request, CancellationToken cancellationToken = default)
    {
        Requests.Add(request);
        return ValueTask.FromResult(Terminal(request.OperationId, request.DraftId, EmailDraftTerminalState.Discarded));
    }

    public ValueTask PopOutAsync(EmailComposerPopOutRequest request, CancellationToken cancellationToken = default)
        => ValueTask.CompletedTask;

    private EmailDraftTerminalReceipt Terminal(EmailComposerOperationId operation, EmailDraftId draft, EmailDraftTerminalState state, DateTimeOffset? scheduledFor = null)
        => TerminalCompletion == EmailComposerOperationCompletion.Completed
            ? new(operation, draft, state, TerminalCompletion, DateTimeOffset.UtcNow, $"delivery.{++_number}", scheduledFor: scheduledFor)
            : new(operation, draft, state, TerminalCompletion, DateTimeOffset.UtcNow, message: "The test host refused it.");
}

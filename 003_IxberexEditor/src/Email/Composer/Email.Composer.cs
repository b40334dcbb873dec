/*
 * Defines immutable data carriers for an email draft workspace: a seed holding starting values for
 * a draft, a snapshot that freezes a semantic state together with generation counters, delivery
 * issues and the validation result built from them, and event arguments describing a workspace
 * change. The seed and snapshot copy recipient and attachment sequences into read-only arrays.
 * Later changes to the caller's collections therefore do not show through. Snapshots, validation
 * results and event arguments have internal constructors, so only code in this assembly can create
 * them.
 */
using System.IO;
using System.Security.Cryptography;

namespace Ixberex.Editor.Email.Composer;

public sealed class EmailDraftSeed
{
    public EmailDraftSeed(
        EmailDraftId? draftId = null,
        string? senderIdentityId = null,
        IEnumerable<EmailRecipientToken>? recipients = null,
        string subject = "",
        string htmlBody = "",
        string plainTextBody = "",
        IEnumerable<EmailDraftAttachment>? attachments = null,
        string? signatureId = null,
        EmailDraftImportance importance = EmailDraftImportance.Normal,
        EmailDraftSensitivity sensitivity = EmailDraftSensitivity.Normal,
        DateTimeOffset? requestedSendAt = null,
        EmailDraftHostRevision? acknowledgedHostRevision = null,
        EmailDraftDocumentPart? documentPart = null)
    {
        // A missing id is replaced by a new one from EmailDraftId.Create, so every seed carries a
        // draft id.
        DraftId = draftId ?? EmailDraftId.Create();
        SenderIdentityId = senderIdentityId;
        // Null becomes an empty list. ToArray enumerates the sequence once, here, so a lazy query
        // is not re-run on each read of Recipients.
        Recipients = Array.AsReadOnly((recipients ?? Array.Empty<EmailRecipientToken>()).ToArray());
        Subject = subject;
        HtmlBody = htmlBody;
        PlainTextBody = plainTextBody;
        Attachments = Array.AsReadOnly((attachments ?? Array.Empty<EmailDraftAttachment>()).ToArray());
        SignatureId = signatureId;
        Importance = importance;
        Sensitivity = sensitivity;
        RequestedSendAt = requestedSendAt;
        AcknowledgedHostRevision = acknowledgedHostRevision;
        // A null document part falls back to EmailDraftDocumentPart.Empty, unlike the other
        // optional references, which keep null.
        DocumentPart = documentPart ?? EmailDraftDocumentPart.Empty;
    }

    public EmailDraftId DraftId { get; }

    public string? SenderIdentityId { get; }

    public IReadOnlyList<EmailRecipientToken> Recipients { get; }

    public string Subject { get; }

    public string HtmlBody { get; }

    public string PlainTextBody { get; }

    public IReadOnlyList<EmailDraftAttachment> Attachments { get; }

    public string? SignatureId { get; }

    public EmailDraftImportance Importance { get; }

    public EmailDraftSensitivity Sensitivity { get; }

    public DateTimeOffset? RequestedSendAt { get; }

    public EmailDraftHostRevision? AcknowledgedHostRevision { get; }

    public EmailDraftDocumentPart DocumentPart { get; }
}

public sealed class EmailDraftSnapshot
{
    /// <summary>
    /// Every content field and the Fingerprint are read from the state at construction. Recipients
    /// and attachments go into new arrays, so the snapshot keeps the values it had when it was
    /// taken, even if the state changes later.
    /// </summary>
    internal EmailDraftSnapshot(
        EmailDraftId draftId,
        long generation,
        EmailDraftSemanticState state,
        EmailDraftHostRevision? acknowledgedHostRevision,
        long acknowledgedGeneration)
    {
        DraftId = draftId;
        Generation = generation;
        SenderIdentityId = state.SenderIdentityId;
        Recipients = Array.AsReadOnly(state.Recipients.ToArray());
        Subject = state.Subject;
        HtmlBody = state.HtmlBody;
        PlainTextBody = state.PlainTextBody;
        Attachments = Array.AsReadOnly(state.Attachments.ToArray());
        DocumentPart = state.DocumentPart;
        SignatureId = state.SignatureId;
        Importance = state.Importance;
        Sensitivity = state.Sensitivity;
        RequestedSendAt = state.RequestedSendAt;
        Fingerprint = state.Fingerprint;
        AcknowledgedHostRevision = acknowledgedHostRevision;
        // Generation and AcknowledgedGeneration are both taken as given; nothing here checks how
        // they relate to each other.
        AcknowledgedGeneration = acknowledgedGeneration;
    }

    public EmailDraftId DraftId { get; }

    public long Generation { get; }

    public string? SenderIdentityId { get; }

    public IReadOnlyList<EmailRecipientToken> Recipients { get; }

    public string Subject { get; }

    public string HtmlBody { get; }

    public string PlainTextBody { get; }

    public IReadOnlyList<EmailDraftAttachment> Attachments { get; }

    public EmailDraftDocumentPart DocumentPart { get; }

    public string? SignatureId { get; }

    public EmailDraftImportance Importance { get; }

    public EmailDraftSensitivity Sensitivity { get; }

    public DateTimeOffset? RequestedSendAt { get; }

    public string Fingerprint { get; }

    public EmailDraftHostRevision? AcknowledgedHostRevision { get; }

    public long AcknowledgedGeneration { get; }

    public IReadOnlyList<EmailRecipientToken> GetRecipients(EmailRecipientField field)
    {
        // Keeps the original order of the matching recipients. A field with none yields an empty
        // list, and each call builds a new array.
        return Array.AsReadOnly(Recipients.Where(recipient => recipient.Field == field).ToArray());
    }
}

public sealed record EmailDeliveryIssue(
    string Code,
    string Message,
    EmailRecipientField? Field = null,
    string? RecipientTokenId = null);

public sealed class EmailDeliveryValidationResult
{
    internal EmailDeliveryValidationResult(IEnumerable<EmailDeliveryIssue> issues)
    {
        // The issues are enumerated once and copied, so the result does not change when the source
        // collection changes.
        Issues = Array.AsReadOnly(issues.ToArray());
    }

    /// <summary>
    /// True only when no issue was recorded; any single issue blocks delivery, whatever its code or
    /// field.
    /// </summary>
    public bool CanDeliver => Issues.Count == 0;

    public IReadOnlyList<EmailDeliveryIssue> Issues { get; }
}

public sealed class EmailDraftWorkspaceChangedEventArgs : EventArgs
{
    /// <summary>
    /// All values are stored as passed; semanticChange is a caller-supplied flag and is not derived
    /// from the fingerprint or generation.
    /// </summary>
    internal EmailDraftWorkspaceChangedEventArgs(
        long generation,
        string fingerprint,
        EmailDraftPersistenceState persistenceState,
        EmailDraftTerminalState terminalState,
        bool semanticChange)
    {
        Generation = generation;
        Fingerprint = fingerprint;
        PersistenceState = persistenceState;
        TerminalState = terminalState;
        SemanticChange = semanticChange;
    }

    public long Generation { get; }

    public string Fingerprint { get; }

    public EmailDraftPersistenceState PersistenceState { get; }

    public EmailDraftTerminalState TerminalState { get; }

    public bool SemanticChange { get; }
}

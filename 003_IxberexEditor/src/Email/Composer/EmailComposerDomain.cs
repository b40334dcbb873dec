/*
 * Defines the composer's enums, fixed size limits, the host interface, and an immutable snapshot
 * of a draft's content with a content fingerprint. A snapshot is built only through Create, which
 * checks and normalizes every input and then runs the private constructor. The constructor stores
 * the values and computes two derived values: a SHA-256 fingerprint from EmailDraftFingerprint and
 * a character estimate. Copy builds a new snapshot through Create, so every edit is checked again
 * and gets a fresh fingerprint. Two snapshots with the same content produce the same fingerprint,
 * which makes it usable for detecting unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixberex.Editor.Email.Composer;

public enum EmailRecipientField
{
    To,
    Cc,
    Bcc,
    ReplyTo,
}

public enum EmailRecipientResolution
{
    Unresolved,
    Suggested,
    Resolved,
}

public enum EmailDraftImportance
{
    Low,
    Normal,
    High,
}

public enum EmailDraftSensitivity
{
    Normal,
    Personal,
    Private,
    Confidential,
}

public enum EmailDraftPersistenceState
{
    NeverSaved,
    Modified,
    Saving,
    Saved,
    SaveFailed,
    Conflict,
}

public enum EmailDraftTerminalState
{
    Active,
    Sending,
    Sent,
    Scheduling,
    Scheduled,
    Discarding,
    Discarded,
    Queued,
}

public enum EmailComposerOperationCompletion
{
    Completed,
    Rejected,
    Conflict,
    Canceled,
    Failed,
    /// <summary>A preview host's answer: nothing was delivered or stored, the draft stays editable.</summary>
    Simulated,
}

public enum EmailAttachmentOpenDisposition
{
    Preview,
    DefaultApplication,
    /// <summary>The host chooses between preview and the default application.</summary>
    Automatic,
}

public enum EmailDraftDocumentOutputFormat
{
    None,
    Pdf,
    WordOpenXml,
    Markdown,
    Html,
    PlainText,
}

/// <summary>Fixed protocol limits for composer drafts.</summary>
public static class EmailComposerSafetyLimits
{
    public const int MaximumRecipientCount = 2000;
    public const int MaximumAttachmentCount = 1000;
    /// <summary>
    /// 2L &lt;&lt; 30 is 2,147,483,648 bytes (2 GiB), and 4L &lt;&lt; 30 on the next line is 4 GiB.
    /// </summary>
    public const long MaximumSingleAttachmentBytes = 2L << 30;
    public const long MaximumTotalAttachmentBytes = 4L << 30;
}

internal enum EmailComposerBodyMode
{
    Visual,
    Html,
    Text,
}

internal enum EmailComposerFormattingCommand
{
    Bold,
    Italic,
    Link,
    BulletedList,
    NumberedList,
}

internal enum EmailComposerFormattingTarget
{
    EmailNote,
    GeneratedDocument,
}

/// <summary>
/// Every call returns a ValueTask and takes an optional cancellation token; SendAsync,
/// ScheduleAsync and DiscardAsync all answer with an EmailDraftTerminalReceipt.
/// </summary>
public interface IEmailComposerHost
{
    EmailComposerHostCapabilities Capabilities { get; }

    ValueTask<IReadOnlyList<EmailComposerIdentity>> GetIdentitiesAsync(CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<EmailComposerSignature>> GetSignaturesAsync(string identityId, CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<EmailRecipientSuggestion>> SuggestRecipientsAsync(EmailRecipientSuggestionRequest request, CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<EmailAttachmentPick>> PickAttachmentsAsync(EmailAttachmentPickRequest request, CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<EmailDraftAttachment>> StageAttachmentsAsync(EmailAttachmentStageRequest request, CancellationToken cancellationToken = default);

    ValueTask<EmailAttachmentMutationReceipt> RemoveAttachmentAsync(EmailDraftId draftId, EmailDraftAttachment attachment, CancellationToken cancellationToken = default);

    ValueTask<EmailAttachmentOpenReceipt> OpenAttachmentAsync(EmailAttachmentOpenRequest request, CancellationToken cancellationToken = default);

    ValueTask<EmailDraftSaveReceipt> SaveDraftAsync(EmailDraftSaveRequest request, CancellationToken cancellationToken = default);

    ValueTask<EmailDraftTerminalReceipt> SendAsync(EmailDraftSendRequest request, CancellationToken cancellationToken = default);

    ValueTask<EmailDraftTerminalReceipt> ScheduleAsync(EmailDraftScheduleRequest request, CancellationToken cancellationToken = default);

    ValueTask<EmailDraftTerminalReceipt> DiscardAsync(EmailDraftDiscardRequest request, CancellationToken cancellationToken = default);

    ValueTask PopOutAsync(EmailComposerPopOutRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// The immutable part of one draft revision that determines unsaved-change and
/// recipient/body replay semantics. Local element identities, selection, scroll
/// position, provenance, picker cancellation, and presentation state are excluded.
/// </summary>
internal sealed class EmailDraftSemanticState
{
    /// <summary>
    /// Private, so Create's checks always run first. The properties must be assigned before
    /// EmailDraftFingerprint.Compute(this), because Compute reads them back from the object being
    /// built.
    /// </summary>
    private EmailDraftSemanticState(
        EmailDraftId draftId,
        string? senderIdentityId,
        IReadOnlyList<EmailRecipientToken> recipients,
        string subject,
        string htmlBody,
        string plainTextBody,
        IReadOnlyList<EmailDraftAttachment> attachments,
        EmailDraftDocumentPart documentPart,
        string? signatureId,
        EmailDraftImportance importance,
        EmailDraftSensitivity sensitivity,
        DateTimeOffset? requestedSendAt)
    {
        DraftId = draftId;
        SenderIdentityId = senderIdentityId;
        Recipients = recipients;
        Subject = subject;
        HtmlBody = htmlBody;
        PlainTextBody = plainTextBody;
        Attachments = attachments;
        DocumentPart = documentPart;
        SignatureId = signatureId;
        Importance = importance;
        Sensitivity = sensitivity;
        RequestedSendAt = requestedSendAt;
        Fingerprint = EmailDraftFingerprint.Compute(this);
        EstimatedCharacters = EstimateCharacters();
    }

    public EmailDraftId DraftId { get; }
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
    public long EstimatedCharacters { get; }

    /// <summary>
    /// The literals 2000, 1000 and 4L * 1024 * 1024 * 1024 below equal MaximumRecipientCount,
    /// MaximumAttachmentCount and MaximumTotalAttachmentBytes.
    /// </summary>
    public static EmailDraftSemanticState Create(
        EmailDraftId draftId,
        string? senderIdentityId,
        IEnumerable<EmailRecipientToken> recipients,
        string subject,
        string htmlBody,
        string plainTextBody,
        IEnumerable<EmailDraftAttachment> attachments,
        EmailDraftDocumentPart documentPart,
        string? signatureId,
        EmailDraftImportance importance,
        EmailDraftSensitivity sensitivity,
        DateTimeOffset? requestedSendAt)
    {
        ArgumentNullException.ThrowIfNull(draftId);
        // A blank or whitespace-only sender becomes null, so only non-blank values reach
        // EmailComposerGuard.Opaque; the signature ID is handled the same way.
        string? normalizedSender = string.IsNullOrWhiteSpace(senderIdentityId)
            ? null
            : EmailComposerGuard.Opaque(senderIdentityId, nameof(senderIdentityId), 256);
        string? normalizedSignature = string.IsNullOrWhiteSpace(signatureId)
            ? null
            : EmailComposerGuard.Opaque(signatureId, nameof(signatureId), 256);
        ArgumentNullException.ThrowIfNull(recipients);
        // Each sequence is read exactly once, so the checks below and the stored list all see the
        // same snapshot.
        EmailRecipientToken[] recipientValues = recipients.ToArray();
        ArgumentNullException.ThrowIfNull(attachments);
        EmailDraftAttachment[] attachmentValues = attachments.ToArray();
        ArgumentNullException.ThrowIfNull(documentPart);
        // Null entries are rejected before the uniqueness check, because that check reads TokenId
        // from every entry.
        if (recipientValues.Length > 2000 || recipientValues.Any(static recipient => recipient is null))
            throw new ArgumentOutOfRangeException(nameof(recipients), "The draft exceeds the bounded recipient count.");
        // IDs are compared ordinally, so "r1" and "R1" count as different. For ["r1", "r1"],
        // Distinct leaves 1 entry against a length of 2, so the method throws.
        if (recipientValues.Select(static recipient => recipient.TokenId).Distinct(StringComparer.Ordinal).Count() != recipientValues.Length)
            throw new ArgumentException("Recipient token IDs must be unique within a draft.", nameof(recipients));
        if (attachmentValues.Length > 1000 || attachmentValues.Any(static attachment => attachment is null))
            throw new ArgumentOutOfRangeException(nameof(attachments), "The draft exceeds the bounded attachment count.");
        if (attachmentValues.Select(static attachment => attachment.AttachmentId).Distinct(StringComparer.Ordinal).Count() != attachmentValues.Length)
            throw new ArgumentException("Attachment IDs must be unique within a draft.", nameof(attachments));
        long attachmentBytes = 0;
        foreach (EmailDraftAttachment value in attachmentValues)
        {
            // The checked addition throws OverflowException if long overflows. For three 1.5 GiB
            // attachments, the total is 3 GiB after the second and 4.5 GiB after the third, so the
            // loop throws at the third.
            attachmentBytes = checked(attachmentBytes + value.Length);
            if (attachmentBytes > 4L * 1024 * 1024 * 1024)
                throw new ArgumentOutOfRangeException(nameof(attachments), "The draft exceeds the bounded attachment-size total.");
        }
        // IsDefined rejects values cast from integers that match no member, for example
        // (EmailDraftImportance)7.
        if (!Enum.IsDefined(importance))
            throw new ArgumentOutOfRangeException(nameof(importance));
        if (!Enum.IsDefined(sensitivity))
            throw new ArgumentOutOfRangeException(nameof(sensitivity));

        // The guarded return values are what get stored, so the fingerprint is computed over the
        // normalized subject and bodies rather than the raw input.
        string normalizedSubject = EmailComposerGuard.HeaderText(subject, nameof(subject), 65536, true);
        string normalizedHtml = EmailComposerGuard.HtmlBodyText(htmlBody, nameof(htmlBody), 8388608);
        string normalizedText = EmailComposerGuard.BodyText(plainTextBody, nameof(plainTextBody), 8388608);
        // Array.AsReadOnly wraps the arrays copied above, so a caller's later changes to its own
        // collection never reach this snapshot.
        return new EmailDraftSemanticState(
            draftId,
            normalizedSender,
            Array.AsReadOnly(recipientValues),
            normalizedSubject,
            normalizedHtml,
            normalizedText,
            Array.AsReadOnly(attachmentValues),
            documentPart,
            normalizedSignature,
            importance,
            sensitivity,
            requestedSendAt);
    }

    /// <summary>
    /// Most parameters treat null as "keep the current value", so they cannot clear a field.
    /// Sender, signature and send time are nullable and have explicit replace flags for that
    /// reason: Copy(signatureId: null, replaceSignatureId: true) clears the signature, while
    /// Copy(signatureId: "s2") without the flag keeps the old one. DraftId is always carried over.
    /// </summary>
    public EmailDraftSemanticState Copy(
        string? senderIdentityId = null,
        bool replaceSenderIdentityId = false,
        IReadOnlyList<EmailRecipientToken>? recipients = null,
        string? subject = null,
        string? htmlBody = null,
        string? plainTextBody = null,
        IReadOnlyList<EmailDraftAttachment>? attachments = null,
        EmailDraftDocumentPart? documentPart = null,
        string? signatureId = null,
        bool replaceSignatureId = false,
        EmailDraftImportance? importance = null,
        EmailDraftSensitivity? sensitivity = null,
        DateTimeOffset? requestedSendAt = null,
        bool replaceRequestedSendAt = false) => Create(
            DraftId,
            replaceSenderIdentityId ? senderIdentityId : SenderIdentityId,
            recipients ?? Recipients,
            subject ?? Subject,
            htmlBody ?? HtmlBody,
            plainTextBody ?? PlainTextBody,
            attachments ?? Attachments,
            documentPart ?? DocumentPart,
            replaceSignatureId ? signatureId : SignatureId,
            importance ?? Importance,
            sensitivity ?? Sensitivity,
            replaceRequestedSendAt ? requestedSendAt : RequestedSendAt);

    /// <summary>
    /// Sums string lengths in UTF-16 code units plus the document's CharacterCount. For attachments
    /// it counts only the metadata strings, not the file contents.
    /// </summary>
    private long EstimateCharacters()
    {
        // Every term here is an int, so this sum is computed in int arithmetic before it is
        // widened to long.
        long value = Subject.Length + HtmlBody.Length + PlainTextBody.Length + DocumentPart.AttachmentBaseName.Length +
            DocumentPart.Document.CharacterCount + (SenderIdentityId?.Length ?? 0) + (SignatureId?.Length ?? 0);
        foreach (EmailRecipientToken recipient in Recipients)
            value += recipient.TokenId.Length + recipient.RawText.Length + (recipient.SuggestionId?.Length ?? 0) + (recipient.CanonicalAddress?.Length ?? 0);
        foreach (EmailDraftAttachment attachment in Attachments)
            value += attachment.AttachmentId.Length + attachment.HostToken.Length + attachment.FileName.Length + attachment.ContentType.Length + (attachment.ContentId?.Length ?? 0) + (attachment.Sha256Hex?.Length ?? 0);
        return value;
    }
}

/// <summary>
/// Each field is written as a 4-byte little-endian length followed by its UTF-8 bytes, and fields
/// follow a fixed order. Equal field values therefore always produce the same hex string, and
/// different field boundaries cannot collide.
/// </summary>
internal static class EmailDraftFingerprint
{
    /// <summary>
    /// With throwOnInvalidBytes set, GetBytes throws on an unpaired surrogate instead of
    /// substituting U+FFFD. Without it, two different malformed strings could encode to the same
    /// bytes and share a fingerprint.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static string Compute(EmailDraftSemanticState state)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // This leading tag is part of every hash, so changing its text changes every fingerprint.
        Append(hash, "Ixberex.EmailDraft.Semantic.v2");
        Append(hash, state.DraftId.Value);
        AppendNullable(hash, state.SenderIdentityId);
        Append(hash, state.Subject);
        Append(hash, state.HtmlBody);
        Append(hash, state.PlainTextBody);
        // Recipients are grouped by field in enum order (To, Cc, Bcc, ReplyTo), and each token
        // keeps its list order within its group. Moving a To token past a Cc token leaves the
        // fingerprint unchanged, but swapping two To tokens changes it.
        foreach (EmailRecipientField field in Enum.GetValues<EmailRecipientField>())
        {
            Append(hash, ((int)field).ToString(CultureInfo.InvariantCulture));
            EmailRecipientToken[] tokens = state.Recipients.Where(recipient => recipient.Field == field).ToArray();
            // The per-field count marks where each group ends. An empty field still contributes
            // its field number and the count "0".
            Append(hash, tokens.Length.ToString(CultureInfo.InvariantCulture));
            foreach (EmailRecipientToken token in tokens)
            {
                Append(hash, token.TokenId);
                Append(hash, token.RawText);
                Append(hash, ((int)token.Resolution).ToString(CultureInfo.InvariantCulture));
                AppendNullable(hash, token.SuggestionId);
                AppendNullable(hash, token.CanonicalAddress);
            }
        }
        // Attachments are hashed in list order after their count, so reordering them changes the
        // fingerprint.
        Append(hash, state.Attachments.Count.ToString(CultureInfo.InvariantCulture));
        foreach (EmailDraftAttachment attachment in state.Attachments)
        {
            Append(hash, attachment.AttachmentId);
            Append(hash, attachment.HostToken);
            Append(hash, attachment.FileName);
            Append(hash, attachment.ContentType);
            Append(hash, attachment.Length.ToString(CultureInfo.InvariantCulture));
            Append(hash, attachment.IsInline ? "1" : "0");
            AppendNullable(hash, attachment.ContentId);
            AppendNullable(hash, attachment.Sha256Hex);
        }
        Append(hash, ((int)state.DocumentPart.OutputFormat).ToString(CultureInfo.InvariantCulture));
        Append(hash, state.DocumentPart.AttachmentBaseName);
        Append(hash, state.DocumentPart.Document.Fingerprint);
        AppendNullable(hash, state.SignatureId);
        Append(hash, ((int)state.Importance).ToString(CultureInfo.InvariantCulture));
        Append(hash, ((int)state.Sensitivity).ToString(CultureInfo.InvariantCulture));
        // The "O" round-trip format includes the offset, so the same instant written with a
        // different offset produces a different fingerprint.
        AppendNullable(hash, state.RequestedSendAt?.ToString("O", CultureInfo.InvariantCulture));
        // The result is 64 uppercase hexadecimal characters.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static void AppendNullable(IncrementalHash hash, string? value)
    {
        // A null is written as the length -1, which no real byte count can produce, so a null
        // field never hashes the same as a field holding any string.
        if (value is null) { Span<byte> marker = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(marker, -1); hash.AppendData(marker); return; }
        Append(hash, value);
    }

    /// <summary>
    /// The length prefix makes concatenation unambiguous: appending "ab" then "c" differs from
    /// appending "a" then "bc".
    /// </summary>
    private static void Append(IncrementalHash hash, string value)
    {
        // The value is checked before encoding, so any invalid text is rejected here before
        // StrictUtf8 is reached.
        EmailComposerGuard.EnsureUnicode(value, nameof(value));
        byte[] bytes = StrictUtf8.GetBytes(value);
        Span<byte> length = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }
}

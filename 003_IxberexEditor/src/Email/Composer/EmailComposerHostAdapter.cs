/*
 * Holds the data a composer host and the editor exchange: a capability record listing which draft
 * actions and document formats the host supports, plus attachment limits; request records for
 * recipient suggestions and for picking and staging attachments; and checked value objects for a
 * picked file and a staged draft attachment. Picks travel inside a stage request. Each staged
 * attachment carries a host token and, optionally, a Content-ID and a SHA-256 hash. Constructors
 * pass the string fields through EmailComposerGuard and range-check lengths, so a bad argument
 * throws before any instance exists.
 */
using System.Security.Cryptography;

namespace Ixberex.Editor.Email.Composer;

public sealed record EmailComposerHostCapabilities
{
    /// <summary>
    /// Built with new(), so every flag is false but the three limits keep their defaults below.
    /// </summary>
    public static EmailComposerHostCapabilities None { get; } = new();
    public bool CanSaveDraft { get; init; }
    public bool CanSend { get; init; }
    public bool CanSchedule { get; init; }
    public bool CanDiscard { get; init; }
    public bool CanPopOut { get; init; }
    public bool CanSuggestRecipients { get; init; }
    public bool CanAttachFiles { get; init; }
    public bool CanOpenAttachments { get; init; }
    public bool CanUseSignatures { get; init; }
    public bool CanGeneratePdfDocument { get; init; }
    public bool CanGenerateWordDocument { get; init; }
    public bool CanGenerateMarkdownDocument { get; init; }
    public bool CanGenerateHtmlDocument { get; init; }
    public bool CanGeneratePlainTextDocument { get; init; }
    public int MaximumAttachmentCount { get; init; } = 100;
    /// <summary>
    /// 150 MiB is 157,286,400 bytes, and the total limit below is 524,288,000 bytes; the record
    /// itself never checks that the single limit stays under the total.
    /// </summary>
    public long MaximumSingleAttachmentBytes { get; init; } = 150L * 1024L * 1024L;
    public long MaximumTotalAttachmentBytes { get; init; } = 500L * 1024L * 1024L;
}

public sealed record EmailRecipientSuggestionRequest(
    EmailDraftId DraftId,
    EmailRecipientField Field,
    string Query,
    int MaximumResults = 20);

public sealed class EmailAttachmentPick
{
    public EmailAttachmentPick(string selectionToken, string fileName, string contentType, long length)
    {
        // The token is capped at 512 characters, the same cap used for HostToken.
        SelectionToken = EmailComposerGuard.Opaque(selectionToken, nameof(selectionToken), 512);
        FileName = EmailComposerGuard.FileName(fileName, nameof(fileName));
        ContentType = EmailComposerGuard.ContentType(contentType, nameof(contentType));
        // Accepts 0 through 2,147,483,648 bytes inclusive; host capability limits are not applied
        // here, so a 200 MiB pick passes even though it exceeds the default single-attachment
        // limit.
        if (length is < 0 or > 2147483648L)
            throw new ArgumentOutOfRangeException(nameof(length));
        Length = length;
    }
    public string SelectionToken { get; }
    public string FileName { get; }
    public string ContentType { get; }
    public long Length { get; }
}

public sealed record EmailAttachmentPickRequest(
    EmailDraftId DraftId,
    bool AllowMultiple = true,
    bool Inline = false);

public sealed record EmailAttachmentStageRequest(
    EmailDraftId DraftId,
    IReadOnlyList<EmailAttachmentPick> Picks,
    bool Inline = false);

public sealed class EmailDraftAttachment
{
    public EmailDraftAttachment(
        string attachmentId,
        string hostToken,
        string fileName,
        string contentType,
        long length,
        bool isInline = false,
        string? contentId = null,
        string? sha256Hex = null)
    {
        AttachmentId = EmailComposerGuard.Opaque(attachmentId, nameof(attachmentId), 160);
        HostToken = EmailComposerGuard.Opaque(hostToken, nameof(hostToken), 512);
        FileName = EmailComposerGuard.FileName(fileName, nameof(fileName));
        ContentType = EmailComposerGuard.ContentType(contentType, nameof(contentType));
        if (length is < 0 or > 2147483648L)
            throw new ArgumentOutOfRangeException(nameof(length));
        Length = length;
        IsInline = isInline;
        // A null contentId stays null; a non-null one must be non-empty and at most 998
        // characters.
        ContentId = contentId is null ? null : EmailComposerGuard.HeaderText(contentId, nameof(contentId), 998, allowEmpty: false);
        Sha256Hex = EmailComposerGuard.OptionalSha256(sha256Hex, nameof(sha256Hex));
        // This runs after ContentId is assigned, so an inline attachment with a null contentId
        // throws here.
        if (isInline && string.IsNullOrWhiteSpace(ContentId))
            throw new ArgumentException("An inline attachment requires a Content-ID.", nameof(contentId));
    }
    public string AttachmentId { get; }
    public string HostToken { get; }
    public string FileName { get; }
    public string ContentType { get; }
    public long Length { get; }
    public bool IsInline { get; }
    public string? ContentId { get; }
    public string? Sha256Hex { get; }
    /// <summary>
    /// Pass the result as attachmentId, which the constructor caps at 160 characters.
    /// </summary>
    public static string CreateAttachmentId() => EmailComposerGuard.CreateOpaqueId("attachment");
}

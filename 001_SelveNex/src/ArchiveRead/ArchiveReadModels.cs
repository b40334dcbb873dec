/*
 * Immutable records carry archive-read data: a target and a connection, message summaries with
 * their attachments, and pages of messages paired with an optional cursor string.
 */
using System.Collections.Generic;

namespace SelveNex.ArchiveRead;

internal sealed record ArchiveReadTarget(string VerifiedSubject, string AccountId);
internal sealed record ArchiveConnection(string BindingId, int Generation, string SourceNamespace);
internal sealed record ArchiveMessage(
    string Id,
    string? MessageId,
    string? Subject,
    string Sender,
    string Recipients,
    long SizeBytes,
    int AttachmentCount,
    IReadOnlyList<string> BodyFormats,
    IReadOnlyList<string> TruncatedFields);
internal sealed record ArchiveAttachment(
    string Id,
    string FileName,
    string ContentType,
    int SizeBytes,
    string? Sha256,
    bool NameTruncated);
/// <summary>
/// Pairs a message summary with its attachments; AttachmentCount in the summary is a separate
/// value, and nothing here keeps it equal to Attachments.Count.
/// </summary>
internal sealed record ArchiveMessageDetail(
    ArchiveMessage Message,
    IReadOnlyList<ArchiveAttachment> Attachments);
internal sealed record ArchiveMessagePage(IReadOnlyList<ArchiveMessage> Items, string? NextCursor);

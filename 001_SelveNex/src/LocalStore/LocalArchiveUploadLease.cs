/*
 * Immutable records carry archive upload data: a queue request tied to an expected content
 * revision, a payload with its raw SHA-256 hash and length, a lease adding a token, expiry,
 * attempt count and accepted bytes, and a receipt for a stored upload.
 */
using System;
using Microsoft.Data.Sqlite;

namespace SelveNex.LocalStore;

internal sealed record LocalArchiveQueueExisting(
    Guid AccountId,
    Guid MessageId,
    int ExpectedContentRevision,
    ArchiveUploadTarget Target,
    string SourceNamespace,
    string SourceId,
    ArchiveSourceEvidence Evidence);

internal sealed record LocalArchiveUploadPayload(
    Guid UploadId,
    Guid MessageId,
    int ContentRevision,
    ArchiveUploadTarget Target,
    string SourceNamespace,
    string SourceId,
    ArchiveSourceEvidence Evidence,
    string RawSha256,
    long RawLength);

/// <summary>
/// As records, two leases are equal only when payload, token, expiry, attempts and accepted bytes
/// all match.
/// </summary>
internal sealed record LocalArchiveUploadLease(
    LocalArchiveUploadPayload Payload,
    Guid LeaseToken,
    DateTimeOffset LeaseExpiresAt,
    int Attempts,
    long AcceptedBytes);

internal sealed record ArchiveUploadReceipt(
    Guid UploadId,
    ArchiveUploadTarget Target,
    string RawSha256,
    long RawLength,
    string ReceiptId,
    string RetentionState = "original_retained",
    string ProjectionState = "pending");

/// <summary>
/// Carries one fixed message and no details about which lease went stale.
/// </summary>
internal sealed class ArchiveUploadLeaseException : InvalidOperationException
{
    public ArchiveUploadLeaseException() : base("The archive upload lease is no longer current.") { }
}

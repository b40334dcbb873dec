/*
 * Declares two immutable positional records: a stored activation rule tied to a mailbox, folder,
 * UID baseline and exact sender, and a per-thread activation carrying messages and processing
 * flags.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace SelveNex.Responders;

/// <summary>
/// Omitting the last two arguments gives MessageProcessingAuthorized false and a null owner.
/// </summary>
internal sealed record ResponderActivationRule(
    Guid Id,
    long Revision,
    string Name,
    Guid MailboxId,
    Guid ConnectionId,
    string Folder,
    uint UidEpoch,
    uint BaselineUid,
    string ExactSenderAddress,
    Guid ResponderId,
    bool Enabled,
    DateTimeOffset CreatedAt,
    bool MessageProcessingAuthorized = false,
    string? MessageProcessingOwner = null);

/// <summary>
/// Record equality compares Messages by array reference, so equal contents in separate arrays are
/// unequal.
/// </summary>
internal sealed record ResponderActivation(
    Guid MailboxId,
    Guid ConnectionId,
    string ThreadKey,
    string Subject,
    string Recipient,
    Guid ResponderId,
    ResponderMode Mode,
    ResponderMessage[] Messages,
    bool MessageProcessingAuthorized,
    bool ReplyToLatest = true,
    string PrivateNotes = "",
    string? MessageProcessingOwner = null,
    bool OwnerConfirmedForm = false,
    bool InitialReplyRequiresReview = false);

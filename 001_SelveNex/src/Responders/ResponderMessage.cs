/*
 * Immutable record of a message's content, flags and optional threading headers.
 */
namespace SelveNex.Responders;
using System;

/// <summary>
/// Defaults mean incoming, non-automated, complete content, with no threading data or source.
/// </summary>
internal sealed record ResponderMessage(
    string Id,
    string Sender,
    string Subject,
    string Body,
    DateTimeOffset ReceivedAt,
    bool IsOutgoing = false,
    bool IsAutomated = false,
    bool IsMailingList = false,
    bool IsJunk = false,
    bool ContentComplete = true,
    string? MessageId = null,
    string? InReplyTo = null,
    string[]? References = null,
    ResponderSourceIdentity? Source = null);

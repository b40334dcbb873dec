/*
 * Immutable record pairing a stored message id with its source and revision.
 */
namespace SelveNex.Responders;
using System;

internal sealed record ResponderSourceIdentity(
    Guid StoredMessageId,
    string SourceNamespace,
    string SourceId,
    int ContentRevision);

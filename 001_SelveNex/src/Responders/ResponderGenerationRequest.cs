/*
 * Positional record gathering one generation job's inputs: identifiers, conversation revision,
 * instructions, facts, documents, messages and notes. The last three parameters default to null,
 * so callers may omit them.
 */
namespace SelveNex.Responders;

internal sealed record ResponderGenerationRequest(
    Guid JobId,
    Guid ConversationId,
    long ConversationRevision,
    string Instructions,
    string BusinessFacts,
    ResponderContextDocument[] Documents,
    ResponderMessage[] Messages,
    ResponderMessage[] RelatedMessages,
    string PrivateNotes,
    string? Question = null,
    ResponderStatusFact[]? WorkStatus = null,
    string? ExpectedOwnerSubject = null);

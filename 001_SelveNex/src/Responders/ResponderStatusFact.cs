/*
 * Immutable record of one status report for a task and generation.
 */
namespace SelveNex.Responders;

internal sealed record ResponderStatusFact(
    Guid TaskId,
    int Generation,
    int ResultRevision,
    string Status,
    string Summary,
    DateTimeOffset ReceivedAt,
    string Producer,
    string Source);

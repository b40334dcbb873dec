/*
 * Immutable record of one status endpoint event, carrying its kind, revision, sequence number and
 * work item id.
 */
namespace SelveNex.Responders;

internal sealed record StatusEndpointEvent(
    Guid EventId,
    string Kind,
    int Generation,
    int Revision,
    string Status,
    string Summary,
    DateTimeOffset OccurredAt,
    DateTimeOffset ReceivedAt,
    string Producer,
    string Source,
    long Sequence,
    string WorkItemId);

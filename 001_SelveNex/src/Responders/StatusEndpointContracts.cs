/*
 * Contract types for a task-status endpoint: a status snapshot, a page of events with cursors, a
 * read grant whose token is kept out of ToString, and an exception with an error code and optional
 * retry delay. A snapshot converts into a ResponderStatusFact, from the reported result when there
 * is one, otherwise from work item counts.
 */
using System.Threading;

namespace SelveNex.Responders;

internal sealed record StatusEndpointSnapshot(Guid TaskId, int Generation, string Status, int ResultRevision,
    string AuthorityProducerId, StatusEndpointEvent? Result, IReadOnlyDictionary<string, int> WorkItemCounts,
    string HeadCursor)
{
    internal ResponderStatusFact AsContext()
    {
        // Without a result, revision is 0 and counts are sorted by key, e.g. {failed:1, done:3}
        // gives "done 3, failed 1"; the timestamp is the current UTC time.
        return Result is null
            ? new ResponderStatusFact(TaskId, Generation, 0, Status,
                "No overall result has been reported. Work item counts: " +
                string.Join(", ", WorkItemCounts.OrderBy(p => p.Key)
                    .Select(p => p.Key + " " + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                DateTimeOffset.UtcNow, AuthorityProducerId, "status-endpoint-snapshot")
            : new ResponderStatusFact(TaskId, Generation, ResultRevision, Status, Result.Summary,
                Result.ReceivedAt, Result.Producer, Result.Source);
    }
}

internal sealed record StatusEndpointEvents(
    StatusEndpointEvent[] Events,
    string NextCursor,
    string HeadCursor,
    bool HasMore);

internal sealed record StatusEndpointGrant(string Token, CancellationToken Revoked)
{
    public override string ToString()
    {
        return "Independent task-status read grant (redacted)";
    }
}

internal sealed class StatusEndpointException(string code, int? retryAfterSeconds = null)
    : InvalidOperationException("Linked work status is unavailable.")
{
    internal string Code { get; } = code;
    internal int? RetryAfterSeconds { get; } = retryAfterSeconds;
}

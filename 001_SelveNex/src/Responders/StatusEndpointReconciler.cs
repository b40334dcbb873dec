/*
 * Checks a new snapshot against the previous checkpoint and returns the next checkpoint, the
 * status fact and change flags; each call's checkpoint is the input for the next.
 */
namespace SelveNex.Responders;

internal sealed record StatusEndpointCheckpoint(Guid TaskId, int Generation, int ResultRevision, string? Cursor);

internal sealed record StatusEndpointReconciliation(
    StatusEndpointCheckpoint Checkpoint,
    ResponderStatusFact Fact,
    bool NewOverallResult,
    bool Reopened);

internal static class StatusEndpointReconciler
{
    internal static StatusEndpointReconciliation Reconcile(StatusEndpointSnapshot snapshot,
        StatusEndpointCheckpoint? previous)
    {
        // Equal generation and revision pass; only a different task or a backward step throws.
        if (previous != null && (previous.TaskId != snapshot.TaskId || snapshot.Generation < previous.Generation ||
                                 snapshot.ResultRevision < previous.ResultRevision))
            throw new StatusEndpointException("status_regression");
        // Previous revision 2 and snapshot revision 3 with a result gives true; revision 2 again
        // gives false.
        var newResult = snapshot.Result != null && (previous == null || snapshot.ResultRevision > previous.ResultRevision);
        // Reopened needs a higher generation, so a first call is never reopened.
        return new StatusEndpointReconciliation(
            new StatusEndpointCheckpoint(snapshot.TaskId, snapshot.Generation, snapshot.ResultRevision,
                snapshot.HeadCursor),
            snapshot.AsContext(), newResult, previous != null && snapshot.Generation > previous.Generation);
    }
}

internal sealed record StatusEndpointPollOutcome(Guid TaskId, string Outcome, DateTimeOffset At);

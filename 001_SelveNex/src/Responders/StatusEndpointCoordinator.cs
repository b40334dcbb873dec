/*
 * Polls remote status endpoints for conversations that have a work binding, grouping them by
 * origin and task id so that one endpoint read serves every conversation in a group. A
 * single-permit gate stops passes from overlapping. Per-group state carries the last cursor and
 * the earliest next poll time from one pass to the next. Each due group first tries a cheap events
 * read from a cursor, and fetches a full snapshot only when that read shows change or cannot
 * settle the question. Per-group failures become outcome codes with a backoff delay, and only
 * caller cancellation is rethrown.
 */
using System.Collections.Immutable;

namespace SelveNex.Responders;

/// <summary>
/// Coordinates status endpoint polling for work bindings of responder conversations.
/// A poll that overlaps a running one returns no outcomes instead of waiting.
/// </summary>
internal sealed class StatusEndpointCoordinator
{
    /// <summary>
    /// Keyed by the same origin/task-id string as the groups, and touched only while the gate is
    /// held.
    /// </summary>
    private readonly Dictionary<string, PollState> _state = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IStatusEndpointAccess accToken;

    private Func<Uri, IStatusEndpointAccess, IStatusEndpointReader>? readerFactory;

    // optional clock override; falls back to DateTimeOffset.UtcNow.
    private Func<DateTimeOffset>? clock;

    public StatusEndpointCoordinator(
        IStatusEndpointAccess access,
        Func<Uri, IStatusEndpointAccess, IStatusEndpointReader>? factory = null,
        Func<DateTimeOffset>? clock = null)
    {
        accToken = access; readerFactory = factory; this.clock = clock;
    }

    /// <summary>Polls due work bindings, with at most four endpoint reads per pass.</summary>
    internal async Task<IReadOnlyList<StatusEndpointPollOutcome>> PollAsync(
        IResponderWorkspace workspace, CancellationToken token)
    {
		// A zero timeout makes an overlapping call return an empty list at once instead of
		// queueing behind the running pass.
		if (!await _gate.WaitAsync(0, token).ConfigureAwait(false)) return [];
        try {
            var snapshot = await workspace.SnapshotAsync(token).ConfigureAwait(false);
            var groups = snapshot.Conversations
                .Where(c => c.WorkBinding is not null)
                .GroupBy(c => c.WorkBinding!.Origin + "/" + c.WorkBinding.TaskId.ToString("D"))
                .ToArray();
            if (groups.Length > 1_000)
                throw new StatusEndpointException("binding_limit");
            var keys = groups.Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
            // Drops state for bindings that no longer appear, so the dictionary stays bounded by
            // the live groups.
            foreach (var key in _state.Keys.Where(k => !keys.Contains(k)).ToArray()) _state.Remove(key);
            var outcomes = new List<StatusEndpointPollOutcome>();
            var calls = 0;
            foreach (var group in groups)
            {
                token.ThrowIfCancellationRequested(); var now = clock?.Invoke() ?? DateTimeOffset.UtcNow;
                var prior = _state.GetValueOrDefault(group.Key);
                // Groups that are not yet due are skipped before the budget check, so they use
                // none of the four reads.
                if (prior is not null && prior.NextAt > now) continue;
                // The counter rises before the read, so the fifth due group breaks the loop and
                // any later due groups wait for the next pass.
                if (++calls > 4) break;
                var binding = group.First().WorkBinding!;
                IStatusEndpointReader? reader = null;
                try
                {
                    Uri endpointUri = new Uri(binding.Origin,UriKind.Absolute);
                    reader = readerFactory?.Invoke(endpointUri,accToken) ??
                        new StatusEndpointReader(endpointUri,accToken);
                    // A stored cursor wins. Otherwise the conversations' cursor is used only if
                    // they all agree: cursors "a","a" give "a", while "a","b" give null and force
                    // a full snapshot.
                    string? cursor = prior?.Cursor ??
                        group.Select(c => c.WorkBinding!.Cursor).Distinct().SingleOrDefaultIfOne();
                    if (cursor is not null)
                        try
                        {
                            var events = await reader.EventsAsync(
                                binding.TaskId,cursor,token).ConfigureAwait(false);
                            // The group counts as unchanged only when there are no events and no
                            // more pages, and every conversation already sits at that cursor and
                            // was observed within the last five minutes.
                            if (events.Events.Length == 0 && !events.HasMore &&
                                group.All(c => c.WorkBinding!.Cursor == cursor &&
                                    c.WorkBinding.ObservedAt >= now.AddMinutes(-5)))
                            {
                                _state[group.Key] = new PollState(events.HeadCursor, now.AddSeconds(45));
                                outcomes.Add(new StatusEndpointPollOutcome(binding.TaskId,"unchanged",now));
                                continue;
                            }
                        }
                        catch (StatusEndpointException error) when (error.Code == "cursor_expired") { }
                    var observed = await reader.SnapshotAsync(binding.TaskId,token).ConfigureAwait(false);
                    foreach (var conversation in group)
                        await workspace.ObserveWorkSnapshotAsync(
                            conversation.Id,observed,token,binding.Origin).ConfigureAwait(false);
                    _state[group.Key] = new PollState(observed.HeadCursor,now.AddSeconds(30));
                    outcomes.Add(new StatusEndpointPollOutcome(binding.TaskId,"updated",now));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (StatusEndpointException error)
                {
                    // Authorization failures wait 300 s, and other errors use the server's
                    // retry-after or 60 s. The clamp turns a retry-after of 5 into 15 and caps
                    // long delays at one hour.
                    int delay = error.Code == "authorization_required" ? 300 : error.RetryAfterSeconds ?? 60;
                    _state[group.Key] = new PollState(prior?.Cursor,now.AddSeconds(Math.Clamp(delay,15,3_600)));
                    outcomes.Add(new StatusEndpointPollOutcome(binding.TaskId,error.Code,now));
                }
                catch
                {
                    // Any other failure keeps the prior cursor and retries after 60 s.
                    _state[group.Key] = new PollState(prior?.Cursor,now.AddSeconds(60));
                    outcomes.Add(new StatusEndpointPollOutcome(binding.TaskId,"service_unavailable",now));
                }
                finally { (reader as IDisposable)?.Dispose(); }
            }
            return outcomes;
        } finally { _gate.Release(); }
    }
    private sealed record PollState(string? Cursor, DateTimeOffset NextAt);
}

internal static class StatusEndpointSequence
{
    /// <summary>
    /// Returns the element only when the sequence has exactly one. An empty sequence or one with
    /// two or more elements gives default, and enumeration stops after the second element.
    /// </summary>
    internal static T? SingleOrDefaultIfOne<T>(this IEnumerable<T> sequence)
    {
        using IEnumerator<T> enumerator = sequence.GetEnumerator();
        if (!enumerator.MoveNext()) return default;
        T value = enumerator.Current;
        return enumerator.MoveNext() ? default : value;
    }
}

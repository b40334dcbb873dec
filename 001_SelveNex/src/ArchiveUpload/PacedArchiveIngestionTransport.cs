using SelveNex.LocalStore;

namespace SelveNex.ArchiveUpload;

/// <summary>
/// Pacing for hosted archive work: two requests may be in flight, but request
/// starts are spaced far enough apart that bulk preparation does not flood the
/// service.
/// </summary>
internal sealed class PacedArchiveIngestionTransport(IArchiveIngestionTransport inner, TimeSpan? requestSpacing = null) : IArchiveIngestionTransport, IDisposable
{
    /// <summary>
    /// At most two requests are in flight. A slot is held until the response finishes, not just
    /// until the request starts.
    /// </summary>
    private readonly SemaphoreSlim _requests = new(2, 2);
    /// <summary>
    /// Serializes the start-time bookkeeping. It is held during the delay, so waiting callers start
    /// one by one in order.
    /// </summary>
    private readonly SemaphoreSlim _pace = new(1, 1);
    private readonly TimeSpan _spacing = requestSpacing ?? TimeSpan.FromMilliseconds(250);
    private long _nextStart;

    public bool SupportsSmallOriginal => inner.SupportsSmallOriginal;

    public Task<ArchiveIngestionStatus> RetainSmallOriginalAsync(LocalArchiveUploadPayload payload, ReadOnlyMemory<byte> bytes, CancellationToken token)
        => RunRequestAsync(() => inner.RetainSmallOriginalAsync(payload, bytes, token), token);

    public Task<ArchiveIngestionStatus> BeginAsync(LocalArchiveUploadPayload payload, CancellationToken token)
        => RunRequestAsync(() => inner.BeginAsync(payload, token), token);

    public Task<ArchiveIngestionStatus> StatusAsync(LocalArchiveUploadPayload payload, CancellationToken token)
        => RunRequestAsync(() => inner.StatusAsync(payload, token), token);

    public Task<ArchiveIngestionStatus> PutChunkAsync(LocalArchiveUploadPayload payload, long offset, ReadOnlyMemory<byte> bytes, CancellationToken token)
        => RunRequestAsync(() => inner.PutChunkAsync(payload, offset, bytes, token), token);

    public Task<ArchiveIngestionStatus> CommitAsync(LocalArchiveUploadPayload payload, CancellationToken token)
        => RunRequestAsync(() => inner.CommitAsync(payload, token), token);

    internal async Task<T> RunRequestAsync<T>(Func<Task<T>> send, CancellationToken token)
    {
        // A later request reserves its request number before waiting for the
        // first response, so two real overlaps remain. The response still
        // occupies the slot until it finishes.
        await _requests.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The spacing gate is only entered after a request slot is taken, so a caller never
            // reserves a start time it cannot use.
            await _pace.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var current = Environment.TickCount64;
                var wait = _nextStart - current; if (wait > 0) await Task.Delay(TimeSpan.FromMilliseconds(wait), token).ConfigureAwait(false);
                // Start times advance from the later of now and the previous reservation. With 250
                // ms spacing, three calls at t=0 start at 0, 250 and 500. If the delay is
                // cancelled, this line never runs and no start time is reserved.
                _nextStart = Math.Max(current, _nextStart) + (long)_spacing.TotalMilliseconds;
            }
            finally { _pace.Release(); }
            // The call runs outside the spacing lock, so a slow response does not hold back the
            // next start.
            return await send().ConfigureAwait(false);
        }
        finally { _requests.Release(); }
    }
    public void Dispose() { _requests.Dispose(); _pace.Dispose(); }
}

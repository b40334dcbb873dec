namespace SelveNex.LocalStore;

/// <summary>
/// The memory and worker budget for local search indexing, read from the runtime's view of the
/// machine each time Current is asked for.
/// </summary>
internal sealed class LocalIndexResources
{
    const long MiB = 1024 * 1024;
    static readonly SemaphoreSlim DocumentWorkers = new(Math.Clamp(Environment.ProcessorCount / 2, 1, 4));

    LocalIndexResources(long available, bool pressure)
    {
        // A quarter of the memory the process may use, kept between 64 MiB and 2 GiB.
        MemoryBudgetBytes = Math.Clamp(available / 4, 64 * MiB, 2048 * MiB);
        MemoryPressure = pressure;
        Workers = pressure ? 1 : Math.Clamp(Environment.ProcessorCount, 1, 8);
        MaxReadBatchBytes = Math.Max(8 * MiB, MemoryBudgetBytes / 8);
        MaxReadBatchItems = pressure ? 64 : 512;
        OriginalBatchSize = 128;
    }

    internal static LocalIndexResources Current
    {
        get
        {
            var info = GC.GetGCMemoryInfo();
            var available = info.TotalAvailableMemoryBytes > 0 ? info.TotalAvailableMemoryBytes : 1024 * MiB;
            return new(available, info.HighMemoryLoadThresholdBytes > 0 && info.MemoryLoadBytes >= info.HighMemoryLoadThresholdBytes);
        }
    }

    internal long MemoryBudgetBytes { get; }
    internal bool MemoryPressure { get; }
    internal int Workers { get; }
    internal long MaxReadBatchBytes { get; }
    internal int MaxReadBatchItems { get; }
    internal int OriginalBatchSize { get; }

    /// <summary>
    /// Runs body for 0..count-1 in parallel, with no more workers than the memory budget holds at
    /// bytesPerItem each.
    /// </summary>
    internal void For(int count, long bytesPerItem, CancellationToken token, Action<int> body)
    {
        if (count <= 0) return;
        var fit = (int)Math.Clamp(MemoryBudgetBytes / Math.Max(1, bytesPerItem), 1, Workers);
        Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = fit, CancellationToken = token }, body);
    }

    /// <summary>Waits for one of the few slots that bound how many document workers run at once.</summary>
    internal static IDisposable EnterDocumentWorker(CancellationToken token)
    {
        DocumentWorkers.Wait(token);
        return new Slot();
    }

    sealed class Slot : IDisposable
    {
        int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) DocumentWorkers.Release();
        }
    }
}

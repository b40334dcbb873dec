using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SelveNex.Providers;

/// <summary>A provider that can use one independently connected IMAP lane per selected folder.</summary>
internal interface IConcurrentFolderMailProvider
{
    /// <summary>The immutable disjoint independent-folder provider owned by this session.</summary>
    IReadOnlyList<IReadOnlyMailProvider> FolderWorkers { get; }

    /// <summary>Completes after every parallel folder lane has finished or been cancelled.</summary>
    Task WaitForFolderWorkersAsync(CancellationToken token) => Task.CompletedTask;

    /// <summary>Records one observed folder-worker failure without storing the exception.</summary>
    /// <param name="code">The machine-readable failure class.</param>
    void RecordWorkerFailure(string code)
    {
    }
}

/*
 * Holds nested helper types for the mailbox manager. A lease releases its semaphore when disposed.
 * Retention runs carry a pause flag that parent runs can also set. Search index slots are guarded
 * by a semaphore that lets one holder in at a time. Small records carry rule and search inputs.
 */
using System.Collections.Concurrent;
using SelveNex.Intelligence;
using SelveNex.LocalStore;
using SelveNex.Rules;

namespace SelveNex.Providers;

internal sealed partial class ProviderMailboxManager : IAsyncDisposable, IRetainedMailSearch
{
    private sealed partial class ResponderSourceLease : IDisposable
    {
        public void Dispose()
        {
            // Swapping the gate for null first means only the first Dispose call releases it.
            // Later calls find null and do nothing, so one lease never releases the semaphore
            // twice.
            Interlocked.Exchange(ref _gate, null)?.Release();
        }
    }

    private sealed class RetentionRun
    {
        // A descendant run (whole-mailbox pass) also reads its parent's
        // Pause, so pausing the parent stops it too.
        public RetentionRun(string folder, bool wholeMailbox = false, RetentionRun? parent = null)
        {
            _parent = parent;
            Folder = folder;
            WholeMailbox = wholeMailbox;
            Folders = new ConcurrentDictionary<int, FolderFetchState>();
            // Starting with a completed task lets callers await Task before any work is assigned
            // without blocking.
            Task = Task.CompletedTask;
        }
        private readonly RetentionRun? _parent;
        private volatile bool _pause;
        internal string Folder;
        internal readonly bool WholeMailbox;
        internal bool Pause
        {
            // Checks the whole ancestor chain, so a grandparent's pause also reads true here.
            // Setting Pause changes only this run's own flag.
            get => _pause || (_parent?.Pause ?? false);
            set => _pause = value;
        }
        internal Action<FolderRetention>? Observe;
        internal readonly ConcurrentDictionary<int, FolderFetchState> Folders;
        internal Task Task;
    }

    private sealed record RuleDisplayedFolder(ProviderMailbox Box, string Folder);

    private sealed record RuleVisit(
        ProviderMailbox Box,
        string Folder,
        LocalFolderHeaderSnapshot Snapshot,
        MailRule[] Rules);

    private sealed class SearchIndexSlot
    {
        public SearchIndexSlot(ProviderMailbox box)
        {
            Box = box;
            // A count of one with a maximum of one lets just one holder work on this slot at a
            // time.
            Gate = new SemaphoreSlim(1, 1);
            Progress = MailboxIndexProgress.Preparing;
        }

        internal volatile ProviderMailbox Box;
        internal volatile MailboxIndexProgress Progress;
        internal volatile MailboxSearchIndex? Index;
        internal volatile MailboxSearchIndexSettings? Settings;
        internal CancellationTokenSource? PumpCancellation;
        internal IndexProgressBatch? ProgressBatch;
        internal long ProgressWatchUntil;
        internal long ProgressCountRetryAfter;
        internal volatile bool ResetRequired;
        internal bool TriedRebuild;
        internal long RetryAfter;
        internal int Changing;
        internal readonly SemaphoreSlim Gate;
    }

    private sealed record IndexedSearchInputs(
        IndexSearchScope Headers,
        IndexSearchScope Originals,
        bool Attachments,
        Guid? Generation);

}

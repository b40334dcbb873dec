using System.Collections.Concurrent;
using SelveNex.Providers;

namespace SelveNex.Workspace;

/// <summary>
/// Deleting every message of a folder through its queued removal, and the signals the other views
/// follow: search results hide the messages of an empty-folder review while it is pending
/// (accepted null), for good once it is admitted (true), and show them again when it is rejected
/// (false).
/// </summary>
internal static class FolderRemovalCommand
{
    private static readonly ConcurrentDictionary<Task, byte> ConfirmedEmpties = new();

    internal static event Action<FolderRemovalReview, bool?>? SearchVisibilityChanged;

    /// <summary>A step of a folder removal, for the diagnostics trace.</summary>
    internal static void Trace(string stage) => System.Diagnostics.Trace.WriteLine("folder removal: " + stage);

    internal static void ReportSearchVisibility(FolderRemovalReview review, bool? accepted) =>
        SearchVisibilityChanged?.Invoke(review, accepted);

    /// <summary>Keeps a confirmed empty's local completion until it ends, so shutdown can wait for it.</summary>
    internal static Task TrackConfirmedEmpty(Task completion)
    {
        ConfirmedEmpties.TryAdd(completion, 0);
        _ = completion.ContinueWith(t => ConfirmedEmpties.TryRemove(t, out _), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return completion;
    }

    /// <summary>Waits for every confirmed empty still finishing; their failures are theirs to report.</summary>
    internal static async Task DrainConfirmedEmptyAsync()
    {
        foreach (var pending in ConfirmedEmpties.Keys.ToArray())
        {
            try { await pending.ConfigureAwait(false); }
            catch { }
        }
    }

    /// <summary>
    /// Reviews and queues the removal of every saved message of the session's folder; null when
    /// nothing was queued (the failure has been reported).
    /// </summary>
    internal static async Task<FolderRemovalAdmission?> DeleteAsync(IFolderCommandSession session, Action<string> report,
        CancellationToken token)
    {
        FolderRemovalReview? review = null;
        try
        {
            Trace("review_requested");
            review = await session.PrepareRemovalAsync(MailMessageAction.Delete, token);
            report($"{session.Folder}: removing {review.Count:N0} messages…");
            var admission = await session.QueueRemovalAsync(review, token);
            Trace("queued");
            report($"{session.Folder}: {admission.Notice}");
            return admission;
        }
        catch (OperationCanceledException)
        {
            report($"{session.Folder}: stopped. Nothing was removed.");
        }
        catch (Exception)
        {
            report($"{session.Folder}: the messages could not be removed. Saved mail is unchanged; try again.");
        }
        if (review is not null) session.DiscardRemovalReview(review);
        return null;
    }

    /// <summary>
    /// Reviews the session's folder for deletion and, once confirmed, deletes it with its messages
    /// from the server and the folder list; otherwise the review is discarded (a failure has been
    /// reported).
    /// </summary>
    internal static async Task DeleteFolderAsync(IFolderCommandSession session, Func<bool> confirm,
        Action<string> report, CancellationToken token)
    {
        FolderDeletionReview? review = null;
        try
        {
            review = await session.ReviewFolderDeletionAsync(token);
            if (confirm())
            {
                await session.DeleteReviewedFolderAsync(review, token);
                report($"{session.Folder}: folder deleted.");
                return;
            }
        }
        catch (OperationCanceledException)
        {
            report($"{session.Folder}: stopped. The folder was not deleted.");
        }
        catch (Exception)
        {
            report($"{session.Folder}: the folder could not be deleted. Check the mailbox and try again.");
        }
        if (review is not null) session.DiscardFolderDeletion(review);
    }
}

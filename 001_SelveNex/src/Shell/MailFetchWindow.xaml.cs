/*
 * Shows live progress of a mail download pass for the mailbox selected in the workspace, and lets
 * the user resume, pause, change the worker limit and check saved-mail coverage. Present redraws
 * every field from the workspace's current state. It runs from the constructor, on Loaded, on each
 * Changed event, and on a one-second background timer. The window remembers which mailbox it
 * reflects; switching mailbox clears the cached coverage, the rate samples and the run flag.
 * Closing stops the timer, unsubscribes from the workspace and cancels the lifetime token used by
 * its async calls.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelveNex.Providers;
using SelveNex.Workspace;
using Ixberex.Editor.Rendering;

namespace SelveNex.Shell;

/// <summary>
/// Window-local fetch progress.
/// </summary>
public partial class MailFetchWindow : Window
{
    /// <summary>
    /// Supplies the selected mailbox, fetch progress, coverage and commands; its Changed event
    /// drives redraws.
    /// </summary>
    readonly IRealMailboxWorkspace _source;
    /// <summary>
    /// Cancelled and disposed on close, so coverage refreshes and resume requests started here stop
    /// with the window.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    readonly DispatcherTimer _timer;
    /// <summary>
    /// Rolling set of at most six samples, added at least a second apart, from which message and
    /// byte rates are computed.
    /// </summary>
    readonly Queue<(DateTimeOffset At, long Saved, long Bytes)> _samples = new();
    /// <summary>
    /// Bound to ActiveFolders and updated in place by position rather than replaced.
    /// </summary>
    readonly ObservableCollection<FolderFetchState> _activeFolderRows = new();
    /// <summary>
    /// Id of the mailbox the shown fields belong to; null when none is selected.
    /// </summary>
    Guid? _mailbox;
    /// <summary>
    /// ConnectedAt of the connection the rate samples came from.
    /// </summary>
    DateTimeOffset? _connection;
    /// <summary>
    /// Last coverage object rendered, compared by reference so the grid is rebuilt only when the
    /// workspace supplies a different object.
    /// </summary>
    object? _coverage;
    /// <summary>
    /// Failure count from the previous redraw; only a rise above it expands the connection details.
    /// </summary>
    int _shownConnectionFailures;
    bool _closed;
    /// <summary>
    /// Stops a second coverage check from starting while one is in flight.
    /// </summary>
    bool _checking;
    /// <summary>
    /// Whether the workspace was retaining at the previous redraw, used to spot the end of a run.
    /// </summary>
    bool _wasRunning;

    internal MailFetchWindow(IRealMailboxWorkspace source)
    {
        _source = source;
        InitializeComponent();
        ExactPixelIcon.SetAsset(CaptionWarning, MailNativeWarningIcon.Source);
        WorkerLimit.Text = source.DownloadWorkerLimit.ToString();
        ActiveFolders.ItemsSource = _activeFolderRows;
        // Ticks keep the elapsed time and speed figures moving even when the workspace raises no
        // events.
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Present(),
            Dispatcher);
        source.Changed += SourceChanged;
        Loaded += (_, _) =>
        {
            Present();
            _ = CheckCoverageAsync();
        };
        // _closed is set first so that redraws and async continuations still pending skip the UI;
        // the token is cancelled before it is disposed.
        Closed += (_, _) =>
        {
            _closed = true;
            _timer.Stop();
            _source.Changed -= SourceChanged;
            _lifetime.Cancel();
            _lifetime.Dispose();
        };
        Present();
    }

    void SourceChanged(object? sender, EventArgs args)
    {
        if (!_closed)
        {
            Present();
        }
    }

    internal void Present()
    {
        if (_closed)
        {
            return;
        }

        var mailbox = _source.SelectedMailbox;
        // A change of mailbox, including to or from none, drops per-mailbox state so an old grid
        // or rate does not carry over.
        if (_mailbox != mailbox?.Id)
        {
            _mailbox = mailbox?.Id;
            _coverage = null;
            FolderGrid.ItemsSource = null;
            _samples.Clear();
            _wasRunning = false;
            WorkerLimit.Text = _source.DownloadWorkerLimit.ToString();
            CoverageNotice.Text = "Check coverage to verify this mailbox's saved originals and remaining work.";
        }
        MailboxName.Text = mailbox?.DisplayLabel ?? "Select a mailbox in the main window";
        var progress = _source.FetchProgress;
        // Progress that belongs to another mailbox is treated as no progress.
        if (progress?.MailboxId != _mailbox)
        {
            progress = null;
        }
        PresentCaption(progress);
        var folders = DisplayFolders(progress);
        ConnectionDetails.Text = progress?.ConnectionDetails
            ?? "Reconnect with this version to record connection attempts and failure categories. Earlier failures were not recorded.";
        var connectionFailures = progress?.ConnectionFailures ?? 0;
        ConnectionDetailsExpander.Header = connectionFailures > 0
            ? $"Connection details · {connectionFailures} failures"
            : "Connection details";
        // Expanding only on a rise keeps a collapse by the user until a new failure arrives.
        if (connectionFailures > _shownConnectionFailures)
        {
            ConnectionDetailsExpander.IsExpanded = true;
        }
        _shownConnectionFailures = connectionFailures;
        FolderActivitySummary.Text = progress is null
            ? "No folder workers to show yet."
            : $"{progress.ActiveWorkers} downloading · {progress.FoldersProcessed:N0} of {progress.FolderCount:N0} folders processed. All active workers are listed first; queued folders are in All folders below.";
        // Rows are replaced by position, extras appended and the tail trimmed: with 3 rows shown
        // and 2 folders now, the first two are compared or replaced and the third removed.
        for (var activeIndex = 0; activeIndex < folders.Count; activeIndex++)
        {
            if (activeIndex >= _activeFolderRows.Count)
            {
                _activeFolderRows.Add(folders[activeIndex]);
            }
            else if (_activeFolderRows[activeIndex] != folders[activeIndex])
            {
                _activeFolderRows[activeIndex] = folders[activeIndex];
            }
        }
        while (_activeFolderRows.Count > folders.Count)
        {
            _activeFolderRows.RemoveAt(_activeFolderRows.Count - 1);
        }
        // Resume needs a possible download that is not already retaining.
        ResumeButton.IsEnabled = _source.CanGetMail && !_source.IsRetaining;
        PauseButton.IsEnabled = _source.CanPauseGetMail;
        // The border uses DangerBrush unless there is no progress, or there are no failures, no
        // unavailable folders and the stop code is null or "paused".
        NoticeFrame.SetResourceReference(Border.BorderBrushProperty,
            progress is null || progress.Failed == 0
                && progress.Unavailable == 0
                && progress.StopCode is null or "paused"
                ? "BorderBrush" : "DangerBrush");

        if (progress is null)
        {
            Heading.Text = _source.IsRetaining
                ? "Preparing your download…"
                : "Get your mail";
            CurrentFolder.Text = "Waiting for folder progress";
            FolderCounts.Text = PassCounts.Text = Speed.Text = Workers.Text = Elapsed.Text = "";
            FolderProgress.IsIndeterminate = _source.IsRetaining;
            FolderProgress.Value = FoldersProgress.Value = 0;
            Notice.Text = _source.RetentionSummary;
        }
        else
        {
            Heading.Text = progress.Heading;
            CurrentFolder.Text = progress.Folder.Length > 0
                ? progress.Folder
                : "All planned folders processed";
            var elapsed = DateTimeOffset.UtcNow - progress.StartedAt;
            // Shows total hours, so 1 day 2 h 5 min 3 s reads 26:05:03; each part is clamped at
            // zero if StartedAt lies ahead of the clock.
            Elapsed.Text = $"Pass started {(int)Math.Max(0, elapsed.TotalHours):00}:{Math.Max(0, elapsed.Minutes):00}:{Math.Max(0, elapsed.Seconds):00} ago";
            // The bar is indeterminate only while running with an unknown folder total.
            FolderProgress.IsIndeterminate = progress.Running && !progress.FolderTotal.HasValue;
            FolderProgress.Value = progress.FolderPercent;
            FolderCounts.Text = progress.FolderTotal is { } total
                ? $"{progress.FolderProcessed:N0} / {total:N0} messages processed in this folder"
                : "Folder message total is still being discovered";
            PassCounts.Text = $"{progress.FoldersProcessed:N0} / {progress.FolderCount:N0} folders processed · {progress.Processed:N0} messages processed · {progress.Failed:N0} failed · {progress.Unavailable:N0} folders unavailable";
            // Example: 3 of 12 folders gives 25; zero folders gives 0 rather than dividing by
            // zero.
            FoldersProgress.Value = progress.FolderCount > 0
                ? 100.0 * progress.FoldersProcessed / progress.FolderCount
                : 0;
            Workers.Text = $"{progress.ActiveWorkers} active folder workers · {progress.Workers} accepted connections · {Environment.ProcessorCount} logical CPU processors";
            Notice.Text = progress.Notice;

            // Session counters count since connection, so samples from an earlier connection would
            // skew the rates.
            if (_connection != progress.ConnectedAt)
            {
                _connection = progress.ConnectedAt;
                _samples.Clear();
            }
            var now = DateTimeOffset.UtcNow;
            // Present runs more often than once a second, so a sample is only added when the last
            // one is at least a second old.
            if (_samples.Count == 0 || now - _samples.Last().At >= TimeSpan.FromSeconds(1))
            {
                _samples.Enqueue((now, progress.SessionSaved, progress.SessionBytes));
            }

            // Six samples span about five seconds.
            while (_samples.Count > 6)
            {
                _samples.Dequeue();
            }

            var first = _samples.Peek();
            var seconds = (now - first.At).TotalSeconds;
            // Rate is growth since the oldest sample over the time since it, and zero under one
            // second: 100 saved then, 150 now, 5 s apart gives 10 messages/s. Max(0, …) keeps a
            // falling counter from giving a negative rate.
            var messagesPerSecond = seconds >= 1
                ? Math.Max(0, progress.SessionSaved - first.Saved) / seconds
                : 0;
            var bytesPerSecond = seconds >= 1
                ? Math.Max(0, progress.SessionBytes - first.Bytes) / seconds
                : 0;
            Speed.Text = $"{progress.SessionSaved:N0} originals saved since connection · {progress.SessionBytes / 1048576.0:N1} MiB · {messagesPerSecond:N1} messages/s · {bytesPerSecond / 1048576.0:N2} MiB/s";
        }

        // Get Mail feedback overrides the notice, heading, caption and border set above.
        if (_source.GetMailFeedback is { } feedback)
        {
            Notice.Text = feedback.Text;
            Heading.Text = feedback.Reconnecting
                ? "Reconnecting your mailbox…"
                : feedback.Failed ? "Mail download could not restart" : "Resuming your download…";
            var title = feedback.Reconnecting
                ? "Get Mail · Reconnecting…"
                : feedback.Failed ? "Get Mail · Needs attention" : "Get Mail · Resuming…";
            if (CaptionText.Text != title)
            {
                CaptionText.Text = title;
                Title = title + " · SelveNex";
            }

            CaptionWarning.Visibility = feedback.Failed
                ? Visibility.Visible : Visibility.Collapsed;
            NoticeFrame.SetResourceReference(Border.BorderBrushProperty,
                feedback.Failed ? "DangerBrush" : "BorderBrush");
        }

        // A change from retaining to not retaining starts a coverage check on its own.
        if (_wasRunning && !_source.IsRetaining)
        {
            _ = CheckCoverageAsync();
        }
        _wasRunning = _source.IsRetaining;

        var coverage = _source.DownloadCoverage;
        // Nothing is redrawn when the coverage belongs to another mailbox or is the object already
        // shown.
        if (coverage?.MailboxId != _mailbox || ReferenceEquals(_coverage, coverage))
        {
            return;
        }

        _coverage = coverage;
        if (coverage is null)
        {
            return;
        }

        CoverageNotice.Text = $"{(coverage.AllComplete ? "All checked mail saved" : "Download coverage is not complete")} · Checked {coverage.CheckedAt.ToLocalTime():g} · {coverage.SavedOriginals:N0} saved · {coverage.RemainingMessages:N0} known remaining · {coverage.UnverifiedFolders:N0} folders unverified. + means the known count is incomplete.";
        // Status reads "Not selectable" for folders that cannot be opened, "Saved" for complete
        // ones, and the folder's own state otherwise.
        FolderGrid.ItemsSource = coverage.Folders.Select(folder => new MailDownloadCoverageRow(
            folder.Path,
            folder.KnownMessages,
            folder.SavedOriginals,
            folder.RemainingMessages,
            folder.HeadersComplete,
            !folder.CanOpen ? "Not selectable"
                : folder.IsComplete ? "Saved" : folder.State,
            folder.MembershipCheckedAt)).ToArray();
    }

    /// <summary>
    /// Stopped means not running with a stop code other than "paused"; failures or unavailable
    /// folders also raise the warning. Titles are tried in order, so a stop outranks a warning,
    /// which outranks pausing, running, finished and paused. Title is only set when the caption
    /// text changes.
    /// </summary>
    void PresentCaption(MailFetchProgress? progress)
    {
        var stopped = progress is not null && !progress.Running && progress.StopCode is not null and not "paused";
        var warning = stopped
            || progress is not null && (progress.Failed > 0 || progress.Unavailable > 0);
        var title = stopped ? "Get Mail · Interrupted"
            : warning ? "Get Mail · Needs attention"
            : progress?.Pausing == true ? "Get Mail · Pausing…"
            : progress?.Running == true ? "Get Mail"
            : progress?.Ended == true ? "Get Mail · Pass finished"
            : progress is not null ? "Get Mail · Paused" : "Get Mail";
        if (CaptionText.Text != title)
        {
            CaptionText.Text = title;
            Title = title + " · SelveNex";
        }
        CaptionWarning.Visibility = warning ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// With no per-folder list but a running pass on a named folder, a single row with index 0 is
    /// built from the pass totals. Rows are ordered Downloading, Needs retry, Paused, then the
    /// rest, each group by Index.
    /// </summary>
    internal static IReadOnlyList<FolderFetchState> DisplayFolders(MailFetchProgress? progress)
    {
        if (progress is null)
        {
            return Array.Empty<FolderFetchState>();
        }

        var folders = progress.Folders ?? Array.Empty<FolderFetchState>();
        if (folders.Count == 0 && progress.Running && progress.Folder.Length > 0)
        {
            folders = new[] {
                new FolderFetchState(0, progress.Folder, progress.FolderProcessed, progress.FolderTotal,
                    progress.Failed, progress.Pausing ? "Paused" : "Downloading") };
        }

        return folders.OrderBy(folder => folder.State == "Downloading" ? 0
                : folder.State == "Needs retry" ? 1 : folder.State == "Paused" ? 2 : 3)
            .ThenBy(folder => folder.Index).ToArray();
    }

    /// <summary>
    /// Returns at once if closed or already checking. After the refresh _coverage is cleared so
    /// Present renders the result even if the same object comes back. Cancellation is silent; other
    /// errors show a retry message; finally re-enables the button unless the window has closed.
    /// </summary>
    internal async Task CheckCoverageAsync()
    {
        if (_closed || _checking)
        {
            return;
        }

        _checking = true;
        CheckCoverageButton.IsEnabled = false;
        CoverageNotice.Text = "Checking local originals in every folder…";
        try
        {
            await _source.RefreshDownloadCoverageAsync(_lifetime.Token);
            _coverage = null;
            Present();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (!_closed)
            {
                CoverageNotice.Text = "Coverage check failed. Saved mail is preserved; check again to retry.";
            }
        }
        finally
        {
            _checking = false;
            if (!_closed)
            {
                CheckCoverageButton.IsEnabled = true;
            }
        }
    }

    async void CheckCoverage_Click(object sender, RoutedEventArgs args)
    {
        await CheckCoverageAsync();
    }

    async void Resume_Click(object sender, RoutedEventArgs args)
    {
        // Cancellation, which happens when the window closes, is swallowed.
        try
        {
            await _source.RetainMailboxAsync(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    void Pause_Click(object sender, RoutedEventArgs args)
    {
        _source.PauseRetention();
    }

    void WorkerLimit_Click(object sender, RoutedEventArgs args)
    {
        // Only whole numbers 1 to 64 are accepted; "0", "65" or text leave the limit unchanged and
        // show the range.
        if (!int.TryParse(WorkerLimit.Text, out var value) || value is < 1 or > 64)
        {
            WorkerLimitNotice.Text = "Enter a number from 1 to 64.";
            return;
        }

        _source.SetDownloadWorkerLimit(value);
        WorkerLimitNotice.Text = "Applied as workers finish folders; limited by accepted connections.";
    }

    void Close_Click(object sender, RoutedEventArgs args)
    {
        Close();
    }

    /// <summary>
    /// Keeps the window's minimum height large enough for the summary, fixed progress rows and
    /// actions, plus 32 and 12 more. It waits until those parts exist and have a measured height. A
    /// sum of 700.3 rounds up to 701 and is then raised to the 720 floor. MinHeight is only set
    /// when it moves by at least 1, so tiny changes do not re-trigger layout.
    /// </summary>
    void FitSummary_SizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (SummaryPanel is null || FetchActions is null || ProgressPanes is null
            || SummaryPanel.ActualHeight <= 0 || FetchActions.ActualHeight <= 0)
        {
            return;
        }

        var fixedProgressHeight = ProgressPanes.RowDefinitions[0].MinHeight
            + ProgressPanes.RowDefinitions[1].Height.Value + ProgressPanes.RowDefinitions[2].MinHeight;
        var required = Math.Ceiling(32 + 12 + SummaryPanel.ActualHeight
                + SummaryPanel.Margin.Top + SummaryPanel.Margin.Bottom + fixedProgressHeight
                + ProgressPanes.Margin.Top + ProgressPanes.Margin.Bottom
                + FetchActions.ActualHeight + FetchActions.Margin.Top + FetchActions.Margin.Bottom);
        required = Math.Max(720, required);
        if (Math.Abs(MinHeight - required) >= 1)
        {
            MinHeight = required;
        }
    }
}

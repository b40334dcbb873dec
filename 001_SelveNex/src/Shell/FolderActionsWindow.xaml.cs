/*
 * Runs a single whole-folder action as a two-step handshake with the folder command session. A
 * review or plan is prepared when the window loads and shown as a count, and it is acted on only
 * after Confirm. Deletes and empties use the session's removal queue when the session supports
 * one; every other case is planned and executed with progress reports. _busy keeps prepare,
 * refresh and confirm from overlapping, and _finished stops a second confirm. _closed, together
 * with the cancelled lifetime token, makes late results hand their work back to the session
 * instead of touching the closed window.
 */
using System.Windows;
using SelveNex.Providers;

namespace SelveNex.Shell;

/// <summary>
/// Reviews and runs one whole-folder action (mark all read or unread, delete all, empty folder)
/// over a folder command session. A removal the session can queue is reviewed with
/// PrepareRemovalAsync and confirmed with QueueRemovalAsync (Confirming, then Queued or
/// AdmissionFailed); any other action is planned with PrepareAsync and run with ExecuteAsync
/// (ProgressChanged, then Completed). A review or plan that is never confirmed is discarded on close.
/// </summary>
internal partial class FolderActionsWindow : Window
{
    readonly IFolderCommandSession _session;
    readonly MailMessageAction _action;
    /// <summary>
    /// Cancelled when the window closes, which stops any prepare, queue or execute still awaiting
    /// the session.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// _review is filled by the queued-removal path and _plan by the plan path; whichever is still
    /// held at close is handed back to the session.
    /// </summary>
    FolderRemovalReview? _review;
    FolderActionPlan? _plan;
    /// <summary>
    /// _finished is set once the action has been queued or executed, and from then on Confirm does
    /// nothing.
    /// </summary>
    bool _busy, _finished, _closed;

    internal FolderActionsWindow(IFolderCommandSession session, MailMessageAction action)
    {
        _session = session;
        _action = action;
        InitializeComponent();
        Heading.Text = ActionName(action) + " · " + session.Folder;
        Title = ActionName(action) + " · " + session.Address + " · SelveNex";
        ConfirmButton.Content = ActionName(action);
        // The review starts as soon as the window is shown; null asks for a fresh review rather
        // than a refresh.
        Loaded += async (_, _) => await PrepareAsync(null);
    }

    /// <summary>Prepares the instant local preview of a reviewed removal before it is confirmed.</summary>
    internal Func<FolderRemovalReview, Task>? PreparePreviewAsync { get; set; }

    /// <summary>Raised just before a reviewed removal is queued.</summary>
    internal event EventHandler<FolderRemovalReview>? Confirming;
    /// <summary>Raised when a confirmed removal could not be queued.</summary>
    internal event EventHandler<FolderRemovalReview>? AdmissionFailed;
    /// <summary>Raised once a confirmed removal is saved in the queue.</summary>
    internal event EventHandler<FolderRemovalAdmission>? Queued;
    internal event EventHandler<FolderActionProgress>? ProgressChanged;
    internal event EventHandler<FolderActionResult>? Completed;

    /// <summary>
    /// Only Delete and EmptyFolder can use the queue, and only when the session supports it;
    /// MarkRead, for example, always takes the plan path.
    /// </summary>
    bool UsesRemovalQueue => _session.SupportsQueuedRemoval &&
        _action is MailMessageAction.Delete or MailMessageAction.EmptyFolder;

    /// <summary>
    /// Also serves as the Confirm button's caption; an action not listed falls back to its enum
    /// name.
    /// </summary>
    static string ActionName(MailMessageAction action) => action switch
    {
        MailMessageAction.MarkRead => "Mark all as read",
        MailMessageAction.MarkUnread => "Mark all as unread",
        MailMessageAction.Delete => "Delete all",
        MailMessageAction.EmptyFolder => "Empty folder",
        _ => action.ToString()
    };

    /// <summary>
    /// The text for a folder action that stopped before every message changed, from the code it
    /// stopped with; the detail is shown only when there is no code.
    /// </summary>
    internal static string ResultNotice(string? stopCode, string? stopDetail) => stopCode switch
    {
        "folder_changed" or "identity_changed" => "The folder changed on the server while the action ran. Review the folder and try again.",
        "connection_changed" or "connect_required" => "The mailbox connection changed. Reconnect and try again; messages not reached are unchanged.",
        "folder_action_plan_invalid" => "The review expired. Open the action again to review the folder as it is now.",
        "unsupported_action" => "This mailbox cannot run this action on a whole folder.",
        null => stopDetail ?? "The action stopped before every message changed. Messages not reached are unchanged.",
        _ => "The action stopped before every message changed. Messages not reached are unchanged; try again."
    };

    /// <summary>
    /// previous is null on load and is set by Refresh; a refresh asks for a refreshed empty based
    /// on the old review, then discards the old review because the new one replaces it.
    /// </summary>
    async Task PrepareAsync(FolderRemovalReview? previous)
    {
        if (_busy || _closed) return;
        _busy = true;
        ConfirmButton.IsEnabled = false;
        RefreshButton.Visibility = Visibility.Collapsed;
        StatusText.Text = "Checking the folder…";
        try
        {
            if (UsesRemovalQueue)
            {
                var review = previous is null
                    ? await _session.PrepareRemovalAsync(_action, _lifetime.Token)
                    : await _session.PrepareRefreshedEmptyAsync(previous, _lifetime.Token);
                if (previous is not null) _session.DiscardRemovalReview(previous);
                // If the window closed during the await, Window_Closed has already run and cannot
                // see this review, so it is released here.
                if (_closed) { _session.DiscardRemovalReview(review); return; }
                _review = review;
                // The preview hook runs before the summary is written, so the caller's local
                // preview is prepared while the count is still pending.
                if (PreparePreviewAsync is { } preview) await preview(review);
                // With a Count of 1200, EmptyFolder, 30 incoming messages and an incomplete list,
                // this reads "1,200 messages in … will be permanently removed. 30 of them are
                // still arriving…", followed by the incomplete-list note; N0 follows the current
                // culture.
                Summary.Text = $"{review.Count:N0} messages in {review.Folder} will be " +
                    (_action == MailMessageAction.EmptyFolder ? "permanently removed." : "deleted.") +
                    (review.IncomingMovesPending ? $" {review.IncomingCount:N0} of them are still arriving from another folder." : "") +
                    (review.Complete ? "" : " The folder list is incomplete; messages not yet listed are not included.");
                RefreshButton.Visibility = review.CanRefreshDestination ? Visibility.Visible : Visibility.Collapsed;
                // A zero count leaves Confirm disabled, and the status line below then says there
                // is nothing to change.
                ConfirmButton.IsEnabled = review.Count > 0;
            }
            else
            {
                // Planning reports progress too, through the same ShowProgress that is used while
                // executing.
                var plan = await _session.PrepareAsync(_action, new Progress<FolderActionProgress>(ShowProgress), _lifetime.Token);
                if (_closed) { _session.Discard(plan); return; }
                _plan = plan;
                Summary.Text = $"{plan.Count:N0} messages in {plan.Folder} will change.";
                ConfirmButton.IsEnabled = plan.Count > 0;
            }
            StatusText.Text = ConfirmButton.IsEnabled ? "" : "There is nothing to change in this folder.";
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // A closed window gets no text. An unsupported action, shown by the provider code or
            // NotSupportedException, gets its own message; anything else gets a generic retry
            // message.
            if (!_closed) StatusText.Text = error is ProviderMailboxException { Code: "unsupported_action" } or NotSupportedException
                ? "This mailbox cannot run this action on a whole folder."
                : "The folder could not be reviewed. Nothing was changed; try again.";
        }
        finally { _busy = false; }
    }

    void ShowProgress(FolderActionProgress progress)
    {
        if (_closed) return;
        Progress.Visibility = Visibility.Visible;
        // The bar gets a fraction: 250 of 1000 gives 0.25; a Total of zero or less shows 0 instead
        // of dividing by zero.
        Progress.Value = progress.Total <= 0 ? 0 : (double)progress.Completed / progress.Total;
        StatusText.Text = $"{progress.Stage} · {progress.Completed:N0} / {progress.Total:N0}";
        // Progress<T> is created on the UI thread, so reports are posted back to it and the
        // controls can be set here; listeners receive every report as well.
        ProgressChanged?.Invoke(this, progress);
    }

    async void Confirm_Click(object sender, RoutedEventArgs args)
    {
        if (_busy || _closed || _finished) return;
        _busy = true;
        ConfirmButton.IsEnabled = false;
        RefreshButton.Visibility = Visibility.Collapsed;
        try
        {
            if (_review is { } review)
            {
                // Confirming is raised before the queue call. If queuing throws, AdmissionFailed
                // is raised with the same review, and the exception goes on to the outer catch for
                // the status text.
                Confirming?.Invoke(this, review);
                StatusText.Text = "Saving the change…";
                FolderRemovalAdmission admission;
                try { admission = await _session.QueueRemovalAsync(review, _lifetime.Token); }
                catch
                {
                    AdmissionFailed?.Invoke(this, review);
                    throw;
                }
                // Clearing _review before Close keeps Window_Closed from discarding a review the
                // session has now queued.
                _review = null;
                _finished = true;
                Queued?.Invoke(this, admission);
                if (!_closed) Close();
            }
            else if (_plan is { } plan)
            {
                // The plan is taken out of _plan before it executes, so a close during execution
                // does not discard a plan the session is running; once taken, Confirm has nothing
                // left to run.
                _plan = null;
                StatusText.Text = "Working…";
                var result = await _session.ExecuteAsync(plan, new Progress<FolderActionProgress>(ShowProgress), _lifetime.Token);
                _finished = true;
                Completed?.Invoke(this, result);
                // Completed is raised even if the window closed during execution, so owners still
                // learn the result.
                if (_closed) return;
                if (result.Succeeded) Close();
                else
                {
                    // A partial run, say 40 of 100 stopped with folder_changed, shows the counts
                    // followed by the folder-changed notice; the window stays open with Cancel
                    // relabelled Close.
                    StatusText.Text = $"{result.Completed:N0} of {result.Total:N0} messages changed. " + ResultNotice(result.StopCode, result.StopDetail);
                    CancelButton.Content = "Close";
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (!_closed)
            {
                // A provider error's code picks the notice; any other error has no code, so the
                // fallback detail passed here is shown.
                StatusText.Text = ResultNotice((error as ProviderMailboxException)?.Code, "The change could not be saved. Nothing was changed; try again.");
                CancelButton.Content = "Close";
            }
        }
        finally { _busy = false; }
    }

    async void Refresh_Click(object sender, RoutedEventArgs args)
    {
        // Refresh acts only on a review, and PrepareAsync ignores it while another step is busy.
        if (_review is { } review) await PrepareAsync(review);
    }

    void Cancel_Click(object sender, RoutedEventArgs args) => Close();

    void Window_Closed(object? sender, EventArgs args)
    {
        _closed = true;
        // Cancelling first ends pending awaits with OperationCanceledException, which the handlers
        // swallow.
        _lifetime.Cancel();
        // Work that was reviewed but never confirmed is released.
        if (_review is { } review) { _review = null; _session.DiscardRemovalReview(review); }
        if (_plan is { } plan) { _plan = null; _session.Discard(plan); }
    }
}

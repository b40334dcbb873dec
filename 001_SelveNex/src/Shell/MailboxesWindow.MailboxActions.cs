/*
 * Runs the mailbox-level actions of the mailbox window: Get Mail passes over a whole mailbox or
 * one folder, paged folder coverage, the main-mailbox preference and order window, mailbox
 * removal, and docking or detaching the search panel. A 200 ms background timer merges refresh
 * requests into single refreshes. These requests come from button handlers and from manager
 * events. A generation counter drops stale preference reads. The flags _updating, _updatingMain
 * and _savingMain keep programmatic control changes from re-entering their handlers. Initialize
 * methods subscribe to manager events and the matching Close methods unsubscribe and close child
 * windows. After each await, results are dropped if the window has closed or the selection has
 * changed.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SelveNex.ArchiveUpload;
using SelveNex.Intelligence;
using SelveNex.Providers;
using SelveNex.Workspace;

namespace SelveNex.Shell;
public partial class MailboxesWindow {
internal event EventHandler? ConnectedAndReturning;
/// <summary>
/// The state is chosen in order: running (split by pausing), then Cancelled, then Ended, else
/// paused. Saved and failed add the in-progress pass, if any, to the job totals. For example,
/// job.Retained 100 plus CurrentPass.Retained 5 shows 105.
/// </summary>
internal static string DescribeMailboxRetention(SelveNex.Providers.MailboxRetentionProgress progress, bool running, bool pausing) { var job = progress.Job; string state = running ? pausing ? "Pausing Get Mail" : "Getting mail" : job.Cancelled ? "Get Mail ended early" : job.Ended ? "Get Mail pass finished" : "Get Mail paused"; long saved = job.Retained + (progress.CurrentPass?.Retained ?? 0), failed = job.Failed + (progress.CurrentPass?.Failed ?? 0); return $"{state} · {job.NextIndex}/{job.FolderCount} folders checked · {saved:N0} originals retained · {failed:N0} failed · {job.Unavailable} unavailable · {job.Excluded} not selectable · {job.Changed} changed. Not a live completeness guarantee."; }
private async void RetainMailbox_Click(object sender, RoutedEventArgs args)
{
    // The selection is captured once so that later checks can tell whether the user moved to
    // another mailbox while the call was pending.
    var box = Selected; if (box is null) return;
    RetainMailboxButton.IsEnabled = false; RetainFolderButton.IsEnabled = false;
    // The stored status is read first so the first flag is true only when the previous job reports
    // Ended. The buttons stay disabled here, and the queued refresh redraws the retention state.
    try { var progress = await _manager.MailboxRetentionStatusAsync(box, _lifetime.Token); var status = progress?.Job; await _manager.RetainMailboxAsync(box, status?.Ended == true, false); }
    catch (OperationCanceledException) { }
    catch (Exception ex) { if (!_closed && Selected == box) Status.Text = SafeMessage(ex); }
    finally { QueueRetentionRefresh(); }
}
private async void EndMailboxPass_Click(object sender, RoutedEventArgs args)
{
    var box = Selected; if (box is null) return;
    try
    {
        // Errors are shown only while the window is open and the same mailbox is still selected.
        // Cancellation is silent.
        await _manager.EndMailboxPassAsync(box);
    }
    catch (OperationCanceledException) { }
    catch (Exception ex) { if (!_closed && Selected == box) Status.Text = SafeMessage(ex); }
    finally { QueueRetentionRefresh(); }
}

private async void MailboxCoverage_Click(object sender, RoutedEventArgs args) => await ShowMailboxCoverageAsync(next: false);
private async void NextCoverage_Click(object sender, RoutedEventArgs args) => await ShowMailboxCoverageAsync(next: true);
/// <summary>
/// Pages through the folders of the current mailbox job. _coverageRun and _coverageNext remember
/// the job id and the next offset. For example, with 120 folders and pages of 50, the first call
/// shows 1–50. Next then shows 51–100 and then 101–120. After that the Next button is hidden
/// because _coverageNext reached FolderCount.
/// </summary>
private async Task ShowMailboxCoverageAsync(bool next)
{
    var box = Selected; if (box is null) return;
    try
    {
        var progress = await _manager.MailboxRetentionStatusAsync(box, _lifetime.Token);
        if (progress is null) return;
        // Next continues only when the job id still matches. A new job, or a plain coverage click,
        // restarts at entry 0.
        int start = next && _coverageRun == progress.Job.Id ? _coverageNext : 0;
        var page = await _manager.MailboxCoverageAsync(box, progress.Job.Id, start, _lifetime.Token);
        if (_closed || Selected != box) return;
        _coverageRun = progress.Job.Id; _coverageNext = start + page.Count;
        // The +1 makes the shown range 1-based, and an empty page shows start–start. Pending
        // folders read differently once the job was cancelled. Any state not listed falls back to
        // "could not be scanned".
        RetentionDetails.Text = $"Folder snapshot {progress.Job.StartedAt.ToLocalTime():g} · {progress.Job.Adopted} unfinished folder passes resumed. Entries {start + (page.Count > 0 ? 1 : 0)}–{_coverageNext} of {progress.Job.FolderCount}.\n" + string.Join("\n", page.Select(f => f.Folder + ": " + (f.State switch { "pending" when !progress.Job.Cancelled => "Pending / in progress", "pending" => "Not reached; mailbox pass ended", "retained" => $"Pass finished; {f.Retained:N0} retained, {f.Failed:N0} failed", "excluded" => "Not selectable; not scanned", "identity_changed" => "Folder identity changed; new pass needed", "cancelled" => $"Pass ended early; {f.Retained:N0} retained, {f.Failed:N0} failed", "folder_missing" => "Folder unavailable on server", _ => "Folder could not be scanned" }) + (f.SourceChanged ? " · Source changed" : "")));
        RetentionDetails.Visibility = Visibility.Visible; NextCoverageButton.Visibility = _coverageNext < progress.Job.FolderCount ? Visibility.Visible : Visibility.Collapsed;
    }
    catch (OperationCanceledException) { }
    catch { if (!_closed && Selected == box) Status.Text = "Folder coverage changed or is unavailable. Reopen Folder coverage to refresh."; }
}

private void InitializeMailboxPresentation() => _manager.PresentationChanged += PresentationChanged;
/// <summary>
/// The handler posts through the dispatcher and checks _closed again when the post runs, because
/// the window can close between posting and running.
/// </summary>
private void PresentationChanged(object? sender, EventArgs args) { if (!_closed) Dispatcher.BeginInvoke(new Action(async () => { if (!_closed) await RefreshMailboxPresentationAsync(refreshOrder: true); })); }
internal async Task RefreshMailboxPresentationAsync(bool refreshOrder = false)
{
    // Each call takes a new generation, and only the newest call may apply results. For example,
    // if calls 5 and 6 overlap and 5 finishes last, it returns because the counter is already 6.
    // The counter wraps on overflow instead of throwing.
    int generation = unchecked(++_presentationGeneration);
    try
    {
        var preferences = await _manager.MailboxPresentationAsync(_lifetime.Token);
        // The mailbox list is reloaded only when the order may have changed. Otherwise only the
        // preferences are read.
        var mailboxes = refreshOrder ? await _manager.MailboxesAsync(_lifetime.Token) : null;
        if (_closed || generation != _presentationGeneration) return;
        _presentation = preferences;
        if (mailboxes is not null)
        {
            var selected = Selected?.Id;
            // _updating stays raised while ItemsSource and SelectedItem are replaced. The finally
            // resets it even if an assignment throws.
            _updating = true;
            try
            {
                MailboxPicker.ItemsSource = mailboxes;
                // Keeps the previously selected mailbox by Id. If that mailbox is gone, the first
                // item is selected, or nothing when the list is empty.
                MailboxPicker.SelectedItem = mailboxes.FirstOrDefault(x => x.Id == selected) ?? mailboxes.FirstOrDefault();
            }
            finally { _updating = false; }
        }
        MailboxPresentationStatus.Text = "Main opens at startup. Replies and forwards keep the message’s mailbox.";
        MailboxPresentationStatus.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
    }
    catch (OperationCanceledException) { }
    catch
    {
        if (!_closed && generation == _presentationGeneration)
        {
            // Clearing _presentation makes UpdateMainMailboxControl disable the checkbox, so no
            // save can run on unknown preferences.
            _presentation = null;
            MailboxPresentationStatus.Text = "Mailbox preferences could not be read. Your mail remains available.";
            MailboxPresentationStatus.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        }
    }
    finally { if (!_closed && generation == _presentationGeneration) UpdateMainMailboxControl(); }
}
private void UpdateMainMailboxControl()
{
    _updatingMain = true;
    // While a save is running, the checkbox keeps the user's click instead of snapping back to the
    // stored value.
    try { if (!_savingMain) MainMailboxCheckBox.IsChecked = Selected is not null && _presentation?.MainMailboxId is { } main && main == Selected.Id; }
    finally { _updatingMain = false; }
    MainMailboxCheckBox.IsEnabled = !_savingMain && Selected is not null && _presentation is not null;
    MailboxOrderButton.IsEnabled = !_savingMain && MailboxPicker.Items.Count > 0;
}
private async void MainMailbox_Changed(object sender, RoutedEventArgs args)
{
    if (_updatingMain || _savingMain || _closed || Selected is not { } box || _presentation is not { } current) return;
    // Checked makes this box main. Unchecking the current main clears it. Otherwise the stored
    // main is kept. For example, if A is main and the user unchecks B, A stays main.
    Guid? main = MainMailboxCheckBox.IsChecked == true ? box.Id : current.MainMailboxId == box.Id ? null : current.MainMailboxId;
    string? failure = null;
    // Raising _savingMain before the await disables the checkbox and the order button until the
    // save ends.
    _savingMain = true; UpdateMainMailboxControl();
    // The order is passed back unchanged. After success or failure the preferences are reloaded,
    // and a failure message is written after that reload so the reload's neutral text does not
    // hide it.
    try { await _manager.SaveMailboxPresentationAsync(current, current.MailboxOrder, main, _lifetime.Token); }
    catch (OperationCanceledException) { }
    catch { failure = "Mailbox preferences changed or could not be saved. Review the current selection and try again."; }
    finally { _savingMain = false; if (!_closed) { await RefreshMailboxPresentationAsync(refreshOrder: true); if (!_closed && failure is not null) { MailboxPresentationStatus.Text = failure; MailboxPresentationStatus.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush"); } } }
}
private void MailboxOrder_Click(object sender, RoutedEventArgs args)
{
    // Only one order window is kept. A second click brings the existing window forward.
    if (_orderWindow is not null) { _orderWindow.Activate(); return; }
    var window = new MailboxOrderWindow(_manager, Selected?.Id) { Owner = this }; _orderWindow = window;
    // The Closed handler clears the field only if it still refers to this instance.
    window.Closed += (_, _) => { if (_orderWindow == window) _orderWindow = null; }; window.Show();
}
private void CloseMailboxPresentation() { _manager.PresentationChanged -= PresentationChanged; _orderWindow?.Close(); _orderWindow = null; }

/// <summary>
/// This delegate must be assigned before a removal runs, because RemoveAndRefreshAsync calls it
/// with the null-forgiving operator.
/// </summary>
internal Func<ProviderMailbox, CancellationToken, Task>? RemoveMailboxOperation { get; set; }
private void UpdateRemovalAvailability()
{
    if (RemoveMailboxButton is null) return;
    // Removal is allowed only when the window is open, no removal or connect is in progress, a
    // mailbox is selected, and the connection panel is hidden.
    RemoveMailboxButton.IsEnabled = !_closed && !_removalActive && _connect is null && Selected is not null && ConnectionPanel.Visibility != Visibility.Visible;
}
private void SetRemovalActive(bool active)
{
    _removalActive = active;
    // The main panels are disabled for the whole removal so the user cannot act on a mailbox that
    // is being removed.
    foreach (var element in new UIElement[] { MailboxToolbar, ConnectionPanel, DatabaseArchiveCard, Folders, Messages, MailboxFooter }) element.IsEnabled = !active;
    UpdateRemovalAvailability();
}
internal RemoveMailboxWindow? CreateRemovalWindowForSelected()
{
    // Returns null when removal is not allowed. An already open removal window is returned instead
    // of creating a second one.
    if (_closed || _removalActive || _connect is not null || Selected is not { } selected) return null;
    if (_removeWindow is not null) return _removeWindow;
    var window = new RemoveMailboxWindow(selected, RemoveAndRefreshAsync); _removeWindow = window;
    window.Closed += (_, _) => { if (_removeWindow == window) _removeWindow = null; };
    return window;
}
private void RemoveMailbox_Click(object sender, RoutedEventArgs args)
{
    if (_removeWindow is not null) { _removeWindow.Activate(); return; }
    var window = CreateRemovalWindowForSelected();
    if (window is null) return;
    window.Owner = this;
    window.Show();
}
private async Task RemoveAndRefreshAsync(ProviderMailbox box, CancellationToken token)
{
    // A second removal while one is running is refused with the removal_busy code.
    if (_removalActive) throw new ProviderMailboxException("removal_busy", null);
    SetRemovalActive(true); bool completed = false;
    // Any exception from the operation still passes through the finally block, which reloads the
    // list, and then it reaches the caller. The success message is shown only when completed was
    // set.
    try { _removalTask = RemoveMailboxOperation!(box, token); await _removalTask; completed = true; }
    finally
    {
        if (!_closed)
        {
            try
            {
                // The list is reloaded whether removal succeeded or failed, so the view matches
                // what was actually removed.
                await LoadMailboxesAsync(null);
                if (!_closed && completed)
                {
                    Status.Text = box.Address + " removed from this PC. Server mail and downloaded originals are kept; use Search mail for retained messages.";
                    SetConnectionFeedback("Mailbox removed", Status.Text, "SuccessBrush");
                }
            }
            catch { if (!_closed) SetConnectionFeedback(completed ? "Mailbox removed · View refresh needed" : "Check mailbox settings", "Close and reopen Manage mailboxes to refresh the connection list. Server mail and retained originals are kept.", "WarningBrush"); }
            finally
            {
                if (!_closed)
                {
                    // The panels are enabled again only after the reload attempt, and only if the
                    // window is still open.
                    SetRemovalActive(false);
                    UpdateRemovalAvailability();
                }
            }
        }
    }
}
private void CloseRemovalWindow() { _removeWindow?.Close(); _removeWindow = null; }
/// <summary>
/// When a database archive is configured, removal goes through it. Otherwise it goes straight to
/// the manager.
/// </summary>
private Task RemoveMailboxCoreAsync(ProviderMailbox mailbox, CancellationToken token) { var archive = _databaseArchive; return archive is not null && archive.IsConfigured ? archive.RemoveMailboxAsync(mailbox, token) : _manager.RemoveMailboxAsync(mailbox, token); }

private void InitializeRetention()
{
    // The timer runs at Background priority. QueueRetentionRefresh starts it only when it is
    // stopped, so many requests within 200 ms collapse into one tick.
    _retentionTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
    _retentionTimer.Tick += RetentionTick;
    _manager.RetentionChanged += Retention_Changed;
    _manager.LocalHeadersChanged += FolderInventory_Changed;
    _manager.ConnectionsChanged += FolderInventory_Changed;
}
private void Retention_Changed(object? sender, EventArgs args) => FolderInventory_Changed(sender, args);
private void QueueRetentionRefresh() { if (!_closed && _retentionTimer is { IsEnabled: false }) _retentionTimer.Start(); }
private async void RetentionTick(object? sender, EventArgs args)
{
    // Stopping the timer makes each start produce a single tick. A tick that arrives during a
    // refresh requeues itself instead of overlapping.
    _retentionTimer?.Stop(); if (_closed) return;
    if (_retentionRefreshing) { QueueRetentionRefresh(); return; }
    _retentionRefreshing = true;
    try
    {
        // Folder counts, folder retention and mailbox retention are refreshed one after another,
        // never in parallel.
        await RefreshFolderCountsAsync(); await RefreshRetentionAsync(); await RefreshMailboxRetentionAsync();
        if (!_closed && Selected is { } box)
        {
            // A pending folder-removal status is shown. When it clears, "Folder changes
            // synchronized." replaces the status text only if that text is still the one last
            // shown for the same mailbox.
            string? removal = _manager.FolderRemovalStatus(box);
            if (!string.IsNullOrWhiteSpace(removal)) Status.Text = removal;
            else if (_shownFolderRemovalOwner == box.Id && _shownFolderRemovalStatus is not null && Status.Text == _shownFolderRemovalStatus) Status.Text = "Folder changes synchronized.";
            _shownFolderRemovalStatus = removal; _shownFolderRemovalOwner = box.Id;
        }
    }
    catch (OperationCanceledException) { }
    catch { if (!_closed) RetentionSummary.Text = "Local retention status unavailable. Existing originals are preserved."; }
    finally { _retentionRefreshing = false; }
}
private async Task RefreshRetentionAsync()
{
    // The previously shown job is kept so the details panel can be collapsed only when the job
    // really changed.
    var box = Selected; var folder = SelectedFolder; var priorShown = _shownRetention;
    RetainFolderButton.IsEnabled = false; RetentionIssuesButton.IsEnabled = false; _shownRetention = null;
    string? active = box is null ? null : _manager.RetainingFolder(box);
    if (box is null) PauseRetentionButton.IsEnabled = false;
    if (box is null || folder is not { CanOpen: true })
    {
        RetentionSummary.Text = active is null ? "Local archive · Select a folder." : "Getting mail from " + active + ". Switching folders does not stop Get Mail.";
        return;
    }
    var job = await _manager.RetentionStatusAsync(box, folder.Path, _lifetime.Token);
    // If the window closed or the selection changed during the read, the result is dropped and
    // another refresh is queued.
    if (_closed || Selected != box || SelectedFolder?.Path != folder.Path) { QueueRetentionRefresh(); return; }
    _shownRetention = job;
    // Details collapse when the job id or failed count differs, unless a coverage listing is open.
    if (_coverageRun is null && (job?.Id != priorShown?.Id || job?.Failed != priorShown?.Failed)) RetentionDetails.Visibility = Visibility.Collapsed;
    // An unfinished job that needs no new pass offers Resume. Otherwise the button offers a fresh
    // pass.
    RetainFolderButton.Content = job is { Finished: false, NeedsNewPass: false } ? "Resume folder mail" : "Get folder mail";
    RetentionIssuesButton.IsEnabled = job?.Failed > 0;
    RetentionSummary.Text = DescribeRetention(job, active, folder.Path, box is not null && _manager.RetentionPausing(box));
}
internal static string DescribeRetention(SelveNex.Providers.FolderRetention? job, string? active, string folder, bool pausing)
{
    // Another folder being retained in this mailbox takes precedence over this folder's stored
    // job.
    if (active is not null && active != folder) return "Getting mail from " + active + ". One folder per mailbox at a time; switching views does not pause it.";
    if (job is null) return "Local archive · Get folder mail saves complete originals when requested. No EmailDB upload.";
    // The order is: active (pausing or saving), identity changed, finished, stopped on
    // folder_changed, then paused.
    string state = active is not null ? (pausing ? "Pausing after the current original" : "Saving to local archive") : job.NeedsNewPass ? "Folder identity changed; Get folder mail again" : job.Finished ? "Pass finished" : job.StopCode == "folder_changed" ? "Folder changed during a page; resume to retry" : "Paused; reconnect if needed and resume";
    string source = job.Cursor?.SourceChanged == true ? " Folder changed during this pass." : "", gaps = job.Failed > 0 ? " Gaps remain; inspect Failed items." : "";
    return $"{state} · {job.Retained:N0} retained / {job.Discovered:N0} discovered · {job.Failed:N0} failed.{gaps}{source} Not a live or whole-mailbox completeness guarantee.";
}
private async void RetainFolder_Click(object sender, RoutedEventArgs args)
{
    var box = Selected; var folder = SelectedFolder; if (box is null || folder is not { CanOpen: true }) return;
    RetainFolderButton.IsEnabled = false;
    // The restart flag is true when the last pass finished or the folder needs a new pass.
    // Otherwise the pass resumes.
    try { var status = await _manager.RetentionStatusAsync(box, folder.Path, _lifetime.Token); await _manager.RetainFolderAsync(box, folder.Path, status is { Finished: true } || status is { NeedsNewPass: true }); }
    catch (OperationCanceledException) { }
    catch (Exception ex) { if (!_closed && Selected == box && SelectedFolder?.Path == folder.Path) Status.Text = SafeMessage(ex); }
    finally { QueueRetentionRefresh(); }
}
/// <summary>
/// Pausing only signals the manager. The queued refresh then shows the pausing state.
/// </summary>
private void PauseRetention_Click(object sender, RoutedEventArgs args) { if (Selected is { } box) { _manager.PauseRetention(box); QueueRetentionRefresh(); } }
private async void RetentionIssues_Click(object sender, RoutedEventArgs args)
{
    // Clearing _coverageRun ends the coverage paging, so the next coverage open starts at entry 0.
    _coverageRun = null; NextCoverageButton.Visibility = Visibility.Collapsed;
    var box = Selected; var job = _shownRetention; if (box is null || job is null) return;
    try
    {
        var rows = await _manager.RetentionFailuresAsync(box, job, _lifetime.Token);
        // The failure list is dropped if the user moved to another mailbox or folder while it
        // loaded.
        if (_closed || Selected != box || SelectedFolder?.Path != job.Folder) return;
        // The header shows the total failed count and how many rows were returned. Each reason
        // code maps to a message, and unknown codes fall back to the verification message.
        RetentionDetails.Text = $"{job.Failed:N0} failed items in this pass; showing the first {rows.Count}. Start another pass to retry; retained originals are reused.\n" + string.Join("\n", rows.Select(f => $"UID {f.Uid}: " + f.Reason switch { "unsupported_size" => "Original is empty or exceeds the 32 MiB limit.", "original_missing" => "Original no longer available on the server.", "source_unavailable" => "Server could not supply this message's data. Other messages can still download. Retry another pass later.", _ => "Original length or identity could not be verified." }));
        RetentionDetails.Visibility = Visibility.Visible;
    }
    catch (OperationCanceledException) { }
    catch { if (!_closed) Status.Text = "Could not read the saved failure list. Originals are unchanged."; }
}
private void CloseRetention()
{
    // These unsubscriptions mirror InitializeRetention, so the manager no longer calls into a
    // closed window.
    _manager.RetentionChanged -= Retention_Changed; _manager.LocalHeadersChanged -= FolderInventory_Changed; _manager.ConnectionsChanged -= FolderInventory_Changed;
    if (_retentionTimer is not null) { _retentionTimer.Stop(); _retentionTimer.Tick -= RetentionTick; }
}
internal MailSearchPanel? SearchPanel => _searchPanel;
private async void SearchRetained_Click(object sender, RoutedEventArgs e) { try { await OpenSearchAsync(null, null, null); } catch { Status.Text = "Search could not open. Existing retained mail is unchanged."; } }
private void SearchSettings_Click(object sender, RoutedEventArgs e) { if (Selected is not { } box) return; new MailSearchSettingsWindow(_manager, box) { Owner = this }.ShowDialog(); }
/// <summary>
/// Moves the panel from its window back into the dock. The window's content is cleared before Close
/// so the panel can be given to SearchDockHost. The field is nulled first so the Closed handler
/// finds no match.
/// </summary>
internal void DockSearch()
{
    if (_searchPanel is null) return;
    if (_searchWindow is { } window) { _searchWindow = null; window.SearchHost.Content = null; window.Close(); }
    SearchDockHost.Content = _searchPanel;
    SearchDockHost.Visibility = SearchDivider.Visibility = Visibility.Visible;
    // The divider gets 6 pixels and the search row gets a 2-star share of the remaining height.
    SearchDividerRow.Height = new GridLength(6);
    SearchDockRow.Height = new GridLength(2, GridUnitType.Star);
    _searchPanel.SetDetached(false, "mailbox browser");
}
internal MailSearchWindow? PrepareDetachedSearch()
{
    if (_searchPanel is null) return null;
    // An already detached window is returned as is.
    if (_searchWindow is not null) return _searchWindow;
    CollapseSearchDock();
    var window = new MailSearchWindow(); _searchWindow = window;
    window.SearchHost.Content = _searchPanel; _searchPanel.SetDetached(true, "mailbox browser");
    // On close, the host content is released so the panel can be docked again, and the field is
    // cleared only if it still refers to this window.
    window.Closed += (_, _) => { window.SearchHost.Content = null; if (_searchWindow == window) _searchWindow = null; };
    return window;
}
/// <summary>
/// Toggles between docked and detached. An existing window means the panel is detached, so it is
/// docked back.
/// </summary>
private void ToggleSearchDock() { if (_searchWindow is not null) { DockSearch(); return; } var window = PrepareDetachedSearch(); if (window is null) return; window.Owner = this; window.Show(); window.Activate(); }
private void CollapseSearchDock() { SearchDockHost.Content = null; SearchDockHost.Visibility = SearchDivider.Visibility = Visibility.Collapsed; SearchDockRow.Height = SearchDividerRow.Height = new GridLength(0); }
private void HideSearch() { if (_searchWindow is { } window) { _searchWindow = null; window.SearchHost.Content = null; window.Close(); } CollapseSearchDock(); }
/// <summary>
/// The panel is unhosted from both places before it is disposed.
/// </summary>
private void CloseSearch() { HideSearch(); _searchPanel?.Dispose(); _searchPanel = null; }
private async void OpenSearchResult(Guid mailboxId, SelveNex.Intelligence.RetainedSearchHit hit)
{
    try
    {
        var session = await _manager.CreateSearchMessageSessionAsync(mailboxId, hit, _lifetime.Token);
        // The message window is not opened if the lifetime was cancelled while the session was
        // being created.
        _lifetime.Token.ThrowIfCancellationRequested();
        var shell = Owner as MailWindow;
        // Automatic external images follow the owner MailWindow's layout setting, and are off when
        // the owner is not a MailWindow.
        new MailMessageWindow(session, shell?.WorkspacePage.Layout.LoadExternalImagesAutomatically == true, null, null, null)
        { Owner = Owner ?? this }.Show();
    }
    catch (OperationCanceledException) { }
    catch { if (!_lifetime.IsCancellationRequested) Status.Text = "The search result could not open. Saved mail is preserved; try opening it again."; }
}
}

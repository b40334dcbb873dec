using SelveNex.Providers;
using SelveNex.Shell;
using MailKit;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Ixberex.Documents;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SelveNex.Workspace;

public partial class MailWorkspacePage
{
    private void UpdateFolderEmptyPresentation()
    {
        if (_real == null) return;
        var coverage = _real.SelectedFolderCoverage;
        // Coverage belongs to whichever folder it was measured for; if that is not the folder now
        // shown, it is ignored rather than reported against the wrong folder.
        if (coverage?.Path != _real.FolderPath) coverage = null;
        // The loading state is dropped once coverage shows a fully checked folder with zero
        // expected messages and no issue, so a folder confirmed empty never stays in a spinner
        // just because a load is running elsewhere.
        var loading = !(coverage?.HeadersComplete == true &&
                        coverage.ExpectedMessages == 0 && coverage.Issue == null) &&
            (_real.IsLoading || (coverage?.IsLoading ?? false));
        var view = MailFolderEmptyPresentation.Describe(_real.Mailboxes.Count > 0,
            _real.IsConnected, loading, coverage?.ExpectedMessages,
            coverage?.HeadersComplete ?? false, coverage?.VerifiedAt,
            coverage?.Issue);
        var removal = _real.SelectedFolderRemoval;
        var removalSelected = !_real.IsEmptyFolderPreviewPending &&
            _real.Messages.Count > 0 && removal is { Action: MailMessageAction.EmptyFolder,
                SyncState: FolderRemovalSyncState.NeedsAttention } &&
            removal.MailboxId == _real.SelectedMailbox?.Id && removal.Folder == _real.FolderPath &&
            MailFolderPresentation.LooksLikeDeletedFolder(removal.Folder);
        ListedTrashNotice.Visibility = removalSelected ? Visibility.Visible : Visibility.Collapsed;
        if (removalSelected)
        {
            // With pagination the message list may hold only one page, so the larger of the local
            // header count and the listed count is shown. For example, 200 listed with 1,450 local
            // headers reads "1,450 messages are listed".
            var listed = _real.PaginationEnabled && coverage != null
                ? Math.Max(coverage.LocalHeaders, _real.Messages.Count) : _real.Messages.Count;
            var count = listed == 1 ? "1 message is listed" : $"{listed:N0} messages are listed";
            SetLiveText(ListedTrashNoticeText, count + " in " + (coverage?.Name ?? removal.Folder) +
                ". An earlier Empty Folder request still needs verification.");
        }
        // A recorded removal for this exact mailbox and folder replaces the generic empty
        // description when nothing is listed. A request with incoming messages is shown as still
        // needing a check rather than as removed.
        if (_real.Messages.Count == 0 && removal is { Count: > 0 } &&
            removal.MailboxId == _real.SelectedMailbox?.Id && removal.Folder == _real.FolderPath)
        {
            view = removal.IncomingCount > 0
                ? new MailFolderEmptyPresentation("Empty Folder requested", removal.Notice,
                    "Check folder", false,
                    removal.SyncState == FolderRemovalSyncState.NeedsAttention)
                : MailFolderEmptyPresentation.Removed(removal.Count, removal.Complete,
                    removal.SyncState == FolderRemovalSyncState.NeedsAttention,
                    removal.SyncState == FolderRemovalSyncState.Completed, removal.Notice,
                    _real.SelectedFolderRemovalCheckIssue);
            // A removal result is final for this view, so the action button must not be disabled
            // as loading.
            loading = false;
        }
        // A pending empty-folder preview overrides every earlier choice of text, because the list
        // is about to change locally.
        if (_real.IsEmptyFolderPreviewPending)
            view = new MailFolderEmptyPresentation("Emptying folder…",
                "Saving this folder change on this PC.", "", false, false);
        // The unread filter explains the emptiness only when the grid shows nothing or the unread
        // source is switching. No preview may be pending and a mailbox must be selected.
        _emptyActionClearsFilter = !_real.IsEmptyFolderPreviewPending && _unreadOnly &&
            _real.SelectedMailbox != null &&
            (MessageGrid.Items.Count == 0 || IsSwitchingUnreadSource);
        if (_emptyActionClearsFilter)
        {
            var checking = IsSwitchingUnreadSource || _real.IsPreparingUnreadView;
            view = new MailFolderEmptyPresentation(
                checking ? "Checking for unread messages…"
                    : _real.UnreadCoverageNotice != null ? "Unread messages need another check"
                    : "No unread messages in this view",
                _real.UnreadCoverageNotice ?? (checking
                    ? "Checking the selected folder’s saved message list."
                    : $"{_real.Messages.Count:N0} messages are listed locally. Show all messages to see them."),
                "Show all messages", false, true);
        }
        // The empty state also shows over a non-empty message list when the unread filter hides
        // all rows.
        RealEmptyState.Visibility = _real.Messages.Count == 0 || _emptyActionClearsFilter
            ? Visibility.Visible : Visibility.Collapsed;
        RealEmptyHeading.Text = view.Heading;
        RealEmptyDescription.Text = view.Description;
        RealEmptyPrimaryAction.Content = view.Action;
        _emptyActionManagesMailbox = view.ManageMailbox;
        RealEmptyPrimaryAction.Visibility = view.ShowRecoveryActions
            ? Visibility.Visible : Visibility.Collapsed;
        // While loading, the button stays usable only for clearing the filter, which does not
        // depend on the load finishing.
        RealEmptyPrimaryAction.IsEnabled = !loading || _emptyActionClearsFilter;
        RealEmptyGetMail.Visibility = _real.Mailboxes.Count > 0 && view.ShowRecoveryActions
            ? Visibility.Visible : Visibility.Collapsed;
        RealEmptyGetMail.IsEnabled = _real.CanGetMail && !_real.IsRetaining;
        RealEmptyCoverage.Visibility = _real.Mailboxes.Count > 0 && view.ShowRecoveryActions
            ? Visibility.Visible : Visibility.Collapsed;
        RealSelectedFolderCoverage.Text = coverage is null
            ? "Folder coverage has not been checked yet."
            : $"{coverage.LocalHeaders:N0} messages listed locally · " +
              $"{coverage.SavedOriginals:N0} complete originals saved" +
              (coverage.ExpectedMessages is { } expected
                  ? $" · {expected:N0} messages at the last mailbox check"
                  : " · Mailbox total not known yet") +
              (coverage.VerifiedAt is { } verified
                  ? $"\nFolder checked {verified.ToLocalTime():g}."
                  : "");
    }

    private async void RealEmptyPrimaryAction_Click(object sender, RoutedEventArgs args)
    {
        if (_real == null)
            return;
        if (_emptyActionClearsFilter)
        {
            await ExecuteMailboxCommandAsync("filter:all");
            return;
        }
        if (_emptyActionManagesMailbox)
        {
            ManageMailboxesRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        var folder = _real.FolderPath;
        if (folder == null) return;
        // Cancellation here means the page is shutting down, so it is ignored.
        try { await _real.SelectFolderAsync(folder, _lifetime.Token); }
        catch (OperationCanceledException) { }
    }

    private async void ShowDownloadCoverage_Click(object sender, RoutedEventArgs args)
    {
        if (_deactivated || _real == null)
            return;
        DownloadCoverageSection.Visibility = Visibility.Visible;
        // The popup is clamped to the page size, between 280 and 860 wide and between 260 and 650
        // high, so it fits small and large windows.
        MailActivityPanel.Width = Math.Max(280d, Math.Min(860d, ActualWidth - 24d));
        MailActivityScroller.MaxHeight = Math.Max(260d, Math.Min(650d, ActualHeight - 70d));
        MailActivityPopup.IsOpen = true;
        await RefreshDownloadCoverageAsync();
    }

    private async void RefreshDownloadCoverage_Click(object sender, RoutedEventArgs args) =>
        await RefreshDownloadCoverageAsync();

    private async Task RefreshDownloadCoverageAsync()
    {
        // This flag stops overlapping refreshes from the button, the popup and the post-download
        // trigger.
        if (_coverageRefreshing || _deactivated || _real == null)
            return;
        _coverageRefreshing = true;
        RefreshDownloadCoverageButton.IsEnabled = false;
        DownloadCoverageNotice.Text = "Checking local download coverage…";
        try
        {
            await _real.RefreshDownloadCoverageAsync(_lifetime.Token);
            // The page may have been deactivated during the await, so controls are touched only if
            // it is still active.
            if (!_deactivated) { _shownDownloadCoverage = null; UpdateDownloadCoveragePresentation(); }
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (!_deactivated) DownloadCoverageNotice.Text =
                "Coverage could not be checked. Refresh to retry; saved mail is preserved.";
        }
        finally
        {
            // The flag is always reset, even after cancellation, so later refreshes are not
            // blocked for good.
            _coverageRefreshing = false;
            if (!_deactivated) RefreshDownloadCoverageButton.IsEnabled = true;
        }
    }

    private void UpdateDownloadCoveragePresentation()
    {
        if (_real == null)
            return;
        CoverageGetMailButton.IsEnabled = _real.CanGetMail && !_real.IsRetaining;
        CoverageGetMailButton.Content = _real.IsRetaining ? "Downloading…" : "Get Mail / Resume";
        // When a download has just finished while the coverage popup is open, coverage is
        // refreshed once. This is queued through the dispatcher so it does not re-enter this
        // update; the refresh then calls back into it.
        if (_coverageWasRetaining && !_real.IsRetaining && MailActivityPopup.IsOpen &&
            DownloadCoverageSection.Visibility == Visibility.Visible)
            Dispatcher.InvokeAsync(RefreshDownloadCoverageAsync);
        _coverageWasRetaining = _real.IsRetaining;
        var coverage = _real.DownloadCoverage;
        // Coverage measured for another mailbox is discarded so totals are never shown under the
        // wrong account.
        if (coverage?.MailboxId != _real.SelectedMailbox?.Id)
            coverage = null;
        MailActivityButton.Content = _real.IsRetaining ? "Mail activity · Downloading"
            : coverage?.AllComplete == true ? "Mail activity · All checked mail saved" : "Mail activity";
        if (coverage == null)
        {
            DownloadCoverageNotice.Text =
                "Open Download coverage to check every folder and its complete originals.";
            DownloadCoverageSummary.Text = "Coverage not checked yet";
            DownloadCoverageTotals.Text = "";
            MailActivityButton.ToolTip = "Download, coverage, and sorting details";
            DownloadCoverageGrid.ItemsSource = null;
            _shownDownloadCoverage = null;
            return;
        }
        // The same coverage object is only rebuilt once. A completed refresh clears
        // _shownDownloadCoverage first so new results always redraw the grid.
        if (ReferenceEquals(_shownDownloadCoverage, coverage))
            return;
        _shownDownloadCoverage = coverage;
        var completeFolders = coverage.Folders.Count(folder => folder.CanOpen && folder.IsComplete);
        DownloadCoverageSummary.Text = (!coverage.AllComplete
            ? coverage.UnverifiedFolders > 0
                ? $"Mail download is not complete · Folders not fully checked: {coverage.UnverifiedFolders:N0}"
                : "Mail download is not complete"
            : $"All checked mail is saved · {coverage.CheckedAt.ToLocalTime():g}")!;
        MailActivityButton.ToolTip = $"Download coverage inspected {coverage.CheckedAt.ToLocalTime():g}. Folder membership times are shown in Download coverage.";
        DownloadCoverageTotals.Text = $"{coverage.KnownMessages:N0} known messages · {completeFolders:N0} / {coverage.SelectableFolders:N0} selectable folders complete · {coverage.SavedOriginals:N0} complete originals saved · {coverage.RemainingMessages:N0} known messages remaining · {coverage.FailedMessages:N0} failed · {coverage.UnavailableMessages:N0} unavailable · {coverage.ExcludedFolders:N0} not selectable";
        DownloadCoverageNotice.Text = $"Local files checked {coverage.CheckedAt.ToLocalTime():g}. " +
            $"{(coverage.InventoryCheckedAt is { } inventoryChecked ? $"Mailbox folder list checked {inventoryChecked.ToLocalTime():g}. " : "Mailbox folder inventory has not been verified. ")}" +
            "Complete originals include their message text and attachments. " +
            (coverage.Folders.Any(folder => folder.CanOpen && !folder.HeadersComplete)
                ? "Unchecked folders may contain more mail; + marks an incomplete known count. "
                : "Coverage reflects each folder's recorded message-list check. ") +
            (coverage.ChangedDuringCheck ? "Mail changed during this check; refresh coverage. " : "") +
            "This checks that saved originals are present, not a full byte-integrity audit.";
        DownloadCoverageGrid.ItemsSource = coverage.Folders.Select(folder =>
            new MailDownloadCoverageRow(folder.Path, folder.KnownMessages, folder.SavedOriginals,
                folder.RemainingMessages, folder.HeadersComplete,
                !folder.CanOpen ? "Not selectable" : folder.IsComplete ? "Saved" : folder.State,
                folder.MembershipCheckedAt)).ToArray();
    }

    private void DayDivider_MouseDown(object sender, MouseButtonEventArgs args)
    {
        // Marking the press handled keeps a click on a day divider from selecting or dragging the
        // grid row behind it.
        args.Handled = true;
    }

    private void DayDivider_ContextMenuOpening(object sender, ContextMenuEventArgs args)
    {
        args.Handled = true;
    }

    /// <summary>
    /// This walks up from the event source. Reaching a DataGridRow first means the click was on a
    /// message row, not a divider.
    /// </summary>
    private static bool IsDayDividerOrigin(DependencyObject? origin)
    {
        while (origin != null)
        {
            if (origin is Border { Name: "DayDivider" })
                return true;
            if (origin is DataGridRow)
                return false;
            // Content elements such as text runs are not Visuals and are missing from the visual
            // tree, so their logical Parent is used instead.
            origin = origin is FrameworkContentElement content ? content.Parent :
                origin is Visual ? VisualTreeHelper.GetParent(origin) : LogicalTreeHelper.GetParent(origin);
        }
        return false;
    }

    private void InitializeDayDividers()
    {
        _messageView.CollectionChanged += DayDividerViewChanged;
        if (_tableScrolling != null)
        {
            // The extra height before an item is counted from the first browsed item, so the first
            // item itself gets zero. For example, if the first item has 3 dividers before it and
            // this one has 5, 2 divider heights are added.
            _tableScrolling.AdditionalHeightBefore = item => item is MailMessageItem message
                ? (message.DayDividersBefore - (_browsing?.FirstOrDefault()?.DayDividersBefore ?? 0)) *
                  RoundedDayDividerHeight
                : 0;
        }
        if (_tableScrolling != null)
        {
            _tableScrolling.AdditionalItemHeight = item =>
                item is MailMessageItem { HasDayDivider: true } ? RoundedDayDividerHeight : 0;
        }
        UpdateDayDividers(true);
    }

    private double RoundedDayDividerHeight
    {
        get
        {
            var scale = VisualTreeHelper.GetDpi(MessageGrid).DpiScaleY;
            // Divider height is snapped to whole device pixels so summed offsets do not drift. At
            // scale 1.25, 26 × 1.25 = 32.5 rounds to 32, giving 25.6 device-independent units.
            return Math.Round(26d * scale) / scale;
        }
    }

    private void DayDividerViewChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // During a bulk message replacement each change is skipped; dividers are rebuilt once
        // afterwards rather than per item.
        if (!_replacingMessages)
            UpdateDayDividers(true);
    }

    private void UpdateDayDividers(bool force = false)
    {
        if (_deactivated)
            return;
        // Day dividers only make sense when the list is ordered by received time, which is also
        // the case when no sort is set.
        var enabled = _real != null && (_real.Sort == null ||
            _real.Sort.Field == MailFolderSortField.Received);
        var now = DateTimeOffset.Now;
        var today = DateOnly.FromDateTime(now.DateTime);
        // Without force, dividers are recomputed only when the sort eligibility or the current
        // date changes, because labels that depend on today shift at midnight.
        if (!force && _dayDividersEnabled == enabled && _dayDividerDate == today)
            return;
        _dayDividersEnabled = enabled;
        _dayDividerDate = today;
        MailDayDividers.Update(_messageView.Cast<MailMessageItem>(), enabled, now);
    }

    internal void ShowFetchProgress()
    {
        // The fetch window needs a visible owner window; without one, nothing is opened.
        if (_deactivated || _real is not { } source ||
            Window.GetWindow(this) is not { IsVisible: true } owner)
            return;
        if (_fetchWindow is not null)
        {
            _fetchWindow.Activate();
            return;
        }
        _fetchWindow = new MailFetchWindow(source) { Owner = owner };
        // The field is cleared on close so the next request creates a new window instead of
        // activating a closed one.
        _fetchWindow.Closed += (_, _) => _fetchWindow = null;
        _fetchWindow.Show();
    }

    private void ShowFetchProgress_Click(object sender, RoutedEventArgs args)
    {
        MailActivityPopup.IsOpen = false;
        ShowFetchProgress();
    }

    internal event Action<Guid, string>? RulesRequested;
    internal event Action<Guid, string>? FolderSearchRequested;

    private void ReportFolderReadFeedback(Guid operation, string text)
    {
        if (_deactivated)
            return;
        FolderReadFeedback.Report(operation, text);
        SetLiveText(StatusLeft, FolderReadFeedback.Current ?? text);
    }

    private void InitializeFolderContextMenus()
    {
        RealFolders.PreviewMouseRightButtonDown += FolderContext_Down;
        RealFolders.PreviewMouseRightButtonUp += FolderContext_Up;
        RealFolders.PreviewKeyDown += FolderContext_Key;
    }

    private void DeactivateFolderContextMenus()
    {
        if (_folderContextMenu != null)
            _folderContextMenu.IsOpen = false;
        foreach (var window in _folderActionWindows.Keys.ToArray())
            window.Close();
        _folderActionWindows.Clear();
        RealFolders.PreviewMouseRightButtonDown -= FolderContext_Down;
        RealFolders.PreviewMouseRightButtonUp -= FolderContext_Up;
        RealFolders.PreviewKeyDown -= FolderContext_Key;
    }

#if SELVENEX_OLDER_FOLDER_RETRY
    // Written for the other workspace design (tree items whose DataContext is a mailbox id, and
    // RetryableSelectedFolderActionAt/ShowFolderAsync/SetFilterAsync on the workspace); this
    // workspace retries a folder check from the empty-folder state instead. Kept out of the build.
    private async void RetrySelectedFolder_Click(object sender, MouseButtonEventArgs args)
    {
        // A retry click only acts when the pressed container is the selected mailbox. This avoids
        // acting on another mailbox's folder row.
        if (_real is null || FolderContextMenus.NotRetryable(args.OriginalSource as DependencyObject) ||
            FolderContextMenus.View(RealFolders) is not { } container || !Equals(container.DataContext,
                _real.SelectedMailbox?.Id is { } id ? (object)id : null))
            return;
        var action = _real.RetryableSelectedFolderActionAt(Mouse.GetPosition(RealFolders));
        if (action == null)
            return;
        try
        {
            if (action == MailFolderAction.Show)
                await _real.ShowFolderAsync(MailFolderFilter.Downloadable, _lifetime.Token);
            else if (action.FilterToShow is { } filter)
                await _real.SetFilterAsync(filter, _lifetime.Token);
            else
                await _real.RetrySelectedFolderAsync(_lifetime.Token);
        }
        catch (OperationCanceledException) { }
    }
#endif

    private void FolderContext_Down(object sender, MouseButtonEventArgs args)
    {
        // The right-button press is remembered and marked handled so the tree does not change
        // selection before the menu opens.
        _folderContextPress = FolderContextMenus.Container(args.OriginalSource as DependencyObject);
        if (_folderContextPress != null)
            args.Handled = true;
    }

    private void FolderContext_Up(object sender, MouseButtonEventArgs args)
    {
        var item = _folderContextPress;
        _folderContextPress = null;
        // The menu opens only if the release lands on the same container as the press, so dragging
        // off cancels it.
        if (item == null ||
            !ReferenceEquals(item, FolderContextMenus.Container(args.OriginalSource as DependencyObject)))
            return;
        args.Handled = true;
        OpenFolderContext(item, PlacementMode.MousePoint);
    }

    private void FolderContext_Key(object sender, KeyEventArgs args)
    {
        // The keyboard context-menu key and Shift+F10 are the standard ways to open a context menu
        // without a mouse.
        if (args.Key != Key.Apps &&
            (args.Key != Key.F10 || Keyboard.Modifiers != ModifierKeys.Shift))
            return;
        var item = FolderContextMenus.Container(Keyboard.FocusedElement as DependencyObject);
        if (item == null)
            return;
        args.Handled = true;
        OpenFolderContext(item, PlacementMode.Bottom);
    }

    private void OpenFolderContext(TreeViewItem item, PlacementMode placement)
    {
        var menu = item.Header is MailboxFolderNode folder
            ? CreateFolderContextMenu(folder, item) : null;
        if (item.Header is MailboxFolderGroup)
        {
            // 11 points expressed in device-independent units: 11 × 4/3 ≈ 14.67.
            menu = new ContextMenu { FontSize = 11 * 4 / 3.0 };
            var expand = new MenuItem
            {
                Header = item.IsExpanded ? "Collapse mailbox" : "Expand mailbox"
            };
            expand.Click += (_, _) => item.IsExpanded = !item.IsExpanded;
            menu.Items.Add(expand);
            var manage = new MenuItem { Header = "Manage mailboxes…" };
            manage.Click += (_, _) => ManageMailboxesRequested?.Invoke(this, EventArgs.Empty);
            menu.Items.Add(manage);
        }
        if (menu == null)
            return;
        // Any menu already open is closed so only one folder menu is shown at a time.
        if (_folderContextMenu != null)
            _folderContextMenu.IsOpen = false;
        _folderContextMenu = menu;
        menu.Placement = placement;
        menu.PlacementTarget = item;
        menu.IsOpen = true;
    }

    internal ContextMenu CreateFolderContextMenu(MailboxFolderNode folder, TreeViewItem? container = null)
    {
        var source = _real;
        // A folder node with an empty mailbox id is resolved against the currently selected
        // mailbox.
        var mailbox = folder.MailboxId == Guid.Empty ? source?.SelectedMailbox?.Id : folder.MailboxId;
        // FolderContextMenus.Create takes open, refresh, the folder commands, expand/collapse, the
        // status line, search and folder deletion, in that order.
        var menu = FolderContextMenus.Create(folder.Name, folder.Path,
            folder.CanOpen && mailbox is not null, folder.Children.Count > 0,
            () => mailbox is Guid open ? source!.SelectMailboxFolderAsync(open, folder.Path, _lifetime.Token) : Task.CompletedTask,
            async () =>
            {
                if (mailbox is not Guid refresh) return;
                await source!.SelectMailboxFolderAsync(refresh, folder.Path, _lifetime.Token);
                await source.LoadPageAsync(false, _lifetime.Token);
            },
            action => ApplyRealFolderCommand(source!, mailbox, folder, action),
            expanded => { if (container is not null) container.IsExpanded = expanded; },
            SetStatus,
            mailbox is Guid searched
                ? (() => { FolderSearchRequested?.Invoke(searched, folder.Path); return Task.CompletedTask; })
                : null,
            mailbox is Guid deleted
                ? (async () =>
                {
                    if (await source!.FolderCommandsAsync(deleted, folder.Path, _lifetime.Token) is not { } session)
                    {
                        SetStatus("This mailbox is unavailable for folder actions. Check it in Manage mailboxes.");
                        return;
                    }
                    await FolderRemovalCommand.DeleteFolderAsync(session, () => MessageBox.Show(Window.GetWindow(this),
                        $"Delete the folder “{folder.Name}” and every message in it from the server?", "Delete folder",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes, SetStatus, _lifetime.Token);
                })
                : null);
        menu.Items.Add(new Separator());
        var rules = new MenuItem { Header = "Rules for this folder…", IsEnabled = folder.CanOpen };
        rules.Click += (_, _) =>
        {
            // Rules are raised only when a mailbox id could be resolved; otherwise the click does
            // nothing.
            if (mailbox is Guid mailboxId)
                RulesRequested?.Invoke(mailboxId, folder.Path);
        };
        menu.Items.Add(rules);
        if (Window.GetWindow(this) is MailWindow shell && mailbox is Guid id)
        {
            if (folder.CanOpen)
            {
                menu.Items.Add(new Separator());
                // The header starts from the synchronously known status and is refreshed from the
                // database each time the menu opens.
                var status = new MenuItem { Header = shell.FolderDatabaseStatus(id, folder.Path).Summary + "…" };
                var toggle = new MenuItem
                {
                    Header = "Save this folder to database",
                    IsCheckable = true,
                    IsChecked = shell.FolderDatabaseStatus(id, folder.Path).Enabled
                };
                status.Click += async (_, _) =>
                {
                    try { await shell.ShowFolderDatabaseStatusAsync(id, folder.Path); }
                    catch (OperationCanceledException) { SetStatus("Folder database status was cancelled."); }
                    catch (Exception exception) { SetStatus(exception.Message); }
                };
                toggle.Click += async (_, _) =>
                {
                    try { await shell.SetFolderDatabaseBufferingAsync(id, folder.Path, toggle.IsChecked); }
                    catch (OperationCanceledException) { SetStatus("Folder database setting was cancelled."); }
                    catch (Exception exception) { SetStatus(exception.Message); }
                };
                menu.Items.Add(status);
                menu.Items.Add(toggle);
                // The refresh runs per opening so the checkbox follows changes made elsewhere
                // since the menu was built.
                menu.Opened += async (_, _) =>
                {
                    try
                    {
                        var state = await shell.FolderDatabaseStatusAsync(id, folder.Path);
                        status.Header = state.Summary + "…";
                        toggle.IsChecked = state.Enabled;
                    }
                    catch { }
                };
            }
        }
        return menu;
    }
}

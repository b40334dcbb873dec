/*
 * Connects the mail workspace page to the real mailbox source in _real. It hides the preview
 * controls, shows the local-mailbox controls and disables commands that have no handler here.
 * Every Changed event from the source goes through UpdateRealMailbox, which copies the source's
 * state into the picker, folder tree, paging buttons, status line and grid selection, and may call
 * ReadRealSelection to open the selected message. Handlers for the picker, folders, paging,
 * retention and sorting forward the user's choice to asynchronous calls on _real with _lifetime's
 * token. The _updatingReal flag stops selections made by code from re-entering those handlers.
 */
#pragma warning disable IDE0005, IDE0008, IDE0010, IDE0017, IDE0019, IDE0028, IDE0031, IDE0032, IDE0051, IDE0056, IDE0057, IDE0160, IDE0161, IDE0200, IDE0305
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using SelveNex.Accounts;
using SelveNex;
using SelveNex.Intelligence;
using SelveNex.Providers;

namespace SelveNex.Workspace;

public partial class MailWorkspacePage : System.Windows.Controls.UserControl
{
  /// <summary>
  /// Dereferences _real without a null check, so it needs a mailbox source before it runs. It
  /// subscribes to the source's events each time it is called, so it must run only once per page.
  /// </summary>
  private void ConfigureRealMailbox()
  {
    var real = this._real;
    real.Changed += this.RealMailbox_Changed;
    real.UnreadPresentationChanged += this.UnreadPresentationChanged;

    FolderList.Visibility = CompactFolderPane.Visibility = PreviewMailboxHeading.Visibility = System.Windows.Visibility.Collapsed;
    RealFolders.Visibility = RealMailboxBar.Visibility = LocalOutboxButton.Visibility = System.Windows.Visibility.Visible;
    RealMailboxHeading.Visibility = System.Windows.Visibility.Visible;
    MailActivityButton.Visibility = System.Windows.Visibility.Visible;
    StatusRight.Visibility = System.Windows.Visibility.Collapsed;
    RealMailboxPicker.ItemsSource = real.Mailboxes;
    SearchModeSelector.Visibility = System.Windows.Visibility.Collapsed;
    RealRetainedSearchButton.Visibility = System.Windows.Visibility.Visible;
    SearchPlaceholder.Text = "Search local mail…";
    AutomationProperties.SetName(SearchBox, "Search local mail");
    ComposeButton.IsEnabled = false;
    ComposeButton.ToolTip = "Select a mailbox to compose mail.";
    RefreshMailboxButton.ToolTip = "Refresh the selected mailbox folder";
    AutomationProperties.SetName(RefreshMailboxButton, "Refresh mailbox folder");
    AttachmentDescription.Text = "Choose an attachment to save or open";
    MessageReceivedText.SetBinding(TextBox.TextProperty, new Binding("ReceivedDetail") { Mode = BindingMode.OneWay });
    MessageGrid.CanUserSortColumns = true;
    MessageCategoryColumn.Visibility = System.Windows.Visibility.Collapsed;
    // Buttons are matched by their automation name with ordinal comparison, so a button whose name
    // differs in case or wording stays enabled.
    var unsupported = new HashSet<string>(StringComparer.Ordinal)
    {
      "Reply", "Reply all", "Forward", "Archive", "Delete", "Move or restore message", "Mark read", "Mark unread", "Mark read or unread", "Flag", "Flag message", "Categories", "More commands", "More message actions"
    };

    foreach (var button in LogicalButtons(this))
      if (unsupported.Contains(AutomationProperties.GetName(button)))
      {
        button.IsEnabled = false;
        button.ToolTip = "This command is not available yet.";
      }

    // Captured after the disabling loop, this is a subset of the names above: Categories, More
    // commands and More message actions are left out.
    _realCommandButtons = LogicalButtons(this).Where(button => AutomationProperties.GetName(button) is "Reply" or "Reply all" or "Mark read" or "Forward" or "Archive" or "Delete" or "Move or restore message" or "Mark unread" or "Mark read or unread" or "Flag" or "Flag message").ToArray();
    Loaded += this.RealWorkspace_Loaded;
    UpdateRealMailbox();
  }

  /// <summary>
  /// Walks only the logical tree, depth first and lazily. Buttons that exist only inside control
  /// templates in the visual tree are not found. ConfigureRealMailbox enumerates the tree twice.
  /// </summary>
  private static IEnumerable<Button> LogicalButtons(DependencyObject root)
  {
    foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
    {
      if (child is Button button)
        yield return button;
      foreach (var nested in LogicalButtons(child))
        yield return nested;
    }
  }

  /// <summary>
  /// Loaded can fire again when the page is re-added to a tree; InitializeRealWorkspaceAsync's
  /// _realInitialized guard turns later calls into no-ops.
  /// </summary>
  private async void RealWorkspace_Loaded(object sender, RoutedEventArgs e)
  {
    UpdateStartupInboxPresentation();
    await InitializeRealWorkspaceAsync();
  }

  internal async Task InitializeRealWorkspaceAsync()
  {
    if (_realInitialized || _deactivated || _real is null)
      return;
    // Set before the first await, so a second Loaded that arrives during the load returns early.
    // It is not reset on failure, so a later Loaded will not retry the load.
    _realInitialized = true;
    try { await RefreshRealArchiveAsync(); }
    catch (OperationCanceledException) when (_deactivated) { }
    catch (Exception)
    {
      CompleteStartupInboxPresentation();
      if (!_deactivated) SetStatus("Saved mailboxes could not be opened. Open Mailboxes to retry.");
    }
  }

  /// <summary>
  /// Does nothing when the state is unchanged. Suspending cancels an in-flight message read.
  /// Resuming does not reopen the message by itself.
  /// </summary>
  internal void SetTrayReadingSuspended(bool suspended)
  {
    if (_trayReadingSuspended == suspended) return;
    _trayReadingSuspended = suspended;
    _real?.SetInboxViewHidden(suspended);
    UpdateStartupInboxPresentation();
    if (suspended) _realMessage?.Cancel();
  }

  internal async Task RefreshRealArchiveAsync()
  {
    if (_real is null || _deactivated)
      return;
    // The layout's pagination and show-all settings are pushed to the source before
    // InitializeAsync runs.
    await _real.SetPaginationAsync(_layout.PaginateMessages, _lifetime.Token);
    await _real.SetShowAllMailboxesAsync(_layout.ShowAllMailboxes, _lifetime.Token);
    await _real.InitializeAsync(_lifetime.Token);
  }

  private void RealMailbox_Changed(object? sender, EventArgs e)
  {
    if (!_deactivated)
      UpdateRealMailbox();
  }

  private void UpdateRealMailbox()
  {
    if (_real is null || _deactivated)
      return;
    var checkingStartupInbox = _startupInboxReady is not null && !_real.IsCheckingStartupInbox;
    UpdateStartupInboxPresentation();

    SynchronizeMailboxViewContext();
    // While this is true, the picker and folder handlers ignore the selections made below, so
    // refreshing the controls never calls back into _real. The finally block clears it even if an
    // update throws.
    _updatingReal = true;
    try
    {
      RealMailboxPicker.SelectedItem = _real.SelectedMailbox;
      LocalOutboxButton.IsEnabled = _real.CanCompose;
      RealMailboxPicker.ToolTip = _real.SelectedMailbox?.DisplayLabel ?? "Choose a mailbox";
      AllMailboxFolders.IsChecked = _layout.ShowAllMailboxes;
      RealMailboxPicker.Visibility = _layout.ShowAllMailboxes ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
      AllMailboxesLabel.Visibility = _layout.ShowAllMailboxes ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
      var tree = _layout.ShowAllMailboxes ? (System.Collections.IEnumerable)_real.MailboxGroups : _real.FolderTree;
      // Builds a key from the mailbox Id formatted as 32 hex digits without hyphens, then "/",
      // then the folder path. With no mailbox selected the key is just "/" plus the path.
      // ItemsSource is replaced only when the source returns a different collection instance.
      var selection = _real.SelectedMailbox?.Id.ToString("N") + "/" + _real.FolderPath;
      if (!ReferenceEquals(_shownTree, tree) || _shownFolderSelection != selection)
      {
        if (!ReferenceEquals(_shownTree, tree))
        {
          _shownTree = tree;
          RealFolders.ItemsSource = tree;
        }
        _shownFolderSelection = selection;
        // Deferred to Loaded priority so the tree's item containers exist before
        // SelectRealFolderInTree looks for them.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(SelectRealFolderInTree));
      }
      // The title reads "Inbox" only when a top-level folder named Inbox sits at the current path.
      // Otherwise it shows the raw path, or "Your mail" when the path is null.
      FolderTitle.Text = _real.FolderTree.Any(folder => folder.Path == _real.FolderPath && folder.Name == "Inbox") ? "Inbox" : (_real.FolderPath ?? "Your mail");
      UpdateRealSubtitle();
      OlderRealHeadersButton.IsEnabled = _real.HasMore;
      // Both paging buttons are hidden when pagination is off or the unread-only filter is on.
      OlderRealHeadersButton.Visibility = PreviousRealHeadersButton.Visibility = _real.PaginationEnabled && !_unreadOnly ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
      PreviousRealHeadersButton.IsEnabled = _real.HasPrevious;
      RetainRealMailboxButton.IsEnabled = _real.CanGetMail && !_real.IsRetaining;
      PauseRealRetentionButton.IsEnabled = _real.CanPauseGetMail;
      RefreshMailboxButton.IsEnabled = !_real.IsLoading;
      RealPageSummary.Text = _real.PageSummary;
      RealSortSummary.Text = _real.SortSummary;
      OlderRealHeadersButton.Content = _real.IsLocallySorted ? "Next page" : "Older messages";
      MessageGrid.CanUserSortColumns = !_real.IsLoading;
      UpdateRealSortIndicators();
      RealRetentionSummary.Text = _real.RetentionSummary;
      MailActivityButton.Content = _real.IsRetaining ? "Mail activity · Downloading" : "Mail activity";
      UpdateFolderEmptyPresentation();
      UpdateDownloadCoveragePresentation();
      UpdateNewestPosition();
      UpdateRealActionButtons();
      // Status precedence: an active or failed folder read, then the folder removal status, then
      // the current read feedback, then the unread coverage notice (only in unread-only mode),
      // then the source's general status.
      var status = FolderReadFeedback.ActiveOrFailed ?? _real.FolderRemovalStatus ?? FolderReadFeedback.Current ?? (_unreadOnly ? _real.UnreadCoverageNotice : null) ?? _real.Status;
      // With a notice and a null status, the text is "notice " and TrimEnd drops the trailing
      // space.
      SetLiveText(StatusLeft, _real.StartupReadNotice is { } notice ? (notice + " " + status).TrimEnd() : status);
      // Chooses the first row only when every condition holds: showing all mail, not loading, rows
      // present, and no pending complete view, pending arrival or arrival-without-selection for
      // the current view context. Otherwise it reads the current, possibly null, selection, which
      // shows the empty reader.
      if (!_real.IsCheckingStartupInbox && MessageGrid.SelectedItem is null && !IsSwitchingUnreadSource)
      {
        if (!_unreadOnly && !_real.IsLoading && MessageGrid.Items.Count > 0 && _pendingCompleteMailboxView != CurrentMailboxViewContext && !HasPendingArrival && _arrivalWithoutSelection != CurrentMailboxViewContext)
          MessageGrid.SelectedIndex = 0;
        else
          ReadRealSelection();
      }
      else if (checkingStartupInbox && MessageGrid.SelectedItem is MailMessageItem)
        ReadRealSelection();
    }
    finally { _updatingReal = false; }
    RefreshImagePreload();
  }

  private void SelectRealFolderInTree()
  {
    // Runs later from the dispatcher, so it re-checks deactivation and returns when no folder path
    // is set.
    if (_deactivated || _real?.FolderPath is not { } path)
      return;
    _updatingReal = true;
    try
    {
      // Forces container generation so ContainerFromItem can find the items. In all-mailboxes mode
      // nothing is selected if the selected mailbox's group has no container.
      RealFolders.UpdateLayout();
      if (_layout.ShowAllMailboxes && _real.MailboxGroups.FirstOrDefault(group => group.MailboxId == _real.SelectedMailbox?.Id) is { } group && RealFolders.ItemContainerGenerator.ContainerFromItem(group) is TreeViewItem groupItem)
      {
        groupItem.IsExpanded = true;
        groupItem.UpdateLayout();
        SelectTree(groupItem, group.Children);
      }
      else if (!_layout.ShowAllMailboxes)
        SelectTree(RealFolders, _real.FolderTree);
    }
    finally { _updatingReal = false; }
  }

  private static bool HasPath(IEnumerable<MailboxFolderNode> nodes, string path) => nodes.Any(n => n.Path == path || HasPath(n.Children, path));

  private async void RealMailboxPicker_Changed(object sender, SelectionChangedEventArgs e)
  {
    // Ignores selection changes made by UpdateRealMailbox and picks that match the mailbox already
    // selected. Image warming for the old mailbox is cancelled before switching.
    if (_updatingReal || _real is null || RealMailboxPicker.SelectedItem is not MailboxChoice mailbox) return;
    if (_real.SelectedMailbox?.Id == mailbox.Id) return;
    _imageWarmTask?.Cancel();
    await _real.SelectMailboxAsync(mailbox.Id, _lifetime.Token);
  }

  private async void RealFolder_Changed(object sender, RoutedPropertyChangedEventArgs<object?> e)
  {
    // Ignores changes made by code, deselection, and folders whose CanOpen is false.
    if (_updatingReal || _real is null || e.NewValue is not MailboxFolderNode folder || !folder.CanOpen) return;
    _imageWarmTask?.Cancel();
    // A node that carries a mailbox Id switches mailbox and folder together; Guid.Empty means a
    // folder of the mailbox already selected.
    if (folder.MailboxId != Guid.Empty)
      await _real.SelectMailboxFolderAsync(folder.MailboxId, folder.Path, _lifetime.Token);
    else
      await _real.SelectFolderAsync(folder.Path, _lifetime.Token);
  }

  private async void OlderRealHeaders_Click(object sender, RoutedEventArgs e)
  { if (_real is not null) await _real.LoadPageAsync(true, _lifetime.Token); }

  private void MailActivity_Click(object sender, RoutedEventArgs e)
  {
    if (_deactivated || _real is null) return;
    // The popup is wider and taller when the download coverage section is visible. Example:
    // ActualWidth 700 with coverage gives min(860, 676) = 676 wide. ActualWidth 200 without it
    // gives min(480, 176) = 176, which is raised to 240.
    var withSafety = DownloadCoverageSection.Visibility == System.Windows.Visibility.Visible;
    MailActivityPanel.Width = Math.Max(240, Math.Min(withSafety ? 860 : 480, ActualWidth - 24));
    MailActivityScroller.MaxHeight = Math.Max(260, Math.Min(withSafety ? 650 : 420, ActualHeight - 70));
    MailActivityPopup.IsOpen = !MailActivityPopup.IsOpen;
  }

  private void MailActivity_Opened(object? sender, EventArgs e)
  {
    // While the popup is open, the button takes no clicks, so MailActivity_Click cannot toggle it.
    // MailActivity_Closed restores this.
    MailActivityButton.IsHitTestVisible = false;
    CloseMailActivityButton.Focus();
  }

  private void MailActivity_Closed(object? sender, EventArgs e) => MailActivityButton.IsHitTestVisible = true;

  private void CloseMailActivity_Click(object sender, RoutedEventArgs e)
  {
    MailActivityPopup.IsOpen = false;
    if (!_deactivated) _ = MailActivityButton.Focus();
  }

  private void MailActivity_KeyDown(object sender, KeyEventArgs e)
  {
    if (e.Key != Key.Escape) return;
    e.Handled = true;
    // Escape uses the same path as the close button, so focus returns to the mail activity button.
    CloseMailActivity_Click(sender, e);
  }

  private async void PreviousRealHeaders_Click(object sender, RoutedEventArgs e)
  { if (_real is not null) await _real.LoadPreviousPageAsync(_lifetime.Token); }

  private async void RetainRealMailbox_Click(object sender, RoutedEventArgs e)
  {
    if (_real is not null)
    {
      // The progress display is shown before the retention call is awaited.
      ShowFetchProgress();
      await _real.RetainMailboxAsync(_lifetime.Token);
    }
  }

  private void PauseRealRetention_Click(object sender, RoutedEventArgs e) => _real?.PauseRetention();

  private void ManageRealMailboxes_Click(object sender, RoutedEventArgs e)
  {
    ManageMailboxesRequested?.Invoke(this, EventArgs.Empty);
  }

  private void LocalOutbox_Click(object sender, RoutedEventArgs e)
  {
    if (Window.GetWindow(this) is SelveNex.Shell.MailWindow main)
      main.ShowOutbox();
  }

  private void ShowRealFolders_Click(object sender, RoutedEventArgs e) => SelectByTag(FolderPaneSelector, FolderPaneMode.Expanded);

  private void RealSearch_Click(object sender, RoutedEventArgs e)
  {
    RetainedSearchRequested?.Invoke(this, EventArgs.Empty);
  }

  private void MainSearch_KeyDown(object sender, KeyEventArgs e)
  {
    // With a real mailbox, Enter opens the retained search instead of filtering.
    if (_real is not null && e.Key == Key.Enter)
    {
      e.Handled = true;
      RealSearch_Click(sender, e);
    }
    // The preview filters as the user types; Enter opens the full search.
    else if (_real is null && e.Key == Key.Enter)
    {
      e.Handled = true;
      SearchRequested?.Invoke(this, EventArgs.Empty);
    }
  }

  private void RetryOriginal_Click(object sender, RoutedEventArgs args) => ReadRealSelection();

  private async void ReadRealSelection()
  {
    // The previous read is cancelled first, even when this call then returns early.
    _realMessage?.Cancel();
    if (_real is null || _deactivated || _trayReadingSuspended || _readerBehindSplash || _real.IsCheckingStartupInbox)
      return;
    var row = MessageGrid.SelectedItem as MailMessageItem;
    RetryOriginalButton.Visibility = System.Windows.Visibility.Collapsed;
    ReadingPaneScroller.Visibility = row is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    RealReaderEmpty.Visibility = row is null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    // With the reading pane hidden, the pane and empty-state visibility are still set, but no
    // message is opened.
    if (row is null || _layout.ReadingPane == ReadingPanePlacement.Hidden) return;
    _imageWarmTask?.Cancel();
    // Each read gets its own token linked to the page lifetime. _realMessage holds the newest one,
    // and the reference checks below keep a stale read from touching the UI.
    var pending = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
    try
    {
      _realMessage = pending;
      try
      {
        await _real.OpenMessageAsync(row, pending.Token);
        // HTML confirmation runs only if this read is still the newest and its row is still
        // selected.
        if (!_deactivated && !pending.IsCancellationRequested && ReferenceEquals(_realMessage, pending) && ReferenceEquals(MessageGrid.SelectedItem, row))
          await ConfirmHtmlDisplayAsync(pending.Token);
      }
      catch (OperationCanceledException) { }
      finally
      {
        if (ReferenceEquals(_realMessage, pending))
        {
          _realMessage = null;
          // Retry appears when the body did not load, the row has a reading presentation and it is
          // not still opening content.
          if (!_deactivated && !pending.IsCancellationRequested && ReferenceEquals(MessageGrid.SelectedItem, row) && !row.HasLoadedBody && row.HasReadingPresentation && !row.IsOpeningContent)
            RetryOriginalButton.Visibility = System.Windows.Visibility.Visible;
          RefreshImagePreload();
        }
      }
    }
    finally { pending?.Dispose(); }
  }

  private void UpdateRealSubtitle()
  {
    if (_real is not null)
      FolderSubtitle.Text = _real.SelectedMailbox is { } mailbox ? mailbox.Name + (_real.IsConnected ? " · Connected" : " · Offline") : "Your saved mail";
  }

  private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
  {
    // TextChanged can fire before the named elements are connected, so it returns while
    // SearchPlaceholder is null.
    if (SearchPlaceholder is null) return;
    SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    SetSearchText(SearchBox.Text, SelectedSearchMode());
  }

  private void SearchModeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (_configured) SetSearchText(SearchBox.Text, SelectedSearchMode());
  }

  /// <summary>
  /// Falls back to Smart when nothing is selected, the tag is not a string or the tag does not
  /// parse.
  /// </summary>
  private EmailSearchMode SelectedSearchMode() => ((SearchModeSelector as Selector)?.SelectedItem as ComboBoxItem)?.Tag is string tag && Enum.TryParse(tag, out EmailSearchMode mode) ? mode : EmailSearchMode.Smart;

  private void MailboxHeader_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
  {
    if (!e.WidthChanged) return;
    // Scales with the page width, not the header's. Example: 1600 gives 836, 800 gives 836 × 0.65
    // = 543.4, and 0 gives 250.8.
    MailboxSearchChrome.MaxWidth = 836 * (0.3 + 0.7 * ActualWidth / 1600);
    var stacked = e.NewSize.Width < 660;
    // Returns when the layout already matches, so grid placement and margins change only when the
    // width crosses 660.
    if (Grid.GetRow(MailboxSearchChrome) == (stacked ? 1 : 0)) return;
    Grid.SetRow(MailboxSearchChrome, stacked ? 1 : 0);
    Grid.SetColumn(MailboxSearchChrome, stacked ? 0 : 1);
    Grid.SetColumnSpan(MailboxSearchChrome, stacked ? 3 : 1);
    MailboxSearchChrome.Margin = stacked ? new System.Windows.Thickness(0, 0, 0, 10) : new System.Windows.Thickness(8, 10, 16, 10);
    MailboxHeading.Margin = stacked ? new System.Windows.Thickness(0, 6, 12, 6) : new System.Windows.Thickness(0, 8, 20, 8);
  }

  private async void MessageGrid_Sorting(object sender, DataGridSortingEventArgs e) => await HandleRealColumnSortingAsync(e);

  internal Task HandleRealColumnSortingAsync(DataGridSortingEventArgs e)
  {
    // Preview mode sorts the local view itself. Ascending flips to descending; a column with no
    // direction or a descending one goes to ascending. The Sender column sorts by DisplaySender.
    if (_real is null)
    {
      e.Handled = true;
      using (_tableScrolling?.SuspendAnchoring())
      {
        var direction = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        var view = (ListCollectionView)(object)_messageView;
        var path = ReferenceEquals(e.Column, MessageSenderColumn) ? nameof(MailMessageItem.DisplaySender) : e.Column.SortMemberPath;
        // DeferRefresh makes the clear and add cause a single refresh.
        using (view.DeferRefresh())
        {
          view.CustomSort = null;
          view.SortDescriptions.Clear();
          view.SortDescriptions.Add(new SortDescription(path, direction));
        }
        // Because Handled suppresses the DataGrid's own sorting, the column arrows are set here by
        // hand.
        foreach (DataGridColumn column in MessageGrid.Columns)
          column.SortDirection = ReferenceEquals(column, e.Column) ? direction : null;
      }
      return Task.CompletedTask;
    }
    e.Handled = true;
    return SortRealColumnAsync(e.Column);
  }

  internal async Task SortRealColumnAsync(DataGridColumn column)
  {
    // Ignores the click while the folder is loading and for columns that have no sort field.
    if (_real is null || _deactivated || _real.IsLoading || SortField(column) is not { } field) return;
    // Descending only when the same field is currently ascending. Example: Received ascending,
    // then a click gives descending, then another click gives ascending. A new field always starts
    // ascending.
    var descending = _real.Sort is { } current && current.Field == field && !current.Descending;
    try
    {
      await _real.SortAsync(new MailFolderSort(field, descending), _lifetime.Token);
    }
    catch (OperationCanceledException) { }
    catch
    {
      if (!_deactivated)
        SetStatus("This folder could not be sorted completely. Its existing local messages are preserved; no partial-page sort was applied.");
    }
    finally
    {
      // Runs in finally so the arrows match whatever sort the source ends with after success or
      // failure.
      if (!_deactivated) UpdateRealSortIndicators();
    }
  }

  /// <summary>
  /// Maps a column's SortMemberPath to a folder sort field. Unmapped paths give null, which
  /// SortRealColumnAsync ignores.
  /// </summary>
  private static MailFolderSortField? SortField(DataGridColumn column)=>column.SortMemberPath switch{
    nameof(MailMessageItem.Sender)=>MailFolderSortField.Sender,nameof(MailMessageItem.Subject)=>MailFolderSortField.Subject,nameof(MailMessageItem.Received)=>MailFolderSortField.Received,nameof(MailMessageItem.Size)=>MailFolderSortField.Size,nameof(MailMessageItem.IsUnread)=>MailFolderSortField.Unread,nameof(MailMessageItem.IsFlagged)=>MailFolderSortField.Flagged,nameof(MailMessageItem.Address)=>MailFolderSortField.SenderAddress,nameof(MailMessageItem.To)=>MailFolderSortField.To,nameof(MailMessageItem.Cc)=>MailFolderSortField.Cc,nameof(MailMessageItem.Sent)=>MailFolderSortField.Sent,nameof(MailMessageItem.Mailbox)=>MailFolderSortField.Mailbox,nameof(MailMessageItem.Folder)=>MailFolderSortField.Folder,nameof(MailMessageItem.ReadStatus)=>MailFolderSortField.ReadStatus,_=>null
  };
}

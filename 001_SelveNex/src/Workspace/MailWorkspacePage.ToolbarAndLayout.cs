/*
 * Handles the toolbar, quick search and layout for the mail workspace. Each command branches on
 * the back end that is present: a connected mailbox (_real) gets delegated provider actions, a
 * local store (_mailboxActions) gets saved mutations, and with neither the handler edits the
 * in-memory preview list and reports through status text. Search and mutations narrow the shared
 * message view through FilterMessage, which reads _matchingMessageIds and the selected folder, and
 * they refresh the view under suspended scroll anchoring. Layout selectors replace the _layout
 * record, rebuild the grid and save preferences. Async paths recheck _deactivated after awaits
 * because Deactivate can run in between.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Media;
using SelveNex.Intelligence;
using SelveNex.Shell;
namespace SelveNex.Workspace;

/// <summary>Mail workspace with sample data and native WPF interactions.</summary>
public partial class MailWorkspacePage : UserControl
{
  // Raised when the user requests a new message.
  public event EventHandler? ComposeRequested;
  public event EventHandler? SearchRequested;
  public event EventHandler? AccountRequested;
  /// <summary>
  /// A display name takes precedence over busy, and busy over enabled. For example, with no name,
  /// busy true and enabled false, the label reads "Sign-in in progress". The brush is set as a
  /// resource reference so it follows theme changes.
  /// </summary>
  internal void UpdateAccountPresentation(bool enabled, bool busy, string? displayName)
  {
    var label = displayName is not null ? $"IxberexAI account · {displayName} · Signed in" : busy ? "IxberexAI account · Sign-in in progress"
      : enabled ? "Sign in to IxberexAI" : "IxberexAI account · Sign-in unavailable in this preview";
    AccountRailButton.ToolTip = label;
    AutomationProperties.SetName(AccountRailButton, label);
    AutomationProperties.SetItemStatus(AccountRailButton, displayName is null ? "Signed out" : "Signed in");
    AccountRailButton.SetResourceReference(Control.BackgroundProperty, displayName is null ? "NavigationRailBrush" : "AccentSoftBrush");
  }
  void AccountRailButton_Click(object sender, RoutedEventArgs args) => AccountRequested?.Invoke(this, EventArgs.Empty);
  public MailLayoutState Layout => _layout;
  /// <summary>The text typed into the quick search of a connected mailbox, for the saved-mail search.</summary>
  internal string SearchText => _searchText;
  public void AnnounceThemeChange(string message) => SetStatus(message);
  /// <summary>
  /// Ignored before configuration or after deactivation. With a connected mailbox it only stores
  /// the trimmed text and prompts the user. Otherwise it replaces the cancellation source, so an
  /// older ApplySearchAsync that finishes late stops at its cancellation check. Null text becomes
  /// empty, which clears the filter.
  /// </summary>
  public void SetSearchText(string searchText, EmailSearchMode mode = EmailSearchMode.Smart)
  {
    if (!_configured || _deactivated) return;
    if (_real is not null) { _searchText = searchText?.Trim() ?? ""; SetStatus("Press Enter or Search mail to search local headers and saved messages across this mailbox."); return; }
    _tableScrolling?.CancelForNavigation();
    _searchCancellation?.Cancel(); _searchCancellation?.Dispose();
    _searchCancellation = new CancellationTokenSource();
    _searchText = searchText?.Trim() ?? string.Empty;
    _searchMode = mode;
    _ = ApplySearchAsync(_searchText, mode, _searchCancellation.Token);
  }
  /// <summary>
  /// Acts as the view's filter predicate. Folder matching applies only without a connected mailbox.
  /// A null _matchingMessageIds means no search is active, so every message passes that test; the
  /// unread-session test always applies.
  /// </summary>
  bool FilterMessage(object item)
  {
    if (item is not MailMessageItem message) return false;
    if (_real is null && !LocalPreviewFolderFilter.Matches(message, (FolderList.SelectedItem as MailFolderItem)?.Name)) return false;
    return (_matchingMessageIds is null || _matchingMessageIds.Contains(message.Id))
      && MatchesUnreadSession(message);
  }
  internal async Task ApplySearchAsync(string query, EmailSearchMode mode, CancellationToken cancellationToken)
  {
    try
    {
      // An empty query restores the unfiltered list without calling the search service.
      if (query.Length == 0)
      {
        using var restore = _tableScrolling?.SuspendAnchoring();
        _matchingMessageIds = null;
        _messageView.Refresh();
        UpdateCounts();
        SetStatus("Ready · " + _providerName);
        return;
      }
      // Asks for at most 200 message hits from the current folder.
      var result = await _emailSearch.SearchAsync(new EmailSearchRequest(query, mode, EmailSearchCorpusScope.CurrentFolder, 200, EmailSearchTargetScope.Messages), cancellationToken);
      // Dropping the results here keeps a superseded search from overwriting the filter of a newer
      // one.
      cancellationToken.ThrowIfCancellationRequested();
      if (_deactivated) return;
      using var resultRestore = _tableScrolling?.SuspendAnchoring();
      // Ordinal comparison, so a hit only matches a message whose id is identical character for
      // character.
      _matchingMessageIds = result.Hits.Select(hit => hit.MessageId).ToHashSet(StringComparer.Ordinal);
      _messageView.Refresh();
      // Selects the first row of the filtered view, or clears the selection when nothing matched.
      MessageGrid.SelectedIndex = MessageGrid.Items.Count > 0 ? 0 : -1;
      UpdateCounts();
      SetStatus($"{((ListCollectionView)_messageView).Count} results · {mode} · {result.ProviderName}");
    }
    catch (OperationCanceledException) { }
    catch (Exception) { if (!cancellationToken.IsCancellationRequested && !_deactivated) SetStatus("Search is unavailable. Please try again."); }
  }
  void ComposeButton_Click(object sender, RoutedEventArgs args) => ComposeRequested?.Invoke(this, EventArgs.Empty);
  /// <summary>
  /// Ctrl+Shift with the page itself as sender means Reply all. Otherwise the sender's automation
  /// name picks the action: "Forward" maps to Forward, "Reply all" to ReplyAll, and any other name
  /// to Reply. Without a connected mailbox it only raises ComposeRequested when a row is selected.
  /// </summary>
  async void ReplyButton_Click(object sender, RoutedEventArgs args)
  {
    if (_real is not null)
    {
      var action = sender == this && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) ? "Reply all" : (sender as DependencyObject) is { } command ? AutomationProperties.GetName(command) : "Reply";
      await ComposeRealReplyAsync(action == "Reply all" ? Providers.MailMessageAction.ReplyAll : action == "Forward" ? Providers.MailMessageAction.Forward : Providers.MailMessageAction.Reply);
      return;
    }
    var selected = MessageGrid.SelectedItem as MailMessageItem;
    SetStatus(selected is not null ? "Preparing a local reply to " + selected.Sender : "Select a message to reply");
    if (MessageGrid.SelectedItem is MailMessageItem) ComposeRequested?.Invoke(this, EventArgs.Empty);
  }
  async void RefreshButton_Click(object sender, RoutedEventArgs args) => await RefreshMailboxAsync();

  /// <summary>
  /// A connected mailbox is initialized and then loads a page. A local store reloads from disk.
  /// With neither, it only reports that the preview is current.
  /// </summary>
  internal async Task RefreshMailboxAsync()
  {
    if (_real is not null)
    {
      await _real.InitializeAsync(_lifetime.Token);
      await _real.LoadPageAsync(false, _lifetime.Token);
      return;
    }
    if (_mailboxActions is not null)
    {
      // _actionRunning is shared with ApplyLocalMutationAsync, so a reload requested while another
      // local operation runs is dropped rather than queued.
      if (_actionRunning || _deactivated) return;
      _actionRunning = true;
      using var restore = _tableScrolling?.SuspendAnchoring();
      try
      {
        // The running search is cancelled so its results cannot land on the reloaded list.
        _searchCancellation?.Cancel();
        await _mailboxActions.ReloadAsync(_lifetime.Token);
        _matchingMessageIds = null;
        _messageView.Refresh();
        MessageGrid.SelectedIndex = MessageGrid.Items.Count > 0 ? 0 : -1;
        UpdateCounts();
        if (!_deactivated)
        {
          // Reapplies the saved query to the reloaded data. The reload status is set only when
          // there is no query, because a search reports its own status.
          SetSearchText(_searchText, _searchMode);
          if (_searchText.Length == 0) SetStatus("Reloaded saved local preview · No server connection");
        }
      }
      catch (OperationCanceledException) { }
      catch (Exception) { if (!_deactivated) SetStatus("Could not reload local mail. Existing files were preserved."); }
      finally { _actionRunning = false; }
      return;
    }
    SetStatus("Preview data is current");
    SetSecondaryStatus("All folders are up to date · Just now");
  }
  void PreviewCommandButton_Click(object sender, RoutedEventArgs args) => SetStatus("Command preview · No account or server action was performed");
  /// <summary>
  /// In the plain preview it compares filter inclusion before and after the toggle, and refreshes
  /// the view only when the message's visibility actually changes.
  /// </summary>
  async void ToggleReadButton_Click(object sender, RoutedEventArgs args)
  {
    if (_real is not null) { if (SelectedMessage is { } realRead) await ExecuteRealActionAsync(realRead.IsUnread ? Providers.MailMessageAction.MarkRead : Providers.MailMessageAction.MarkUnread); return; }
    if (MessageGrid.SelectedItem is not MailMessageItem selected) return;
    if (_mailboxActions is not null) { await ApplyLocalMutationAsync(selected, SelveNex.LocalStore.LocalMailMutationKind.SetUnread, !selected.IsUnread); return; }
    var wasIncluded = FilterMessage(selected); selected.IsUnread = !selected.IsUnread; if (wasIncluded != FilterMessage(selected)) _messageView.Refresh(); UpdateCounts();
    SetStatus(selected.IsUnread ? "Marked unread in this preview" : "Marked read in this preview");
  }
  async void ToggleFlagButton_Click(object sender, RoutedEventArgs args)
  {
    if (_real is not null) { if (SelectedMessage is { } realFlag) await ExecuteRealActionAsync(realFlag.IsFlagged ? Providers.MailMessageAction.Unflag : Providers.MailMessageAction.Flag); return; }
    if (MessageGrid.SelectedItem is not MailMessageItem selected) return;
    if (_mailboxActions is not null) { await ApplyLocalMutationAsync(selected, SelveNex.LocalStore.LocalMailMutationKind.SetFlagged, !selected.IsFlagged); return; }
    var wasIncluded = FilterMessage(selected); selected.IsFlagged = !selected.IsFlagged; if (wasIncluded != FilterMessage(selected)) _messageView.Refresh();
    SetStatus(selected.IsFlagged ? "Flagged in this preview" : "Flag removed in this preview");
  }
  async void RemoveMessageButton_Click(object sender, RoutedEventArgs args)
  {
    if (_real is not null) { await ExecuteRealActionAsync(sender is DependencyObject command && AutomationProperties.GetName(command) == "Archive" ? Providers.MailMessageAction.Archive : Providers.MailMessageAction.Delete); return; }
    if (MessageGrid.SelectedItem is not MailMessageItem selected) return;
    if (_mailboxActions is not null) { await ApplyLocalMutationAsync(selected, sender is DependencyObject { } command && AutomationProperties.GetName(command) == "Archive" ? SelveNex.LocalStore.LocalMailMutationKind.Archive : SelveNex.LocalStore.LocalMailMutationKind.Delete); return; }
    // Keeps the selection near the removed row. Removing index 3 selects 2; removing index 0 keeps
    // 0, now the next message. The index is clamped to the last row.
    var removalIndex = Math.Max(0, MessageGrid.SelectedIndex - 1);
    _messages.Remove(selected);
    if (MessageGrid.Items.Count > 0) MessageGrid.SelectedIndex = Math.Min(removalIndex, MessageGrid.Items.Count - 1);
    SetStatus("Message moved in this preview · Nothing was changed on a server");
    UpdateCounts();
  }
  async void RestoreMessageButton_Click(object sender, RoutedEventArgs args)
  {
    // With a connected mailbox the button opens the move menu, anchored on the sender when it is a
    // FrameworkElement, otherwise on the grid.
    if (_real is not null) { await ShowRealMoveMenuAsync(sender as FrameworkElement ?? MessageGrid); return; }
    // A local restore applies only to messages stored in Archive or Deleted; any other selection
    // just gets the hint.
    if (_mailboxActions is not null && MessageGrid.SelectedItem is MailMessageItem
      { StoredFolder: SelveNex.LocalStore.LocalMailFolder.Archive or SelveNex.LocalStore.LocalMailFolder.Deleted } selected)
    {
      await ApplyLocalMutationAsync(selected, SelveNex.LocalStore.LocalMailMutationKind.Restore);
      return;
    }
    SetStatus("Move preview · In Deleted or Archive, use this button to restore the selected message");
  }
  internal async Task ApplyLocalMutationAsync(MailMessageItem selected, SelveNex.LocalStore.LocalMailMutationKind kind, bool value = false)
  {
    // Only one local store operation runs at a time. A call made while another is running, or
    // after deactivation, returns without doing anything.
    if (_mailboxActions is null || _actionRunning || _deactivated) return;
    _actionRunning = true;
    try
    {
      await _mailboxActions.MutateAsync(selected.Id, kind, value, _lifetime.Token);
      if (_deactivated) return;
      // Refreshes only when view membership disagrees with the filter, for example a message moved
      // out of the folder being shown.
      if (_messageView.Contains(selected) != FilterMessage(selected)) _messageView.Refresh();
      // If the mutation removed the selected row, the first remaining row is selected.
      if (MessageGrid.SelectedItem is null && MessageGrid.Items.Count > 0) MessageGrid.SelectedIndex = 0;
      UpdateCounts();
      SetStatus(kind switch
      {
        SelveNex.LocalStore.LocalMailMutationKind.Delete => "Moved to Deleted locally · Original content retained · Use Move to restore",
        SelveNex.LocalStore.LocalMailMutationKind.Archive => "Archived locally · Original content retained",
        SelveNex.LocalStore.LocalMailMutationKind.Restore => "Restored locally · Nothing changed on a server",
        _ => "Saved locally · Nothing changed on a server"
      });
    }
    catch (OperationCanceledException) { }
    catch (SelveNex.LocalStore.LocalMailConflictException)
    {
      if (!_deactivated) SetStatus("This message changed in another window. Refresh and retry.");
    }
    catch (Exception)
    {
      if (!_deactivated) SetStatus("Could not save the local change. Refresh before retrying; existing mail was retained.");
    }
    finally { _actionRunning = false; }
  }
  async void SortButton_Click(object sender, RoutedEventArgs args)
  {
    if (_real is not null)
    {
      if (_real.IsLoading) return;
      // Flips direction on the Received field. When the current sort is Received descending it
      // requests ascending; any other current sort requests descending. Requests made while a page
      // is loading are ignored.
      try { await _real.SortAsync(new(Providers.MailFolderSortField.Received, !(_real.Sort is { Field: Providers.MailFolderSortField.Received } sort && sort.Descending)), _lifetime.Token); }
      catch (OperationCanceledException) { }
      return;
    }
    // Locally it flips _reverseOrder. It installs the comparer on first use and otherwise
    // refreshes the view to re-sort, then restores the previously selected message.
    using var restore = _tableScrolling?.SuspendAnchoring();
    var selected = MessageGrid.SelectedItem as MailMessageItem;
    _reverseOrder = !_reverseOrder;
    if (_sourceOrder is not null && _messageView is ListCollectionView collection)
    {
      _sourceOrder.IsReversed = _reverseOrder;
      if (!ReferenceEquals(collection.CustomSort, _sourceOrder)) collection.CustomSort = _sourceOrder;
      else collection.Refresh();
    }
    MessageGrid.SelectedItem = selected;
    SetStatus(_real is null ? _reverseOrder ? "Oldest messages first" : "Newest messages first"
      : "Reversed the loaded page only. Refresh returns to the newest headers.");
  }
  void FolderList_SelectionChanged(object sender, SelectionChangedEventArgs args)
  {
    using var restore = _tableScrolling?.SuspendAnchoring();
    if (FolderList.SelectedItem is not MailFolderItem folder) return;
    // Section headers cannot be selected, so the selection jumps to index 1.
    if (folder.IsSection) { FolderList.SelectedIndex = 1; return; }
    ResetUnreadSession();
    if (_real is null) _presentedMailboxView = CurrentMailboxViewContext;
    FolderTitle.Text = folder.Name;
    FolderSubtitle.Text = folder.UnreadCount > 0 ? $"{folder.UnreadCount} unread · Preview folder" : "Preview folder";
    SetStatus(folder.Name + " · Local preview");
    if (!_configured) return; // XAML can invoke this during component construction before state exists.
    // In the preview, changing folders clears the old search matches. The search is then rerun for
    // the new folder below.
    if (_real is null) _matchingMessageIds = null;
    _messageView.Refresh(); MessageGrid.SelectedIndex = MessageGrid.Items.Count > 0 ? 0 : -1; UpdateCounts();
    if (_real is null && _searchText.Length > 0) SetSearchText(_searchText, _searchMode);
  }
  void MessageGrid_SelectionChanged(object sender, SelectionChangedEventArgs args)
  {
    // Selection changes caused by replacing the message batch are ignored.
    if (_replacingMessages) return;
    if (_real is not null)
    {
      // Only user-driven selection (outside _updatingReal) cancels a deferred view restore and
      // decides whether to keep following new mail. Selecting the newest header turns following
      // on; any other header turns it off.
      if (!_updatingReal && MessageGrid.SelectedItem is MailMessageItem) CancelDeferredMailboxViewRestore();
      UpdateRealActionButtons();
      if (!_updatingReal && MessageGrid.SelectedItem is MailMessageItem selectedHeader)
      {
        _followNewest = selectedHeader.Id == _real.NewestMessageId;
        _arrivalWithoutSelection = null;
      }
      ReadRealSelection();
      return;
    }
    if (MessageGrid.SelectedItem is MailMessageItem selected) SetStatus(selected.Sender + " · " + selected.Subject);
  }
  void ReadingPaneSelector_SelectionChanged(object sender, SelectionChangedEventArgs args)
  {
    // Each layout selector reads the item's Tag as an enum name. A missing or unparseable tag
    // leaves the layout unchanged.
    if (((ReadingPaneSelector.SelectedItem as ComboBoxItem)?.Tag as string) is { } tag
      && Enum.TryParse<ReadingPanePlacement>(tag, out var placement))
    { _layout = _layout with { ReadingPane = placement }; ApplyLayout(); SaveAppearancePreferences(); }
  }
  void FolderPaneSelector_SelectionChanged(object sender, SelectionChangedEventArgs args)
  {
    if (((FolderPaneSelector.SelectedItem as ComboBoxItem)?.Tag as string) is { } tag
      && Enum.TryParse<FolderPaneMode>(tag, out var mode))
    { _layout = _layout with { FolderPane = mode }; ApplyLayout(); SaveAppearancePreferences(); }
  }
  void DensitySelector_SelectionChanged(object sender, SelectionChangedEventArgs args)
  {
    if (((DensitySelector.SelectedItem as ComboBoxItem)?.Tag as string) is { } tag
      && Enum.TryParse<MessageDensity>(tag, out var density))
    { _layout = _layout with { Density = density }; ApplyLayout(); SaveAppearancePreferences(); }
  }
  void SeparatorSelector_SelectionChanged(object sender, SelectionChangedEventArgs args)
  {
    if (((SeparatorSelector.SelectedItem as ComboBoxItem)?.Tag as string) is { } tag
      && Enum.TryParse<MessageSeparatorMode>(tag, out var separators))
    { _layout = _layout with { Separators = separators }; ApplyLayout(); SaveAppearancePreferences(); }
  }
  void ApplyLayout()
  {
    // Returns early until the named elements exist, because selectors can fire during XAML
    // construction.
    if (FolderPaneColumn is null || MainContentGrid is null) return; // XAML can raise this before componentS are assigned.
    _tableScrolling?.StopWheelMotion();
    // The scroll position is preserved only when the row height is about to change.
    if (MessageGrid.RowHeight != _layout.MessageRowHeight) _tableScrolling?.PreserveAfterLayoutChange();
    UpdateMailboxPanelBounds();
    FolderPaneColumn.Width = new GridLength(_layout.FolderWidth);
    ExpandedFolderPane.Visibility = _layout.FolderPane == FolderPaneMode.Expanded ? Visibility.Visible : Visibility.Collapsed;
    // Compact mode shows the folder strip in the preview and a folder button when a mailbox is
    // connected.
    CompactFolderPane.Visibility = _real is null && _layout.FolderPane == FolderPaneMode.Compact ? Visibility.Visible : Visibility.Collapsed;
    CompactRealFoldersButton.Visibility = _real is not null && _layout.FolderPane == FolderPaneMode.Compact ? Visibility.Visible : Visibility.Collapsed;
    MessageGrid.RowHeight = _layout.MessageRowHeight;
    ApplyMessageSeparators();
    MessageListPane.Visibility = Visibility.Visible;
    // The reading pane is rebuilt only when its placement changed. _appliedReadingPane starts
    // unset, so the first call always applies it.
    if (_appliedReadingPane != _layout.ReadingPane)
    {
      var previous = _appliedReadingPane;
      ApplyReadingPanePlacement();
      _appliedReadingPane = _layout.ReadingPane;
      // Showing or hiding the reader with a connected mailbox re-reads the selection. The first
      // application is excluded because previous is null.
      if (previous is not null && (previous == ReadingPanePlacement.Hidden || _layout.ReadingPane == ReadingPanePlacement.Hidden) && _real is not null) ReadRealSelection();
    }
    SetSecondaryStatus($"Reader {_layout.ReadingPane} · Folders {_layout.FolderPane} · {_layout.Density} · Lines {_layout.Separators}");
    QueueColumnAutoFit();
  }
  /// <summary>
  /// The grid has three rows and three columns; row 1 or column 1 holds the 5-pixel splitter. At
  /// Bottom the rows are 48*:5:52*, so 1005 pixels of height give 480 to the list and 520 to the
  /// reader. At Right the same split is applied to columns as 46*:5:54*.
  /// </summary>
  void ApplyReadingPanePlacement()
  {
    var rows = MainContentGrid.RowDefinitions;
    var columns = MainContentGrid.ColumnDefinitions;
    switch (_layout.ReadingPane)
    {
      case ReadingPanePlacement.Bottom:
        rows[0].Height = new GridLength(48, GridUnitType.Star); rows[1].Height = new GridLength(5);
        rows[2].Height = new GridLength(52, GridUnitType.Star);
        columns[0].Width = new GridLength(1, GridUnitType.Star); columns[1].Width = new GridLength(0); columns[2].Width = new GridLength(0);
        Place(MessageListPane, 0, 0); Place(WorkspaceSplitter, 1, 0); Place(ReadingPane, 2, 0);
        WorkspaceSplitter.ResizeDirection = GridResizeDirection.Rows; WorkspaceSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        // NaN lets the splitter stretch along the free axis while the other axis stays fixed at 5.
        WorkspaceSplitter.VerticalAlignment = VerticalAlignment.Stretch; WorkspaceSplitter.Width = double.NaN; WorkspaceSplitter.Height = 5;
        WorkspaceSplitter.Visibility = Visibility.Visible; ReadingPane.Visibility = Visibility.Visible; break;
      case ReadingPanePlacement.Right:
        rows[0].Height = new GridLength(1, GridUnitType.Star); rows[1].Height = new GridLength(0); rows[2].Height = new GridLength(0);
        columns[0].Width = new GridLength(46, GridUnitType.Star); columns[1].Width = new GridLength(5);
        columns[2].Width = new GridLength(54, GridUnitType.Star);
        Place(MessageListPane, 0, 0); Place(WorkspaceSplitter, 0, 1); Place(ReadingPane, 0, 2);
        WorkspaceSplitter.ResizeDirection = GridResizeDirection.Columns; WorkspaceSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
        WorkspaceSplitter.VerticalAlignment = VerticalAlignment.Stretch; WorkspaceSplitter.Width = 5; WorkspaceSplitter.Height = double.NaN;
        WorkspaceSplitter.Visibility = Visibility.Visible; ReadingPane.Visibility = Visibility.Visible; break;
      // Any other placement collapses the splitter and the reader and gives the list the whole
      // grid.
      default:
        rows[0].Height = new GridLength(1, GridUnitType.Star); rows[1].Height = new GridLength(0); rows[2].Height = new GridLength(0);
        columns[0].Width = new GridLength(1, GridUnitType.Star); columns[1].Width = new GridLength(0); columns[2].Width = new GridLength(0);
        Place(MessageListPane, 0, 0); WorkspaceSplitter.Visibility = Visibility.Collapsed; ReadingPane.Visibility = Visibility.Collapsed; break;
    }
  }
  void ApplyMessageSeparators()
  {
    // None hides the lines. Defined uses BorderBrush, and every other mode uses
    // MessageSeparatorBrush.
    MessageGrid.GridLinesVisibility = _layout.Separators == MessageSeparatorMode.None
      ? DataGridGridLinesVisibility.None : DataGridGridLinesVisibility.Horizontal;
    MessageGrid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty,
      _layout.Separators == MessageSeparatorMode.Defined ? "BorderBrush" : "MessageSeparatorBrush");
  }
  void SaveAppearancePreferences()
  {
    // Nothing is saved while preferences are being restored, so loading saved values through the
    // selectors does not write them back. A failed save is ignored.
    if (!_restoringPreferences && _preferencesStore is not null) _preferencesStore.TrySave(_layout);
  }
}

/*
 * Tears the page down at most once. It completes the startup inbox presentation, aborts pending
 * pane-resize work, releases layout hosts and context menus, and closes popups and child windows.
 * It then unsubscribes from mailbox, batch and view events, detaches the message view from its
 * source, and cancels the page lifetime and any running search.
 */
using System.Windows;

namespace SelveNex.Workspace;

public partial class MailWorkspacePage
{
  internal void Deactivate()
  {
    // The flag is set before any teardown, so a second call returns at once. The async handlers in
    // the toolbar code check it after their awaits so they stop touching a torn-down page.
    if (_deactivated) return;
    _deactivated = true;
    CompleteStartupInboxPresentation();
    _paneResizeFinish?.Abort();
    ReaderResizeHost.ReleaseLayout();
    FolderResizeHost.ReleaseLayout();
    TableResizeHost.ReleaseLayout();
    DeactivateMessageContextMenus();
    DeactivateFolderContextMenus();
    DeactivateColumnChoices();
    DeactivateHtmlReader();
    DeactivateColumnAutoFit();
    MailRowDrawingContext.Release(MessageGrid);
    MailActivityPopup.IsOpen = false;
    _fetchWindow?.Close();
    // The values are copied first, so closing a window never enumerates the live dictionary while
    // it could be changing.
    foreach (var window in _messageWindows.Values.ToArray()) window.Close();
    if (_real is not null)
    {
      _real.Changed -= RealMailbox_Changed;
      _real.UnreadPresentationChanged -= UnreadPresentationChanged;
    }
    if (_messages is MailMessageBatchCollection batch) { batch.Replacing -= MessageBatch_Replacing; batch.Replaced -= MessageBatch_Replaced; }
    _realMessage?.Cancel();
    if (_tableScrolling is not null) _tableScrolling.InteractionChanged -= ListInteractionChanged;
    _real?.SetListRefreshDeferred(false);
    _tableScrolling?.Dispose();
    MessageGrid.RemoveHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, new System.Windows.Controls.ScrollChangedEventHandler(BrowsingScrolled));
    _browsing?.Dispose(); MessageGrid.ItemsSource = null;
    if (_messageView is System.Windows.Data.ListCollectionView view)
    {
      ((System.Collections.Specialized.INotifyCollectionChanged)view).CollectionChanged -= DayDividerViewChanged;
      // Clearing sort and filter inside one DeferRefresh costs a single refresh instead of one per
      // property.
      using (view.DeferRefresh()) { view.CustomSort = null; view.Filter = null; }
      view.DetachFromSourceCollection();
    }
    // Cancelling the lifetime token stops reloads, page loads and local mutations that were
    // started with it.
    _sourceOrder?.Dispose(); _lifetime.Cancel(); _lifetime.Dispose();
    _searchCancellation?.Cancel(); _searchCancellation?.Dispose(); _searchCancellation = null;
  }
}

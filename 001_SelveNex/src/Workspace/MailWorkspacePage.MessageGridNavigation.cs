/*
 * Keeps the mail workspace's message list, panes and background image warming consistent as the
 * user navigates, resizes and switches folders. RefreshImagePreload and WarmFolderImagesAsync form
 * a loop: each warm pass calls RefreshImagePreload when it ends, so a new pass starts if the
 * folder snapshot or save progress has moved on. A pane resize sets _paneResizeActive, and
 * ListInteractionChanged uses it to freeze browsing and defer list refreshes. FinishPaneResize
 * undoes that and replays any work that was held back. MessageBatch_Replacing and
 * MessageBatch_Replaced must run as a pair around each batch swap: the first records the selection
 * and an anchoring mode, and the second restores the selection and clears both.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SelveNex.Providers;
using SelveNex.Reading;
using SelveNex.Scrolling;
using SelveNex.Shell;

namespace SelveNex.Workspace
{
    public partial class MailWorkspacePage : UserControl
    {
        /// <summary>
        /// Compares the current folder snapshot with the one last warmed, then starts a warm pass
        /// when there is new work.
        /// </summary>
        private void RefreshImagePreload()
        {
            // Nothing is done during a pane resize; FinishPaneResize calls this again once the
            // resize ends.
            if (_paneResizeActive)
                return;
            // A null capture means nothing should be warmed, such as while the page is inactive or
            // hidden, behind the splash, checking the startup inbox, or with the reading pane
            // hidden.
            var capture = _deactivated || !IsLoaded || !IsVisible || _readerBehindSplash ||
                _real?.IsCheckingStartupInbox == true || _layout.ReadingPane == ReadingPanePlacement.Hidden
                ? null : _real?.ImagePreloadCapture;
            bool remote = _layout.LoadExternalImagesAutomatically && _layout.PreloadExternalImages;
            // A different mailbox, folder, UidValidity or remote mode makes the warmed images
            // stale. The running pass is cancelled, the cache is cleared and the completed marker
            // is dropped, so the new target is warmed from scratch.
            if (_imageWarmCapture?.Mailbox != capture?.Mailbox || _imageWarmCapture?.Folder != capture?.Folder ||
                _imageWarmCapture?.UidValidity != capture?.UidValidity || remote != _imageWarmRemote)
            {
                _imageWarmTask?.Cancel();
                _recentImages.Clear();
                _imageWarmCompleted = null;
            }
            _imageWarmCapture = capture;
            _imageWarmRemote = remote;
            var progress = _real?.FetchProgress;
            // SessionSaved is divided by 20 with integer division, so progress only counts as
            // changed after every 20 saved messages; for example 20 and 39 both give 1, and 40
            // gives 2.
            _imageWarmProgress = progress is null
                ? default : (progress.RunId, progress.Running, progress.SessionSaved / 20);
            // A pass starts only if this snapshot or progress has not completed yet, no pass is
            // running, and both _realMessage and _imageLoad are null.
            if (capture is not null &&
                (!ReferenceEquals(capture, _imageWarmCompleted) || _imageWarmProgress != _imageWarmCompletedProgress) &&
                _imageWarmTask is null && _realMessage is null && _imageLoad is null)
                _ = WarmFolderImagesAsync();
        }

        /// <summary>
        /// The linked token is stored in _imageWarmTask, so RefreshImagePreload and
        /// OpenMessageWindow can cancel the pass and page lifetime cancellation also stops it.
        /// </summary>
        private async Task WarmFolderImagesAsync()
        {
            using var pending = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _imageWarmTask = pending;
            LocalFolderHeaderSnapshot? capture = null;
            var progress = _imageWarmProgress;
            try
            {
                // The 700 ms delay absorbs quick successive refreshes. Capture and progress are
                // read again afterwards, so the pass uses the latest values rather than those at
                // start.
                await Task.Delay(TimeSpan.FromMilliseconds(700), pending.Token);
                capture = _imageWarmCapture;
                progress = _imageWarmProgress;
                if (capture is null || _real is not { } source || _realMessage is not null || _imageLoad is not null)
                    return;
                string? selected = source.ImagePreloadSourceId(SelectedMessage);
                // The remote loader is created once and then reused; without remote mode, null is
                // passed and only saved HTML is read.
                IRemoteMailImageLoader? loader = _imageWarmRemote
                    ? _backgroundImageLoader ??= new RemoteMailImageLoader(null, 1, TimeSpan.FromSeconds(5)) : null;
                // The warming work runs on the thread pool and uses the same token, so cancelling
                // stops both the wait and the work.
                await Task.Run(() => _recentImages.WarmAsync(
                    capture, selected,
                    (header, token) => source.ReadSavedHtmlForPreloadAsync(
                        capture.Mailbox, header, token),
                    loader, pending.Token), pending.Token);
            }
            catch (OperationCanceledException) when (pending.IsCancellationRequested) { }
            catch (Exception)
            {
                // The preload is only an optimization.
            }
            finally
            {
                // A pass that was not cancelled records the snapshot and progress it used, even if
                // it returned early or failed. RefreshImagePreload then does not restart it for
                // the same values.
                if (!pending.IsCancellationRequested)
                {
                    _imageWarmCompleted = capture;
                    _imageWarmCompletedProgress = progress;
                }
                // The task is cleared first so the following RefreshImagePreload may start a
                // follow-up pass if the target changed while this one ran.
                _imageWarmTask = null;
                RefreshImagePreload();
            }
        }

        /// <summary>
        /// Handed to message windows as a lookup; warmed documents are offered only in remote mode.
        /// </summary>
        internal HtmlMailDocument? PreparedImages(HtmlMailDocument document)
            => _imageWarmRemote ? _recentImages.Find(document) : null;

        private async void AllMailboxFolders_Changed(object sender, RoutedEventArgs args)
        {
            // _updatingReal and _restoringPreferences guard against reacting to checkbox changes
            // the code makes itself.
            if (_updatingReal || _restoringPreferences || _real is null || _deactivated)
                return;
            await SetAllMailboxFoldersAsync(AllMailboxFolders.IsChecked == true);
        }

        /// <summary>
        /// The choice is saved before it is applied. If saving fails, the checkbox is put back
        /// under _updatingReal so the Changed handler does not run again, and _layout stays as it
        /// was.
        /// </summary>
        private async Task SetAllMailboxFoldersAsync(bool show)
        {
            if (_real is null || _deactivated || _layout.ShowAllMailboxes == show)
                return;
            var requested = _layout with { ShowAllMailboxes = show };
            if (_preferencesStore?.TrySave(requested) != true)
            {
                _updatingReal = true;
                try { AllMailboxFolders.IsChecked = _layout.ShowAllMailboxes; }
                finally { _updatingReal = false; }
                SetStatus("The mailbox layout choice could not be saved.");
                return;
            }
            _layout = requested;
            // The saved layout is kept even if loading the folders fails; cancellation is silent
            // and other failures only set a status.
            try { await _real.SetShowAllMailboxesAsync(show, _lifetime.Token); }
            catch (OperationCanceledException) { }
            catch { SetStatus("Some saved mailbox folders could not be loaded. Existing messages are preserved."); }
            if (!_deactivated)
                UpdateRealMailbox();
        }

        private void MailboxLayoutGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
                UpdateMailboxPanelBounds();
        }

        /// <summary>
        /// In expanded mode the maximum is the grid width minus 53 and 320, clamped to 180–600. For
        /// example, 1000 gives 600, 600 gives 227, and 400 gives 180. When collapsed, the minimum
        /// is 0 and the maximum 600.
        /// </summary>
        private void UpdateMailboxPanelBounds()
        {
            if (MailboxPanelSplitter is null || FolderPaneColumn is null)
                return;
            bool expanded = _layout.FolderPane == FolderPaneMode.Expanded;
            MailboxPanelSplitter.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            FolderPaneColumn.MinWidth = expanded ? 180 : 0;
            FolderPaneColumn.MaxWidth = expanded && MailboxLayoutGrid.ActualWidth > 0
                ? Math.Clamp(MailboxLayoutGrid.ActualWidth - 53 - 320, 180, 600) : 600;
        }

        private void MailboxPanelSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!e.Canceled)
                SaveMailboxPanelWidth();
        }

        private void MailboxPanelSplitter_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Left or Key.Right)
                SaveMailboxPanelWidth();
        }

        /// <summary>
        /// Persists the current column width clamped to 180–600; nothing is saved unless the folder
        /// pane is expanded.
        /// </summary>
        internal void SaveMailboxPanelWidth()
        {
            if (_layout.FolderPane != FolderPaneMode.Expanded)
                return;
            _layout = _layout with { ExpandedFolderWidth = Math.Clamp(FolderPaneColumn.ActualWidth, 180, 600) };
            SaveAppearancePreferences();
        }

        /// <summary>
        /// Any wheel scrolling in the grid stops automatic following of the newest message.
        /// </summary>
        private void MessageGrid_WheelNavigation(object sender, MouseWheelEventArgs args)
            => _followNewest = false;

        private void MessageGrid_DoubleClick(object sender, MouseButtonEventArgs args)
        {
            // Double-clicks on a day divider are swallowed so they never open a message.
            if (IsDayDividerOrigin(args.OriginalSource as DependencyObject))
            {
                args.Handled = true;
                return;
            }
            if (args.ChangedButton != MouseButton.Left || args.OriginalSource is not DependencyObject origin ||
                ItemsControl.ContainerFromElement(MessageGrid, origin) is not DataGridRow { Item: MailMessageItem row })
                return;
            args.Handled = true;
            OpenMessageWindow(row);
        }

        /// <summary>
        /// Handles wheel-speed shortcuts, Enter to open a message, and paging keys over the whole
        /// browsed range instead of only the loaded rows.
        /// </summary>
        private void MessageGrid_PreviewKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Handled)
                return;
            bool wheelSpeed = MessageTableScrollController.IsWheelSpeedShortcut(args.Key, args.KeyboardDevice.Modifiers);
            // Walks up from the key's source to the grid. Column headers keep all keys, and text
            // inputs keep the wheel-speed shortcuts.
            for (DependencyObject? obstruction = args.OriginalSource as DependencyObject;
                obstruction is not null && obstruction != MessageGrid;
                obstruction = obstruction is Visual ? VisualTreeHelper.GetParent(obstruction) : LogicalTreeHelper.GetParent(obstruction))
            {
                if (obstruction is DataGridColumnHeader ||
                    (wheelSpeed && obstruction is TextBoxBase or System.Windows.Controls.PasswordBox or System.Windows.Controls.ComboBox))
                    return;
            }
            if (wheelSpeed)
            {
                // Repeats are swallowed, so holding the key changes the speed once per press.
                if (args.IsRepeat)
                    args.Handled = true;
                else
                    args.Handled = TryAdjustWheelSpeed(args.Key, args.KeyboardDevice.Modifiers);
                return;
            }
            if (args.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None &&
                MessageGrid.SelectedItem is MailMessageItem enterTarget)
            {
                args.Handled = true;
                OpenMessageWindow(enterTarget);
                return;
            }
            // Only plain or Ctrl-modified navigation keys are handled, and only when the grid has
            // items.
            if (Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Control && MessageGrid.Items.Count > 0 &&
                args.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Up or Key.Down)
            {
                // Page size is the rows that fit in the height minus 34, less one, and at least 1.
                // For example, height 634 and row height 30 give 600/30 = 20, so 19.
                int page = Math.Max(1,
                    (int)((MessageGrid.ActualHeight - 34) / MessageGrid.RowHeight) - 1);
                int selected = Math.Max(0, MessageGrid.SelectedIndex);
                // The index is absolute: the browsing window's Start plus the selection's position
                // within the shown rows.
                int current = (_browsing?.Start ?? 0) + selected;
                int requestedIndex = args.Key switch
                {
                    Key.PageUp => current - page,
                    Key.PageDown => current + page,
                    Key.Home => 0,
                    Key.End => (_browsing?.Total ?? MessageGrid.Items.Count) - 1,
                    Key.Up => current - 1,
                    _ => current + 1,
                };
                _followNewest = false;
                _tableScrolling?.CancelForNavigation();
                // Clearing _browseRemaining and cancelling table scrolling keep pending scroll
                // work from fighting the keyboard move.
                _browseRemaining = 0;
                // Without a browsing range the index is clamped to the loaded items; with 10
                // items, current 8 and a page of 19, PageDown gives 27, clamped to 9.
                MailMessageItem? row = (_browsing?.EnsureIndex(requestedIndex)
                    ?? MessageGrid.Items[Math.Clamp(requestedIndex, 0, MessageGrid.Items.Count - 1)]) as MailMessageItem;
                if (row is not null)
                    NavigateToMessage(row);
                // UpdateLayout applies the scroll right away, before the next key repeat is
                // handled.
                MessageGrid.ScrollIntoView(MessageGrid.SelectedItem);
                MessageGrid.UpdateLayout();
                args.Handled = true;
            }
        }

        /// <summary>
        /// Plus adds 12 up to 120, minus subtracts 12 down to 36, and the remaining shortcut resets
        /// to 84. The status shows the speed relative to 84: 120 gives 143% and 36 gives 43%. It is
        /// shown even when the value did not change.
        /// </summary>
        internal bool TryAdjustWheelSpeed(Key key, ModifierKeys modifiers)
        {
            if (!_configured || _deactivated || _tableScrolling is null ||
                !MessageTableScrollController.IsWheelSpeedShortcut(key, modifiers))
                return false;
            int before = _layout.WheelPixelsPerNotch;
            int after = key switch
            {
                Key.OemPlus or Key.Add => Math.Min(before + 12, 120),
                Key.OemMinus or Key.Subtract => Math.Max(before - 12, 36),
                _ => 84,
            };
            int percent = (int)Math.Round(100 * after / 84.0);
            SetStatus($"Message scrolling · {percent}% of default speed");
            if (before != after)
            {
                _tableScrolling.SetWheelPixelsPerNotch(after);
                _layout = _layout with { WheelPixelsPerNotch = after };
                if (_preferencesStore is not null)
                    PendingWheelSpeedSave = SaveWheelSpeedAsync(_layout);
            }
            return true;
        }

        private async Task SaveWheelSpeedAsync(MailLayoutState layout)
        {
            // A failure is reported only if the page is still active and the failed layout is
            // still the current one, so a stale save after a later change stays quiet.
            if (await _preferencesStore!.TrySaveAsync(layout) || _deactivated || !ReferenceEquals(layout, _layout))
                return;
            SetStatus("Message scrolling speed changed for this session. The preference could not be saved.");
        }

        /// <summary>
        /// Marks the row read on press, before the grid changes its selection.
        /// </summary>
        private void MessageGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
        {
            if (args.OriginalSource is not DependencyObject source || IsDayDividerOrigin(source))
                return;
            if (ItemsControl.ContainerFromElement(MessageGrid, source) is DataGridRow
                {
                    Item: MailMessageItem row
                })
                MarkNavigationRead(row);
        }

        internal void NavigateToMessage(MailMessageItem row)
        {
            MarkNavigationRead(row);
            MessageGrid.SelectedItem = row;
        }

        /// <summary>
        /// Marks read only while the page and reading pane are visible and no batch replacement or
        /// unread-source switch is running.
        /// </summary>
        private async void MarkNavigationRead(MailMessageItem row)
        {
            if (_deactivated || _replacingMessages || IsSwitchingUnreadSource || !IsLoaded || !IsVisible ||
                !ReadingPane.IsVisible || _layout.ReadingPane == ReadingPanePlacement.Hidden || _real is null)
                return;
            try { await _real.MarkSelectedMessageReadAsync(row); }
            catch (OperationCanceledException) { }
        }

        internal void OpenMessageWindow(MailMessageItem row)
        {
            if (_deactivated)
                return;
            // Each message id has at most one window; a second open restores and activates the
            // existing window.
            if (_messageWindows.TryGetValue(row.Id, out MailMessageWindow? existing))
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }
            MailMessageWindowSession? session = _real?.CreateMessageWindowSession(row);
            // With a real workspace its session is used, and a null session opens nothing. Without
            // one, a session is built from the row's own data and marks the row read locally.
            session ??= _real is null
                ? new MailMessageWindowSession(row.Id, row.Subject, row.ReceivedDetail,
                    _ => Task.FromResult(new ProviderOpenedMessage(row.Subject, row.Sender,
                        row.HeaderAddressLine, row.Body, row.HasAttachment != false ? 1 : 0,
                        true, row.HtmlDocument, null)),
                    _ =>
                    {
                        row.IsUnread = false;
                        return Task.CompletedTask;
                    }, null)
                : null;
            if (session is null)
                return;
            // The warm pass is cancelled so it does not compete with the new window's loading.
            _imageWarmTask?.Cancel();
            var window = new MailMessageWindow(session, _layout.LoadExternalImagesAutomatically,
                null, null, PreparedImages)
            {
                Owner = Window.GetWindow(this)
            };
            _messageWindows.Add(row.Id, window);
            // Removing the entry on close lets the next open create a fresh window.
            window.Closed += (_, _) => _messageWindows.Remove(row.Id);
            window.Show();
        }

        private bool HasPendingArrival
        {
            get
            {
                MailTableArrival? arrival = _real?.LatestArrival;
                // An arrival is pending until ScrollToArrival records its message id in
                // _positionedArrival.
                return arrival is not null && arrival.MessageId != _positionedArrival;
            }
        }

        private void ListInteractionChanged(object? sender, EventArgs args)
        {
            bool interacting = _paneResizeActive || _tableScrolling?.IsUserScrolling == true;
            // Browsing is frozen during a pane resize or while table scrolling holds the browsing
            // range.
            if (_browsing is not null)
                _browsing.Freeze(_paneResizeActive || _tableScrolling?.HoldsBrowsingRange == true);
            if (!interacting)
                QueueBrowsing();
            _real?.SetListRefreshDeferred(interacting);
            if (!interacting)
                UpdateNewestPosition();
            else
            {
                // Scrolling by the user stops following the newest message; pane and viewport
                // resizes do not.
                if (!_paneResizeActive && _tableScrolling?.IsResizingViewport != true)
                    _followNewest = false;
            }
        }

        private void UpdateNewestPosition()
        {
            if (_deactivated || IsSwitchingUnreadSource || _real is null || _real.IsLoading || _paneResizeActive ||
                _tableScrolling?.IsUserScrolling == true)
                return;
            MailboxViewContext context = CurrentMailboxViewContext;
            // A new mailbox view context restarts following, so opening a folder moves to its
            // newest message again.
            if (_newestContext != context)
            {
                _newestContext = context;
                _followNewest = true;
                _positionedNewest = null;
            }
            // At most one positioning callback is queued. It runs only for a pending arrival, or
            // when following is on, the list is not unread-only, and the newest message has not
            // been placed yet.
            if (_positionNewestQueued || (!HasPendingArrival &&
                (_unreadOnly || !_followNewest || _real.NewestMessageId is null || _positionedNewest is not null)))
                return;
            _positionNewestQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                _positionNewestQueued = false;
                // If the context changed before the callback ran, the method is called again so
                // the context is reset and the check repeated.
                if (CurrentMailboxViewContext != context)
                {
                    UpdateNewestPosition();
                    return;
                }
                if (_deactivated || IsSwitchingUnreadSource || _real is null || _real.IsLoading || _paneResizeActive || _tableScrolling?.IsUserScrolling == true)
                    return;
                // A pending arrival takes priority over moving to the newest message.
                if (HasPendingArrival && _real.LatestArrival is { } latest)
                {
                    ScrollToArrival(_real, latest);
                    return;
                }
                if (_unreadOnly || !_followNewest || _positionedNewest is not null)
                    return;
                MailMessageItem? row = ExposeMessage(_real.NewestMessageId);
                if (row is null)
                    return;
                // Anchoring is suspended so the anchor logic does not undo the programmatic
                // selection and scroll.
                using (_tableScrolling?.SuspendAnchoring())
                {
                    MessageGrid.SelectedItem = row;
                    MessageGrid.ScrollIntoView(row);
                    _positionedNewest = row.Id;
                }
            });
        }

        private void ScrollToArrival(IRealMailboxWorkspace source, MailTableArrival arrival)
        {
            // Arrivals whose index or id no longer match the source list are ignored.
            if (arrival.Index < 0 || arrival.Index >= source.Messages.Count)
                return;
            MailMessageItem row = source.Messages[arrival.Index];
            if (row.Id != arrival.MessageId)
                return;
            ListCollectionView view = CompleteMessageView;
            // The arrival index is tried first in the view; IndexOf is only used when sorting or
            // filtering moved the row.
            int index = arrival.Index < view.Count && ReferenceEquals(view.GetItemAt(arrival.Index), row)
                ? arrival.Index
                : view.IndexOf(row);
            // Positions are recorded before the view check, so an arrival missing from the view is
            // not retried.
            _positionedArrival = arrival.MessageId;
            _positionedNewest = source.NewestMessageId;
            if (index < 0)
                return;
            using (_tableScrolling?.SuspendAnchoring())
            {
                MailMessageItem? selected = MessageGrid.SelectedItem as MailMessageItem;
                // _replacingMessages keeps MarkNavigationRead and selection handlers from acting
                // while the selection is restored.
                _replacingMessages = true;
                try
                {
                    _browseRemaining = 0;
                    _browsing?.EnsureIndex(index);
                    MessageGrid.SelectedItem = selected is not null && MessageGrid.Items.Contains(selected)
                        ? selected : null;
                    // When nothing stays selected, the current context is remembered in
                    // _arrivalWithoutSelection.
                    _arrivalWithoutSelection = MessageGrid.SelectedItem is null ? CurrentMailboxViewContext : null;
                    MessageGrid.ScrollIntoView(row);
                }
                finally { _replacingMessages = false; }
                // Reader, action buttons and HTML observation are refreshed only if the selection
                // actually changed.
                if (!ReferenceEquals(selected, MessageGrid.SelectedItem))
                {
                    ObserveHtmlSelection();
                    UpdateRealActionButtons();
                    ReadRealSelection();
                }
            }
        }

        internal void TrackPaneResize(GridSplitter splitter)
        {
            FramePacedGridSplitter.AddObserver(splitter, active => OnPaneResizeChanged(splitter, active));
        }

        private void OnPaneResizeChanged(GridSplitter splitter, bool active)
        {
            if (_deactivated)
                return;
            // A new resize event cancels any queued finish, so a quick re-grab keeps the layout
            // held.
            _paneResizeFinish?.Abort();
            _paneResizeFinish = null;
            if (active)
            {
                // Dragging the folder splitter holds the folder and table hosts; any other
                // splitter releases them. The reader host is held for every splitter.
                if (ReferenceEquals(splitter, MailboxPanelSplitter))
                {
                    FolderResizeHost.HoldLayout();
                    TableResizeHost.HoldLayout();
                }
                else
                {
                    FolderResizeHost.ReleaseLayout();
                    TableResizeHost.ReleaseLayout();
                }
                if (_paneResizeActive)
                    return;
                _paneResizeActive = true;
                ReaderResizeHost.HoldLayout();
                // Called only on the first activation, to freeze browsing and defer list
                // refreshes.
                ListInteractionChanged(null, EventArgs.Empty);
                return;
            }
            if (_paneResizeActive)
                _paneResizeFinish = Dispatcher.BeginInvoke(DispatcherPriority.Background, FinishPaneResize);
        }

        /// <summary>
        /// Releases the held layouts, then replays the work skipped during the resize: reader
        /// height, column auto-fit, browsing and list refresh, a deferred reader update, automatic
        /// images and image preload.
        /// </summary>
        private void FinishPaneResize()
        {
            _paneResizeFinish = null;
            if (_deactivated || !_paneResizeActive)
                return;
            _paneResizeActive = false;
            ReaderResizeHost.ReleaseLayout();
            FolderResizeHost.ReleaseLayout();
            TableResizeHost.ReleaseLayout();
            SetHtmlReaderHeight();
            ResumeColumnAutoFit();
            ListInteractionChanged(null, EventArgs.Empty);
            if (_readerUpdateDeferred)
            {
                _readerUpdateDeferred = false;
                UpdateHtmlPresentation();
            }
            TryAutomaticImages();
            RefreshImagePreload();
        }

        private void ReceivedFiles_Click(object sender, RoutedEventArgs args)
        {
            if (sender is not Button button || button.DataContext is not MailMessageItem
            {
                ReceivedFiles: { } files
            })
                return;
            // Only rows with a non-null ReceivedFiles list open the attachment menu.
            ReceivedAttachmentMenu.Show(button, files, _lifetime.Token, SetStatus);
        }

        /// <summary>
        /// Before the batch is swapped, the current selection is kept. During an unread-source
        /// switch or a view change, anchoring is suspended until MessageBatch_Replaced; otherwise
        /// the scroll anchor is captured.
        /// </summary>
        private void MessageBatch_Replacing(object? sender, EventArgs e)
        {
            _replacingMessages = true;
            _browseRemaining = 0;
            _batchSelection = MessageGrid.SelectedItem as MailMessageItem;
            if (IsSwitchingUnreadSource)
            {
                _batchNavigation = _tableScrolling?.SuspendAnchoring();
                return;
            }
            if (CurrentMailboxViewContext != _presentedMailboxView)
            {
                // When leaving a view, it is remembered and the unread session reset before the
                // new batch arrives.
                RememberMailboxView();
                ResetUnreadSessionForNavigation();
                _batchNavigation = _tableScrolling?.SuspendAnchoring();
                return;
            }
            _tableScrolling?.CaptureAnchor();
        }

        private void MessageBatch_Replaced(object? sender, EventArgs e)
        {
            MailMessageItem? previous = _batchSelection;
            try
            {
                UpdateDayDividers(true);
                if (IsSwitchingUnreadSource)
                    return;
                // If no saved view was restored, the previous selection is kept when still
                // present, or exposed again by its id.
                if (!RestoreMailboxView(null, false))
                    MessageGrid.SelectedItem = previous is null
                        ? null
                        : MessageGrid.Items.Contains(previous) ? previous : ExposeMessage(previous.Id);
            }
            finally
            {
                // The anchoring suspension and flags are always cleared, even when returning early
                // during an unread-source switch.
                _batchNavigation?.Dispose();
                _batchNavigation = null;
                _batchSelection = null;
                _replacingMessages = false;
            }
            ObserveHtmlSelection();
            if (!ReferenceEquals(previous, MessageGrid.SelectedItem))
                ReadRealSelection();
        }

        public event EventHandler? ManageMailboxesRequested;
        public event EventHandler? RetainedSearchRequested;
    }
}

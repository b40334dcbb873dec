/*
 * Drives two features of the mail page: the review window for emptying a deleted-items folder, and
 * the HTML reading pane for the selected message. For emptying, a click fetches a folder command
 * session, opens at most one FolderActionsWindow per mailbox, connection, folder and action, and
 * then begins, rejects or finishes a preview. On reject, the grid selection saved at preview start
 * can be restored. For reading, the selected row's HtmlDocument goes to an IMailHtmlReader
 * surface, or to a plain-text fallback when the reader reports it is unavailable. While a new
 * message opens, the previous one can stay on screen as a held frame. Remote images load on
 * request or automatically, and a shown message is confirmed back to the workspace. The row and
 * document reference fields (_htmlSelectedRow, _sourceHtmlRow, _sourceHtml, _displayedHtml,
 * _readerFrontRow) are shared state that every step compares. InitializeHtmlReader wires the
 * handlers and DeactivateHtmlReader removes them.
 */
using System;
using System.Linq;

namespace SelveNex.Workspace
{
    public partial class MailWorkspacePage : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private void ShowFolderActionReview(
            IRealMailboxWorkspace source,
            SelveNex.Providers.IFolderCommandSession session,
            string folderName,
            SelveNex.Providers.MailMessageAction action)
        {
            // The window becomes the review window's Owner, so nothing opens while the page is not
            // in a visible window.
            var owner = System.Windows.Window.GetWindow(this);
            if (owner is null || !owner.IsVisible)
            {
                return;
            }

            // This tuple identifies one review. It is the value stored per window in
            // _folderActionWindows and is how duplicates are detected.
            var target = (session.MailboxId, session.ConnectionId, session.Folder, action);
            // The window's handlers live on one subscription object (FolderActionSubscription),
            // which carries the session and page state they need.
            var subscription = new FolderActionSubscription
            {
                page = this,
                source = source,
                target = target,
                session = session,
                folderName = folderName,
                action = action,
            };
            // When no entry matches, FirstOrDefault yields a default pair whose Key is null, so a
            // null here means no review is open for this target.
            var existing = _folderActionWindows
                .FirstOrDefault(subscription.MatchesTarget)
                .Key;
            if (existing is not null)
            {
                // A matching window that is hidden is not reshown, but no second window is opened
                // either.
                if (existing.IsVisible)
                {
                    existing.Activate();
                }

                return;
            }

            // The window is created only after the duplicate check, which is why
            // subscription.window is assigned afterwards rather than in the initializer.
            var window = new SelveNex.Shell.FolderActionsWindow(session, action)
            {
                Owner = owner
            };
            subscription.window = window;
            _folderActionWindows.Add(window, target);
            // The preview hook and every event handler are attached before Show, so no event
            // raised once the window is showing can be missed.
            window.PreparePreviewAsync = PrepareEmptyFolderPreviewAsync;
            window.Confirming += subscription.OnEmptyConfirmed;
            window.AdmissionFailed += subscription.OnEmptyRejected;
            window.Queued += subscription.OnRemovalAdmitted;
            window.ProgressChanged += subscription.OnProgress;
            window.Closed += subscription.OnWindowClosed;
            window.Completed += subscription.OnCompleted;
            window.Show();
        }

        /// <summary>
        /// This is async void, and _openingTrashReview blocks a second click while the session is
        /// being awaited.
        /// </summary>
        private async void ReviewListedTrash_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Requires a workspace with a selected mailbox and folder path, and only proceeds when
            // the folder path looks like a deleted-items folder.
            if (_openingTrashReview ||
                _real is not { } source ||
                source.SelectedMailbox is not { } box ||
                source.FolderPath is not { } folder ||
                !SelveNex.Providers.MailFolderPresentation.LooksLikeDeletedFolder(folder))
            {
                return;
            }

            _openingTrashReview = true;
            try
            {
                var session = await source.FolderCommandsAsync(box.Id, folder, _lifetime.Token);
                // After the await, the page may have been deactivated or the user may have moved
                // to another workspace, mailbox or folder. In that case the session belongs to an
                // outdated selection and is dropped without any message.
                if (_deactivated ||
                    !ReferenceEquals(source, _real) ||
                    source.SelectedMailbox?.Id != box.Id ||
                    source.FolderPath != folder)
                {
                    return;
                }

                if (session is null)
                {
                    SetStatus("This mailbox is unavailable for folder actions.");
                    return;
                }

                // The display name prefers the folder coverage name and falls back to the raw
                // folder path.
                ShowFolderActionReview(
                    source,
                    session,
                    source.SelectedFolderCoverage?.Name ?? folder,
                    SelveNex.Providers.MailMessageAction.EmptyFolder);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                if (!_deactivated)
                {
                    SetStatus("The current folder could not be reviewed. Try opening it again.");
                }
            }
            finally
            {
                // Clears the re-entry guard on every path, including the early returns inside the
                // try block.
                _openingTrashReview = false;
            }
        }

        /// <summary>
        /// Resolves at once when the page is inactive or has no workspace; otherwise the workspace
        /// builds the preview.
        /// </summary>
        internal System.Threading.Tasks.Task PrepareEmptyFolderPreviewAsync(
            SelveNex.Providers.FolderRemovalReview review)
            => _deactivated || _real is null
                ? System.Threading.Tasks.Task.CompletedTask
                : _real.PrepareEmptyFolderPreviewAsync(review);

        internal void BeginEmptyFolderPreview(SelveNex.Providers.FolderRemovalReview review)
        {
            if (_deactivated || _real is null)
            {
                return;
            }

            // The selection is saved only when the review targets the current mailbox and folder
            // and has a preview scope. In addition, either no message is selected or the scope
            // hides the selected message. Example: message A is selected and the scope hides A, so
            // A's id is stored under the review id for a later reject.
            if (_real.SelectedMailbox?.Id == review.Mailbox.Id &&
                _real.FolderPath == review.Folder &&
                review.PreviewScope is { } scope &&
                ((MessageGrid.SelectedItem as MailMessageItem) is not { } selected ||
                scope.Hides(selected.SourceUid, selected.SourceEpoch)))
            {
                _emptyFolderSelections[review.ReviewId] = (
                    CurrentMailboxViewContext,
                    (MessageGrid.SelectedItem as MailMessageItem)?.Id);
                _arrivalWithoutSelection = CurrentMailboxViewContext;
            }

            // The preview starts whether or not a selection was saved.
            _real.BeginEmptyFolderPreview(review);
            // Search results hide the reviewed messages while the empty is pending.
            FolderRemovalCommand.ReportSearchVisibility(review, null);
        }

        internal void RejectEmptyFolderPreview(SelveNex.Providers.FolderRemovalReview review)
        {
            if (_deactivated)
            {
                return;
            }

            // Order matters. The workspace reverts the preview first, and search visibility is
            // reported as false, before any attempt to reselect a message.
            _real?.RejectEmptyFolderPreview(review);
            FolderRemovalCommand.ReportSearchVisibility(review, false);
            // A saved selection is restored only if all of these hold: the view context is
            // unchanged, the grid currently has no selection, an id was saved, and ExposeMessage
            // returns a row for it. The saved entry is removed in every case.
            if (_emptyFolderSelections.Remove(
                    review.ReviewId,
                    out var recovery)
                && recovery.Context == CurrentMailboxViewContext
                && MessageGrid.SelectedItem is null
                && recovery.MessageId is not null
                && ExposeMessage(recovery.MessageId) is { } restored)
            {
                MessageGrid.SelectedItem = restored;
            }

            // The status is set whenever the page is active, whether or not a selection was
            // restored.
            SetStatus("Empty Folder could not be saved. Review the folder and try again.");
        }

        internal System.Threading.Tasks.Task FinishEmptyFolderPreviewAsync(
            SelveNex.Providers.FolderRemovalReview review,
            SelveNex.Providers.FolderRemovalAdmission admission)
        {
            // The saved selection is discarded even when the page is deactivated, because a
            // finished review never needs a restore.
            _emptyFolderSelections.Remove(review.ReviewId);
            FolderRemovalCommand.ReportSearchVisibility(review, true);
            // The post-removal refresh is wrapped by FolderRemovalCommand.TrackConfirmedEmpty.
            // When the page is inactive, a completed task is returned instead.
            return _deactivated || _real is null
                ? System.Threading.Tasks.Task.CompletedTask
                : FolderRemovalCommand.TrackConfirmedEmpty(_real.RefreshAfterFolderRemovalAsync(
                    review.Mailbox.Id,
                    review.Folder,
                    _lifetime.Token,
                    admission));
        }

        internal void RefreshFolderReadFilter(
            IRealMailboxWorkspace source,
            System.Guid mailbox,
            string folder)
        {
            // Acts only while the unread-only filter is on and the given workspace, mailbox and
            // folder are still the ones shown. This way a caller holding older values cannot
            // refresh a different folder's view.
            if (_deactivated || !_unreadOnly || !ReferenceEquals(source, _real) ||
                source.SelectedMailbox?.Id != mailbox || source.FolderPath != folder)
            {
                return;
            }

            // When _tableScrolling is null the using statement receives null, which C# permits,
            // and nothing is disposed at the end.
            using (_tableScrolling?.SuspendAnchoring())
            {
                _messageView.Refresh();
                UpdateCounts();
            }
        }

        /// <summary>
        /// Any previous loader that implements IDisposable is disposed before being replaced.
        /// Because background defaults to null, a one-argument call also clears the background
        /// loader.
        /// </summary>
        internal void ConfigureImageLoader(
            SelveNex.Reading.IRemoteMailImageLoader loader,
            SelveNex.Reading.IRemoteMailImageLoader? background = null)
        {
            (_imageLoader as System.IDisposable)?.Dispose();
            _imageLoader = loader;
            (_backgroundImageLoader as System.IDisposable)?.Dispose();
            _backgroundImageLoader = background;
        }

        private void InitializeHtmlReader()
        {
            // A buffered reader is installed first. The handlers wired below are removed again in
            // DeactivateHtmlReader, and all three visibility sources share one handler.
            ConfigureHtmlReader(new SelveNex.Reading.BufferedMailHtmlReader(null));
            MessageGrid.SelectionChanged += HtmlSelectionChanged;
            ReadingPane.SizeChanged += HtmlReaderSizeChanged;
            ReadingPane.IsVisibleChanged += HtmlReaderVisibilityChanged;
            HtmlReaderHost.IsVisibleChanged += HtmlReaderVisibilityChanged;
            IsVisibleChanged += HtmlReaderVisibilityChanged;
            Loaded += HtmlReaderLoaded;
        }

        internal void ConfigureHtmlReader(SelveNex.Reading.IMailHtmlReader reader)
        {
            // The old reader is unsubscribed before it is disposed, so events raised during
            // disposal do not reach this page.
            MessageColors.ClearDisplay();
            if (_htmlReader is not null)
            {
                _htmlReader.Ready -= HtmlReaderReady;
                _htmlReader.Unavailable -= HtmlReaderUnavailable;
                _htmlReader.Dispose();
            }

            _htmlReader = reader;
            // The host holds only the surface of the current reader.
            HtmlReaderHost.Children.Clear();
            HtmlReaderHost.Children.Add(reader.Surface);
            reader.Ready += HtmlReaderReady;
            reader.Unavailable += HtmlReaderUnavailable;
        }

        private void HtmlReaderReady(object? sender, System.EventArgs args)
        {
            // A Ready signal is ignored unless there is a displayed document and the selected row
            // is still the row whose HTML was sourced. This drops signals for content that has
            // since been replaced.
            if (_displayedHtml is null || !ReferenceEquals(_htmlSelectedRow, _sourceHtmlRow))
            {
                return;
            }
            if (_htmlSelectedRow is not { } displayed)
            {
                return;
            }

            // Switches from fallback to HTML and settles the header, which sets _readerFrontRow.
            // Image actions are reset only after a held frame, because UpdateHtmlPresentation
            // skips ResetImageActions when it starts a transition.
            _htmlFallbackShown = false;
            MessageColors.DisplayReady();
            MessageBodyText.Visibility = System.Windows.Visibility.Collapsed;
            ShowReaderDetails(displayed, true);
            if (_holdingReaderFrame)
            {
                ResetImageActions(_displayedHtml);
            }
            EndReaderTransition();
            ConfirmHtmlDisplay();
            TryAutomaticImages();
        }

        private void HtmlReaderUnavailable(object? sender, string reason)
        {
            if (_displayedHtml is null)
            {
                return;
            }

            // The fallback cancels any image load, hides and clears the HTML host, and shows the
            // plain body with the reason text. The image panel stays visible only to carry the
            // notice, since the load button is hidden.
            MessageColors.ClearDisplay();
            _imageLoad?.Cancel();
            HtmlReaderHost.Visibility = System.Windows.Visibility.Collapsed;
            _htmlReader?.Clear();
            _htmlFallbackShown = true;
            ShowReaderDetails(_htmlSelectedRow, true);
            MessageBodyText.Visibility = System.Windows.Visibility.Visible;
            EndReaderTransition();
            HtmlReaderNotice.Text = reason;
            HtmlReaderNotice.Visibility = System.Windows.Visibility.Visible;
            HtmlImageActions.Visibility = System.Windows.Visibility.Visible;
            LoadMessageImagesButton.Visibility = System.Windows.Visibility.Collapsed;
            ConfirmHtmlDisplay();
        }

        private void HtmlReaderLoaded(object? sender, System.Windows.RoutedEventArgs e)
        {
            // If the reader is not ready yet, _sourceHtml is dropped. ObserveHtmlSelection then
            // finds the document changed by reference and shows it again.
            _htmlReader?.Prewarm();
            if (_htmlReader?.IsReady != true)
            {
                _sourceHtml = null;
            }
            ObserveHtmlSelection();
            TryAutomaticImages();
            RefreshImagePreload();
        }

        private void HtmlSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes raised while messages are being replaced are ignored here.
            if (!_replacingMessages)
            {
                ObserveHtmlSelection();
            }
        }

        private void ObserveHtmlSelection()
        {
            // Moves the PropertyChanged subscription from the previous row to the new selection,
            // so at most one row is observed.
            if (_htmlSelectedRow is not null)
            {
                _htmlSelectedRow.PropertyChanged -= HtmlRowChanged;
            }

            _htmlSelectedRow = MessageGrid.SelectedItem as MailMessageItem;
            if (_htmlSelectedRow is not null)
            {
                _htmlSelectedRow.PropertyChanged += HtmlRowChanged;
            }

            UpdateHtmlPresentation();
        }

        private void HtmlRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only properties that change what the pane shows trigger a re-render.
            if (e.PropertyName is nameof(MailMessageItem.HtmlDocument)
                or nameof(MailMessageItem.HasReadingPresentation)
                or nameof(MailMessageItem.IsOpeningContent))
            {
                UpdateHtmlPresentation();
            }
        }

        private async void UpdateHtmlPresentation()
        {
            if (_deactivated || _trayReadingSuspended || _htmlReader is null)
            {
                return;
            }
            // During a pane resize the update is skipped, and _readerUpdateDeferred records that
            // it was skipped.
            if (_paneResizeActive)
            {
                _readerUpdateDeferred = true;
                return;
            }

            // The scope is the pair of mailbox id and folder path. Any change clears the reader
            // and header and ends a held frame before the row is considered.
            var readerScope = (_real?.SelectedMailbox?.Id, _real?.FolderPath);
            var scopeChanged = _readerScope != readerScope;
            if (scopeChanged)
            {
                _readerScope = readerScope;
                _htmlReader.Clear();
                ShowReaderDetails(null, false);
                EndReaderTransition();
            }

            var selected = _htmlSelectedRow;
            var document = selected?.HtmlDocument;
            // All comparisons are by reference, so a new HtmlDocument instance counts as a
            // replacement even if its content is identical.
            var replaced = scopeChanged ||
                           !ReferenceEquals(document, _sourceHtml) ||
                           !ReferenceEquals(_sourceHtmlRow, selected);
            if (replaced)
            {
                _imageLoad?.Cancel();
                _imageLoad = null;
                _automaticImagesAttempted = false;
                _htmlFallbackShown = false;
                _sourceHtmlRow = selected;
                _sourceHtml = document;
                // PreparedImages supplies a substitute document when it returns one; otherwise the
                // source document is displayed as it is.
                _displayedHtml = document is null ? null : PreparedImages(document) ?? document;
            }

            if (document is null)
            {
                MessageColors.ClearDisplay();
                // Example: message A is settled in front and the user selects B, which is still
                // opening. A is kept on screen as a held frame, and a pending render is cancelled
                // only when the document was replaced.
                var space = selected?.IsOpeningContent == true && _readerFrontRow is not null;
                if (space && (_holdingReaderFrame || !ReferenceEquals(selected, _readerFrontRow)))
                {
                    if (replaced)
                    {
                        _htmlReader.CancelPending();
                    }
                    BeginReaderTransition();
                    return;
                }
                // When not holding a frame, the reader is cleared, but only on replacement or when
                // ending a held frame.
                if (replaced || _holdingReaderFrame)
                {
                    _htmlReader.Clear();
                    ResetImageActions(null);
                }
                // The header is marked settled only for a row that has a reading presentation and
                // is not still opening.
                ShowReaderDetails(selected, selected is not null && selected.HasReadingPresentation && !selected.IsOpeningContent);
                // The host stays visible and sized while content is opening, which keeps its space
                // in the layout.
                HtmlReaderHost.Visibility = selected?.IsOpeningContent == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (selected?.IsOpeningContent == true)
                {
                    SetHtmlReaderHeight();
                }
                MessageBodyText.Visibility = selected?.HasReadingPresentation == true
                    ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                EndReaderTransition();
                return;
            }
            // An unchanged document needs no new render, so repeated row notifications do nothing.
            if (!replaced || _displayedHtml is not { } displayed)
            {
                return;
            }
            // A previous row in front, or an existing held frame, leads to a transition. The
            // header and image actions are then updated in HtmlReaderReady instead of here.
            if (_readerFrontRow is not null &&
                (_holdingReaderFrame || !ReferenceEquals(selected, _readerFrontRow)))
            {
                BeginReaderTransition();
            }
            else
            {
                ShowReaderDetails(selected, false);
                MessageBodyText.Visibility = System.Windows.Visibility.Collapsed;
                ResetImageActions(displayed);
            }

            SetHtmlReaderHeight();
            HtmlReaderHost.Visibility = System.Windows.Visibility.Visible;
            // The row id and reader are passed to MessageColors.BeginDisplay. Once rendering
            // finishes, the reader raises Ready, which settles the header.
            await _htmlReader.ShowAsync(
                displayed,
                MessageColors.BeginDisplay(selected!.Id, _htmlReader));
        }

        private void ResetImageActions(SelveNex.Reading.HtmlMailDocument? display)
        {
            // With a null document the count is null, and null > 0 is false, so the actions are
            // hidden. They also stay hidden whenever automatic loading is enabled.
            var actions = display?.RemoteImages.Count > 0 &&
                !_layout.LoadExternalImagesAutomatically;
            HtmlImageActions.Visibility = actions ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            HtmlReaderNotice.Visibility = actions ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            LoadMessageImagesButton.Visibility = actions ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            LoadMessageImagesButton.IsEnabled = true;
            LoadMessageImagesButton.Content = "Load images";
            HtmlReaderNotice.Text = "Images blocked";
        }

        private void ShowReaderDetails(MailMessageItem? row, bool settled)
        {
            // Only a settled call makes the row the front row. An unsettled call clears
            // _readerFrontRow, which blocks ConfirmHtmlDisplayAsync until Ready.
            _readerFrontRow = settled ? row : null;
            object? details = row is null ? null : new ReaderDetails(
                row.Subject,
                row.Sender,
                row.Initials,
                row.HeaderAddressLine,
                row.Received,
                row.ReceivedDetail,
                row.Body,
                row.HasAttachment,
                row.AttachmentName);
            // DataContext is reassigned only when default equality reports a difference from the
            // current value.
            if (!System.Collections.Generic.EqualityComparer<object?>.Default.Equals(ReadingMessageContent.DataContext, details))
            {
                ReadingMessageContent.DataContext = details;
            }
        }

        private void BeginReaderTransition()
        {
            // Repeated calls while a frame is held do nothing. Focus inside the content moves to
            // the grid before the content stops taking input and tab stops.
            if (_holdingReaderFrame)
            {
                return;
            }
            _holdingReaderFrame = true;
            if (ReadingMessageContent.IsKeyboardFocusWithin)
            {
                MessageGrid.Focus();
            }
            ReadingMessageContent.IsHitTestVisible = false;
            System.Windows.Input.KeyboardNavigation.SetTabNavigation(
                ReadingMessageContent,
                System.Windows.Input.KeyboardNavigationMode.None);
            // The timer is created once and reused. It fires once after 180 ms at Background
            // priority and stops itself. The notice appears only if the frame is still held by
            // then, so shorter transitions show no notice.
            _readerTransitionTimer ??= new System.Windows.Threading.DispatcherTimer(
                System.TimeSpan.FromMilliseconds(180),
                System.Windows.Threading.DispatcherPriority.Background,
                (_, _) =>
                {
                    _readerTransitionTimer?.Stop();
                    if (_holdingReaderFrame)
                    {
                        ReaderTransitionNotice.Visibility = System.Windows.Visibility.Visible;
                    }
                },
                Dispatcher);
            _readerTransitionTimer.Start();
        }

        private void EndReaderTransition()
        {
            // Undoes BeginReaderTransition and scrolls the pane back to the top for the new
            // content.
            if (!_holdingReaderFrame)
            {
                return;
            }
            _holdingReaderFrame = false;
            _readerTransitionTimer?.Stop();
            ReaderTransitionNotice.Visibility = System.Windows.Visibility.Collapsed;
            ReadingMessageContent.IsHitTestVisible = true;
            System.Windows.Input.KeyboardNavigation.SetTabNavigation(
                ReadingMessageContent,
                System.Windows.Input.KeyboardNavigationMode.Continue);
            ReadingPaneScroller.ScrollToTop();
        }

        private async void LoadMessageImages_Click(object sender, System.Windows.RoutedEventArgs args)
            => await LoadMessageImagesAsync();

        internal async System.Threading.Tasks.Task LoadMessageImagesAsync()
        {
            // Only one load runs at a time, because a non-null _imageLoad blocks new ones. A load
            // also needs a displayed document that has remote images.
            if (_deactivated || _imageLoad is not null ||
                _displayedHtml is not { RemoteImages.Count: > 0 } displayed ||
                _htmlReader is null)
            {
                return;
            }

            // The row and source are captured so that results arriving later can be checked
            // against the current selection.
            _imageWarmTask?.Cancel();
            var row = _htmlSelectedRow;
            var source = _sourceHtml;
            // _imageLoad exposes this source so that visibility changes, preference changes and
            // document replacement can cancel the load. The notice source is linked to it and is
            // cancelled in finally.
            using var pending = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _imageLoad = pending;
            using var notice = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(pending.Token);
            // The load's notice, partial presentation and commit run on one RemoteImageLoad, which
            // checks that the same row and source are still shown.
            var imageLoad = new RemoteImageLoad { pending = pending, row = row, source = source, notice = notice, page = this };
            LoadMessageImagesButton.IsEnabled = false;
            // The notice appears at once for manual loading or when the button is visible.
            // Otherwise the task from DelayNoticeAsync is awaited in finally.
            var noticeVisible = !_layout.LoadExternalImagesAutomatically ||
                                LoadMessageImagesButton.Visibility == System.Windows.Visibility.Visible;
            if (noticeVisible)
            {
                ShowImageLoadingNotice();
            }
            var waiting = noticeVisible ? System.Threading.Tasks.Task.CompletedTask : imageLoad.DelayNoticeAsync();
            try
            {
                try
                {
                    // _imageLoader must already be configured. Partial results go through
                    // ApplyPartialAsync, and the final document is applied before the result is
                    // checked.
                    var result = await _imageLoader!.LoadAsync(
                        displayed,
                        imageLoad.ApplyPartialAsync,
                        pending.Token);
                    await imageLoad.ApplyUpdatedImagesAsync(result.Document);
                    if (_deactivated || pending.IsCancellationRequested || !ReferenceEquals(_htmlSelectedRow, row))
                    {
                        return;
                    }
                    // Example: Loaded 3 and Failed 2 show "3 images loaded; 2 unavailable" with a
                    // Retry button. Failed 0 hides the whole panel.
                    HtmlReaderNotice.Text = result.Failed == 0 ? "Images loaded" : $"{result.Loaded} images loaded; {result.Failed} unavailable";
                    LoadMessageImagesButton.Content = "Retry images";
                    LoadMessageImagesButton.Visibility = result.Failed == 0
                        ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                    HtmlImageActions.Visibility = result.Failed == 0
                        ? System.Windows.Visibility.Collapsed
                        : System.Windows.Visibility.Visible;
                    HtmlReaderNotice.Visibility = result.Failed == 0
                        ? System.Windows.Visibility.Collapsed
                        : System.Windows.Visibility.Visible;
                }
                catch (System.OperationCanceledException)
                {
                }
                catch (System.Exception)
                {
                    // Failure text is shown only if this load was not cancelled and its row is
                    // still selected.
                    if (!_deactivated && !pending.IsCancellationRequested && ReferenceEquals(_htmlSelectedRow, row))
                    {
                        HtmlReaderNotice.Text = "Images could not be loaded";
                        HtmlReaderNotice.Visibility = System.Windows.Visibility.Visible;
                        HtmlImageActions.Visibility = System.Windows.Visibility.Visible;
                        LoadMessageImagesButton.Content = "Retry images";
                        LoadMessageImagesButton.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
            finally
            {
                // The notice is cancelled and its task awaited before the shared state is cleared.
                notice.Cancel();
                await waiting;
                // State is cleared only if no other code replaced or cleared _imageLoad. If the
                // load was cancelled, automatic loading is tried again; the visibility handler
                // resets _automaticImagesAttempted before it cancels a load.
                if (ReferenceEquals(_imageLoad, pending))
                {
                    _imageLoad = null;
                    LoadMessageImagesButton.IsEnabled = true;
                    if (pending.IsCancellationRequested)
                    {
                        TryAutomaticImages();
                    }
                    RefreshImagePreload();
                }
            }
        }

        private bool IsHtmlMessageVisible
            => !_holdingReaderFrame &&
               IsLoaded && IsVisible && ReadingPane.IsVisible && HtmlReaderHost.IsVisible &&
               _layout.ReadingPane != ReadingPanePlacement.Hidden && _htmlReader?.IsReady == true;

        private void TryAutomaticImages()
        {
            // The _automaticImagesAttempted flag limits automatic loading to one attempt per
            // document. It is reset on replacement, on a preference change, and when a load is
            // cancelled because the pane was hidden.
            if (!_deactivated && !_paneResizeActive && _layout.LoadExternalImagesAutomatically && IsHtmlMessageVisible &&
                !_automaticImagesAttempted && _imageLoad is null && _displayedHtml is
                { RemoteImages.Count: > 0 })
            {
                _automaticImagesAttempted = true;
                _ = LoadMessageImagesAsync();
            }
        }

        private void HtmlReaderVisibilityChanged(object? sender, System.Windows.DependencyPropertyChangedEventArgs args)
        {
            RefreshImagePreload();
            // Confirmation is attempted when either the HTML reader is ready or the plain body is
            // visible.
            if (_htmlReader?.IsReady == true || MessageBodyText.IsVisible)
            {
                ConfirmHtmlDisplay();
            }
            // Hiding the pane cancels an automatic or manual load and re-arms the automatic
            // attempt for when it becomes visible again.
            if (!IsHtmlMessageVisible)
            {
                if (_imageLoad is not null)
                {
                    _automaticImagesAttempted = false;
                    _imageLoad.Cancel();
                }
            }
            else
            {
                TryAutomaticImages();
            }
        }

        private void ConfirmHtmlDisplay()
        {
            if (!_deactivated)
            {
                // The task is discarded, so any exception other than cancellation stays on that
                // unobserved task.
                _ = ConfirmHtmlDisplayAsync(_lifetime.Token);
            }
        }

        private async System.Threading.Tasks.Task ConfirmHtmlDisplayAsync(System.Threading.CancellationToken token)
        {
            // The display is confirmed only for the row that is loaded, presented, selected,
            // sourced and settled in front. Either the HTML reader must be ready and visible, or
            // the fallback text must be showing.
            if (token.IsCancellationRequested || _deactivated || _real is null || !IsLoaded || !IsVisible ||
                !ReadingPane.IsVisible || _layout.ReadingPane == ReadingPanePlacement.Hidden ||
                !((_htmlReader?.IsReady == true && HtmlReaderHost.IsVisible) ||
                  (_htmlFallbackShown && MessageBodyText.IsVisible)) ||
                    _htmlSelectedRow is not
                    { HasLoadedBody: true, HasReadingPresentation: true, HtmlDocument: not null } displayed ||
                    !ReferenceEquals(displayed, MessageGrid.SelectedItem) ||
                    !ReferenceEquals(displayed, _sourceHtmlRow) || !ReferenceEquals(displayed, _readerFrontRow))
            {
                return;
            }

            try
            {
                await _real.ConfirmDisplayedAsync(displayed, token);
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        private async void ApplyAutomaticImagePreference()
        {
            // Turning automatic loading on just attempts a load. Turning it off cancels any load
            // and redraws the source document, which has not been through PreparedImages, with
            // images blocked.
            _automaticImagesAttempted = false;
            if (_layout.LoadExternalImagesAutomatically)
            {
                TryAutomaticImages();
                return;
            }
            _imageLoad?.Cancel();
            if (_htmlReader is null)
            {
                return;
            }

            if (_sourceHtml is not { } sourceDocument)
            {
                // Without a source document, only a held frame needs clearing, followed by a
                // normal presentation pass.
                if (_holdingReaderFrame)
                {
                    _htmlReader.Clear();
                    ShowReaderDetails(null, false);
                    UpdateHtmlPresentation();
                }
                return;
            }
            // The HTML host's Visibility is left unchanged here.
            _htmlReader.Clear();
            EndReaderTransition();
            ShowReaderDetails(_htmlSelectedRow, false);
            _htmlFallbackShown = false;
            MessageBodyText.Visibility = System.Windows.Visibility.Collapsed;
            _displayedHtml = sourceDocument;
            var action = sourceDocument.RemoteImages.Count > 0;
            HtmlImageActions.Visibility = action ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            HtmlReaderNotice.Visibility = action ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            HtmlReaderNotice.Text = "Images blocked";
            LoadMessageImagesButton.Visibility = action ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            LoadMessageImagesButton.Content = "Load images";
            LoadMessageImagesButton.IsEnabled = true;
            if (_htmlSelectedRow is { } selected)
            {
                await _htmlReader.ShowAsync(
                    sourceDocument,
                    MessageColors.BeginDisplay(selected.Id, _htmlReader));
            }
        }

        private void HtmlReaderSizeChanged(object? sender, System.Windows.SizeChangedEventArgs e)
        {
            // Height changes during an active pane resize are ignored.
            if (e.HeightChanged && !_paneResizeActive)
            {
                SetHtmlReaderHeight();
            }
        }

        private void SetHtmlReaderHeight()
        {
            // Example: a pane 500 high gives 290, while a pane 380 high gives 170, which is raised
            // to the 220 minimum.
            var height = System.Math.Max(220, ReadingPane.ActualHeight - 210);
            if (HtmlReaderHost.Height != height)
            {
                HtmlReaderHost.Height = height;
            }
        }

        private void DeactivateHtmlReader()
        {
            // Teardown clears display state, drops every row and document reference, cancels loads
            // and disposes both image loaders. It then unwires the handlers added in
            // InitializeHtmlReader and disposes the reader last.
            MessageColors.ClearDisplay();
            EndReaderTransition();
            if (_htmlSelectedRow is not null)
            {
                _htmlSelectedRow.PropertyChanged -= HtmlRowChanged;
            }
            _htmlSelectedRow = null;
            _displayedHtml = null;
            _sourceHtmlRow = null;
            _sourceHtml = null;
            _imageLoad?.Cancel();
            _imageLoad = null;
            _imageWarmTask?.Cancel();
            _recentImages.Clear();
            (_backgroundImageLoader as System.IDisposable)?.Dispose();
            (_imageLoader as System.IDisposable)?.Dispose();
            MessageGrid.SelectionChanged -= HtmlSelectionChanged;
            ReadingPane.SizeChanged -= HtmlReaderSizeChanged;
            ReadingPane.IsVisibleChanged -= HtmlReaderVisibilityChanged;
            HtmlReaderHost.IsVisibleChanged -= HtmlReaderVisibilityChanged;
            IsVisibleChanged -= HtmlReaderVisibilityChanged;
            Loaded -= HtmlReaderLoaded;
            _htmlReader?.Dispose();
            _htmlReader = null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using SelveNex.ArchiveUpload;
using SelveNex.Providers;
using SelveNex.Reading;
using SelveNex.Shell;

namespace SelveNex.Workspace;

public partial class MailWorkspacePage : UserControl
{
#if SELVENEX_OLDER_FOLDER_MENU
    // The same refresh as the folder menu's Opened handler in CreateFolderContextMenu, which is the
    // built copy. Kept out of the build.
    private sealed partial class FolderDatabaseMenuRefresh
    {
        internal async void RefreshDatabaseStatus(object sender, RoutedEventArgs e)
        {
            try
            {
                // The refresh runs under the page lifetime token, so closing the page ends it
                // through the cancellation branch without touching the menu.
                SelveNex.ArchiveUpload.FolderDatabaseState state = await menuScope.shell.RefreshFolderDatabaseAsync(menuScope.id, menuScope.folder.Path, menuScope.page._lifetime.Token);
                // The menu may have closed while the refresh was awaited; its items are only
                // rewritten while it is still open.
                if (menuScope.menu.IsOpen)
                {
                    status.Header = state.Summary + "…";
                    toggle.IsChecked = state.Enabled;
                }

                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
            }

            // Any failure other than cancellation falls through to here and leaves a generic label
            // instead of a stale summary.
            if (menuScope.menu.IsOpen)
            {
                status.Header = "Database archive · Check status…";
            }
        }
    }
#endif

    private sealed class FolderActionSubscription
    {
        public MailWorkspacePage page;

        public IRealMailboxWorkspace source;

        public (Guid MailboxId, Guid ItemId, string Folder, MailMessageAction Action) target;

        public FolderRemovalReview confirmedEmpty;

        public IFolderCommandSession session;

        public string folderName;

        public MailMessageAction action;

        public Guid backgroundFeedback;

        public FolderActionsWindow window;

        /// <summary>
        /// Handlers outlive the page state they captured; work continues only while the page is
        /// active and still shows the same workspace the action started from.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!page._deactivated)
            {
                return source == page._real;
            }

            return false;
        }

        internal bool MatchesTarget(KeyValuePair<FolderActionsWindow, (Guid MailboxId, Guid ItemId, string Folder, MailMessageAction Action)> open)
        {
            (Guid MailboxId, Guid ItemId, string Folder, MailMessageAction Action) item = open.Value;
            (Guid MailboxId, Guid ItemId, string Folder, MailMessageAction Action) valueTuple = target;
            // A window matches only when mailbox, item, folder and action all agree, so two
            // actions on one folder keep separate windows.
            if (item.MailboxId == valueTuple.MailboxId && item.ItemId == valueTuple.ItemId && item.Folder == valueTuple.Folder)
            {
                return item.Action == valueTuple.Action;
            }

            return false;
        }

        internal void OnEmptyConfirmed(object sender, FolderRemovalReview review)
        {
            // The review is stored even when the page is no longer current, so a later admission
            // still knows the empty was confirmed.
            confirmedEmpty = review;
            if (IsCurrent())
            {
                page.BeginEmptyFolderPreview(review);
            }
        }

        internal void OnEmptyRejected(object sender, FolderRemovalReview review)
        {
            if (IsCurrent())
            {
                page.RejectEmptyFolderPreview(review);
            }
        }

        internal async void OnRemovalAdmitted(object sender, FolderRemovalAdmission admission)
        {
            if (!IsCurrent())
            {
                return;
            }

            // The feedback entry is begun and ended at once, leaving a finished record; the status
            // line shows the newest current entry, or the notice when none remains.
            Guid guid = page.FolderReadFeedback.Begin(session.Address + " · " + folderName + ": " + admission.Notice);
            page.FolderReadFeedback.End(guid, true);
            SetLiveText(page.StatusLeft, page.FolderReadFeedback.Current ?? admission.Notice);

            try
            {
                // A confirmed empty finishes its preview; any other removal asks the workspace to
                // refresh the folder instead.
                if (confirmedEmpty != null)
                {
                    await page.FinishEmptyFolderPreviewAsync(confirmedEmpty, admission);
                }
                else
                {
                    await source.RefreshAfterFolderRemovalAsync(session.MailboxId, session.Folder, page._lifetime.Token, admission);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // The removal itself is already saved at this point, so a failed local refresh
                // only changes the status text.
                if (IsCurrent())
                {
                    page.SetStatus("The folder change is saved. The local view will refresh in the background.");
                }
            }
        }

        internal void OnProgress(object sender, FolderActionProgress progress)
        {
            // Only emptying a folder reports running progress; other actions report once, on
            // completion.
            if (!page._deactivated && action == MailMessageAction.EmptyFolder)
            {
                // With 1200 of 5000 done, the line reads "… 1,200 / 5,000 · stage", using the
                // current culture's group separator.
                string text = session.Address + " · " + folderName + ": " + progress.Completed.ToString("N0") + " / " + progress.Total.ToString("N0") + " · " + progress.Stage;
                // The feedback entry is created lazily on the first progress report, so an empty
                // that reports no progress never opens one.
                if (backgroundFeedback == Guid.Empty)
                {
                    backgroundFeedback = page.FolderReadFeedback.Begin("Emptying " + folderName + "…");
                }

                page.ReportFolderReadFeedback(backgroundFeedback, text);
            }
        }

        internal void OnWindowClosed(object sender, EventArgs e)
        {
            page._folderActionWindows.Remove(window);
        }

        internal void OnCompleted(object sender, FolderActionResult result)
        {
            if (page._deactivated)
            {
                return;
            }

            string text = session.Folder + ": " + result.Completed.ToString("N0") + " / " + result.Total.ToString("N0") + " messages changed." + (result.Succeeded ? "" : (" " + FolderActionsWindow.ResultNotice(result.StopCode, result.StopDetail)));
            // When progress opened a feedback entry, the result closes that same entry; otherwise
            // it goes to the plain status.
            if (backgroundFeedback != Guid.Empty)
            {
                page.ReportFolderReadFeedback(backgroundFeedback, text);
                page.FolderReadFeedback.End(backgroundFeedback, result.Succeeded);
                SetLiveText(page.StatusLeft, page.FolderReadFeedback.Current ?? text);
            }
            else
            {
                page.SetStatus(text);
            }
        }
    }

    private sealed class RemoteImageLoad
    {
        public CancellationTokenSource pending;

        public MailMessageItem row;

        public HtmlMailDocument source;

        public CancellationTokenSource notice;

        public MailWorkspacePage page;

        /// <summary>
        /// A load applies only while its token is the page's active image load and the same row and
        /// source HTML are still shown.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!page._deactivated && !pending.IsCancellationRequested && page._htmlSelectedRow == row && page._sourceHtml == source)
            {
                return page._imageLoad == pending;
            }

            return false;
        }

        internal async Task DelayNoticeAsync()
        {
            try
            {
                // The notice waits 650 ms, so a quick load finishes without it ever appearing.
                await Task.Delay(650, notice.Token);
                if (!notice.IsCancellationRequested && IsCurrent())
                {
                    page.ShowImageLoadingNotice();
                }
            }
            catch (OperationCanceledException) when (notice.IsCancellationRequested)
            {
            }
        }

        internal async Task ApplyUpdatedImagesAsync(HtmlMailDocument updated)
        {
            if (!IsCurrent())
            {
                return;
            }

            IMailHtmlReader htmlReader = page._htmlReader;
            if (htmlReader != null)
            {
                HtmlMailDocument displayedHtml = page._displayedHtml;
                // An update is applied only when it has fewer remote images left than the
                // displayed document.
                if (displayedHtml != null && updated.RemoteImages.Count < displayedHtml.RemoteImages.Count)
                {
                    bool applied = await htmlReader.UpdateImagesAsync(displayedHtml, updated);
                    // The page may have moved on during the await, so currency is checked again
                    // before the result is used.
                    if (!IsCurrent())
                    {
                        return;
                    }

                    if (!applied)
                    {
                        // A false result from the reader is raised as an error rather than
                        // recording the update as displayed.
                        throw new InvalidOperationException("Image presentation changed before the update completed.");
                    }

                    page._displayedHtml = updated;
                }
            }
        }

        internal Task ApplyPartialAsync(RemoteMailImageLoadResult result)
        {
            // Applied on the dispatcher at background priority; cancelling the pending load drops
            // queued updates.
            return page.Dispatcher.InvokeAsync(() => ApplyUpdatedImagesAsync(result.Document), DispatcherPriority.Background, pending.Token).Task.Unwrap();
        }
    }

    private sealed class FolderPathSelection
    {
        public string path;

        public MailWorkspacePage page;

        internal bool SelectPath(ItemsControl parent, IEnumerable<MailboxFolderNode> nodes)
        {
            foreach (MailboxFolderNode node in nodes)
            {
                // Items with no generated container, such as virtualized ones, are skipped.
                if (!(parent.ItemContainerGenerator.ContainerFromItem(node) is TreeViewItem treeViewItem))
                {
                    continue;
                }

                if (node.Path == path)
                {
                    treeViewItem.IsSelected = true;
                    return true;
                }

                // A branch is expanded and laid out only when it holds the path, so its child
                // containers exist before the recursive search.
                if (MailWorkspacePage.HasPath(node.Children, path))
                {
                    treeViewItem.IsExpanded = true;
                    treeViewItem.UpdateLayout();
                    if (SelectPath(treeViewItem, node.Children))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        internal bool IsSelectedMailbox(MailboxFolderGroup group)
        {
            Guid mailboxId = group.MailboxId;
            return mailboxId == page._real.SelectedMailbox?.Id;
        }
    }

    private sealed class MailboxViewportRestore
    {
        public MailWorkspacePage page;

        public long restore;

        public MailboxViewContext context;

        public MailMessageItem selected;

        public MailboxViewMemory memory;

        public bool force;

        internal void Restore()
        {
            try
            {
                // The restore is dropped if a newer restore began, the view or selection changed,
                // or the user is scrolling.
                if (page._deactivated || restore != page._mailboxViewRestore || page.CurrentMailboxViewContext != context || page.MessageGrid.SelectedItem != selected || (page._tableScrolling?.IsUserScrolling ?? false))
                {
                    return;
                }

                using (page._tableScrolling?.SuspendAnchoring())
                {
                    page.MessageGrid.UpdateLayout();
                    ScrollViewer scrollViewer = MailWorkspacePage.ViewDescendants<ScrollViewer>(page.MessageGrid).FirstOrDefault();
                    if (scrollViewer == null)
                    {
                        return;
                    }

                    double value = memory.Offset;
                    ItemCollection items = page.MessageGrid.Items;
                    // The tail counts as crowded when the last row carries more than one day
                    // divider, which makes row-based estimates unreliable.
                    bool crowdedTail = items.Count > 0
                        && items[items.Count - 1] is MailMessageItem last
                        && last.DayDividersBefore + (last.HasDayDivider ? 1 : 0) > 1;

                    string topRow = memory.TopRow;
                    if (topRow != null)
                    {
                        for (int i = 0; i < items.Count; i++)
                        {
                            if (items[i] is MailMessageItem mailMessageItem && mailMessageItem.Id == topRow)
                            {
                                // The anchor is tried first when forced or crowded; the pixel
                                // estimate below is the fallback.
                                if ((force | crowdedTail) && page._tableScrolling?.RestoreViewportAnchor(mailMessageItem, memory.TopY) == true)
                                {
                                    return;
                                }

                                double rowOffset = page._tableScrolling?.EstimatedItemOffset(i) ?? (i * page.MessageGrid.RowHeight);
                                double? topPosition = memory.TopPosition;
                                if (topPosition.HasValue)
                                {
                                    double savedTop = topPosition.GetValueOrDefault();
                                    if (double.IsFinite(rowOffset) && double.IsFinite(savedTop))
                                    {
                                        // The saved offset is shifted by how far the top row
                                        // moved: saved at 400 with the row estimated at 1200
                                        // instead of 1000 gives 600.
                                        value += rowOffset - savedTop;
                                    }
                                }

                                break;
                            }
                        }
                    }

                    if (double.IsFinite(value))
                    {
                        if (page._tableScrolling?.IsAttached == true)
                        {
                            // Offsets are clamped at zero before scrolling.
                            page._tableScrolling.RestorePixelOffset(Math.Max(0.0, value));
                        }
                        else
                        {
                            scrollViewer.ScrollToVerticalOffset(Math.Max(0.0, value));
                        }

                        page.MessageGrid.UpdateLayout();
                    }
                }
            }
            finally
            {
                // Only the restore that is still newest clears the pending viewport, so an older
                // run cannot erase a newer request.
                if (restore == page._mailboxViewRestore)
                {
                    page._pendingMailboxViewportContext = null;
                    page._pendingMailboxViewport = null;
                }
            }
        }
    }

    private sealed class LiveRegionAnnouncement
    {
        public TextBlock target;

        internal void Announce()
        {
            // A peer is created when the element has none yet, so the live-region change can still
            // be raised.
            AutomationPeer automationPeer = UIElementAutomationPeer.FromElement(target) ?? UIElementAutomationPeer.CreatePeerForElement(target);
            if (automationPeer != null)
            {
                automationPeer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            }
        }
    }
}

/*
 * Wires message actions, incremental browsing and column layout for a mail message grid. Action
 * buttons are enabled from the capabilities of _real and from the set of messages with actions in
 * flight. Drafts and server actions run asynchronously, and sequence counters let only the newest
 * request write the status line. Scroll events queue background dispatcher passes that grow a
 * MailBrowsingRange in chunks toward whichever edge the visible rows approach. Column choices map
 * keys to grid columns, apply a normalized layout, and capture order and visibility back as
 * comma-separated keys.
 */
using Microsoft.Win32;
using Ixberex.Editor;
using SelveNex.Accounts;
using SelveNex.Composition;
using SelveNex.Intelligence;
using SelveNex.Reading;
using SelveNex.Providers;
using SelveNex.Rules;
using SelveNex.Scrolling;
using SelveNex.Shell;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace SelveNex.Workspace;

public partial class MailWorkspacePage : UserControl
{
    /// <summary>
    /// Raised for each mark-read or mark-unread request; a finishing request writes the status only
    /// if no newer one started meanwhile.
    /// </summary>
    private long _latestReadCommand;
    /// <summary>
    /// Same counter pattern for the other message actions, so an older action finishing late cannot
    /// overwrite a newer action's status.
    /// </summary>
    private long _latestActionStatus;
    private MailBrowsingRange? _browsing;
    /// <summary>
    /// True while a browsing pass is posted to the dispatcher, so a burst of scroll events
    /// collapses into one queued pass.
    /// </summary>
    private bool _browseQueued;
    /// <summary>
    /// Rows still to add in the current extension run; zero means the next pass must measure the
    /// visible rows again before extending.
    /// </summary>
    private int _browseRemaining;
    /// <summary>
    /// Direction of the current run: true grows the range before its start, false after its end.
    /// </summary>
    private bool _browseBefore;
    /// <summary>
    /// Set only for the duration of ApplyMessageColumnChoices and cleared in its finally block,
    /// even when a column key is missing.
    /// </summary>
    private bool _applyingColumnChoices;
    /// <summary>
    /// The optional columns are created in InitializeColumnChoices; null! leaves them unset until
    /// then.
    /// </summary>
    internal DataGridTextColumn MessageSenderAddressColumn = null!;
    internal DataGridTextColumn MessageToColumn = null!;
    internal DataGridTextColumn MessageCcColumn = null!;
    internal DataGridTextColumn MessageSentColumn = null!;
    internal DataGridTextColumn MessageMailboxColumn = null!;
    internal DataGridTextColumn MessageFolderColumn = null!;
    internal DataGridTextColumn MessageReadStatusColumn = null!;

    private bool IsMessageBusy(MailMessageItem row) => _activeMessageActions.Contains(row.Id);

    /// <summary>
    /// Does nothing when _real is null. Every command button is disabled while a draft is being
    /// prepared, when no message is selected, or when the selected message has an action in flight.
    /// Otherwise reply, reply all and forward need CanCompose, Delete and the flag labels ask _real
    /// about the row, and any other label falls back to CanChangeServer.
    /// </summary>
    private void UpdateRealActionButtons()
    {
        if (_real is null) return;
        ComposeButton.IsEnabled = _real.CanCompose;
        ComposeButton.ToolTip = "New message";
        foreach (var button in _realCommandButtons)
        {
            // The automation name serves as the button's identity, so renaming it changes which
            // capability rule applies.
            string label = AutomationProperties.GetName(button);
            button.IsEnabled = !_actionRunning && SelectedMessage is MailMessageItem row && !IsMessageBusy(row) &&
                               (label is "Reply" or "Reply all" or "Forward" ? _real.CanCompose :
                                label == "Delete" ? _real.CanDeleteMessage(row) :
                                label is "Flag" or "Flag message" ? _real.CanFlagMessage(row) : _real.CanChangeServer);
            button.ToolTip = label == "Delete" ? "Move to Deleted Items; keep the retained original" :
                label == "Move or restore message" ? "Move to folder" : label;
        }
    }

    /// <summary>
    /// Returns at once without a session, a selected message, a command set, or while another draft
    /// is being prepared. _actionRunning is raised before the await and cleared in finally, so the
    /// buttons stay disabled through failure or cancellation too.
    /// </summary>
    private async Task ComposeRealReplyAsync(MailMessageAction kind)
    {
        if (_real is null || SelectedMessage is not MailMessageItem row ||
            _real.CreateMessageWindowSession(row)?.Commands is not { } commands || _actionRunning) return;
        _actionRunning = true;
        UpdateRealActionButtons();
        SetStatus("Preparing draft…");
        try
        {
            var factory = await MessageComposerOpening.ForWindowAsync(commands, kind, _lifetime.Token);
            // The composer opens only if the page was not deactivated during the await and still
            // sits in a MailWindow; "Draft opened." is shown in either case.
            if (!_deactivated && Window.GetWindow(this) is MailWindow owner) owner.OpenComposer(factory);
            SetStatus("Draft opened.");
        }
        catch (ProviderMailboxException ex)
        {
            SetStatus(ProviderComposerHost.ErrorMessage(ex.Code));
        }
        catch (OperationCanceledException) { }
        catch
        {
            SetStatus("The draft could not be prepared. Your retained original is preserved.");
        }
        finally
        {
            _actionRunning = false;
            UpdateRealActionButtons();
        }
    }

    /// <summary>
    /// targetRow and captured let a caller pin the message and command set from the moment a menu
    /// was built, rather than using whatever is selected when the action runs.
    /// </summary>
    private async Task ExecuteRealActionAsync(MailMessageAction action, string? destination = null,
                                              IMailMessageCommands? captured = null,
                                              MailMessageItem? targetRow = null)
    {
        var row = targetRow ?? SelectedMessage;
        var commands = captured ?? (row is null ? null : _real?.CreateMessageWindowSession(row)?.Commands);
        if (row is null || commands is null || _actionRunning || IsMessageBusy(row)) return;
        // Read-state changes skip the busy set and the button refresh, so several can overlap; the
        // counter decides which one reports.
        if (action is MailMessageAction.MarkRead or MailMessageAction.MarkUnread)
        {
            // Example: mark read takes request 1 and mark unread takes request 2; if request 1
            // finishes last, its "Marked as read." is dropped because _latestReadCommand is 2.
            long request = ++_latestReadCommand;
            string workingStatus = action == MailMessageAction.MarkRead
                ? "Marking as read…"
                : "Marking as unread…";
            try
            {
                // The work starts before the working status is set, and is awaited afterwards.
                var work = commands.ExecuteAsync(action, destination, _lifetime.Token);
                SetStatus(workingStatus);
                await work;
                if (request == _latestReadCommand)
                    SetStatus(action == MailMessageAction.MarkRead
                        ? "Marked as read."
                        : "Marked as unread.");
            }
            catch (ProviderMailboxException ex)
            {
                if (request == _latestReadCommand) SetStatus(ProviderComposerHost.ErrorMessage(ex.Code));
            }
            catch (OperationCanceledException) { }
            catch
            {
                if (request == _latestReadCommand)
                    SetStatus("Read status could not be saved. Refresh the folder and try again.");
            }
            return;
        }
        // Marking the row busy disables its buttons, and a second action on the same row returns
        // at the guard above until finally removes it.
        _activeMessageActions.Add(row.Id);
        UpdateRealActionButtons();
        string? selectionAtClick = SelectedMessage?.Id;
        long statusSequence = ++_latestActionStatus;
        bool IsCurrentStatus() => statusSequence == _latestActionStatus;
        if (IsCurrentStatus())
            SetStatus(action is MailMessageAction.Flag or MailMessageAction.ClearFlag
                ? "Saving follow-up flag…"
                : "Updating message…");
        try
        {
            await commands.ExecuteAsync(action, destination, _lifetime.Token);
            if (IsCurrentStatus())
            {
                string text = action switch
                {
                    MailMessageAction.Delete
                        => "Message removed locally. Mailbox synchronization runs in the background.",
                    MailMessageAction.Flag or MailMessageAction.ClearFlag
                        => "Follow-up flag saved locally.",
                    _ => "Mailbox updated. The retained original is preserved."
                };
                SetStatus(text);
            }
        }
        catch (ProviderMailboxException ex)
        {
            if (IsCurrentStatus()) SetStatus(ProviderComposerHost.ErrorMessage(ex.Code));
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (IsCurrentStatus())
                SetStatus("The action could not complete. Refresh the folder and check its state before retrying.");
        }
        finally
        {
            // Removed in finally, so a failed or cancelled action does not leave the row locked.
            _activeMessageActions.Remove(row.Id);
            UpdateRealActionButtons();
        }
    }

    /// <summary>
    /// Builds a menu of the folders that can be opened. Each item moves the message selected now
    /// with the commands captured now, even if the selection changes before the click. Any failure
    /// while loading folders, cancellation included, shows one status message.
    /// </summary>
    private async Task ShowRealMoveMenuAsync(FrameworkElement target)
    {
        if (_real is null || SelectedMessage is not MailMessageItem row ||
            _real.CreateMessageWindowSession(row)?.Commands is not { } commands) return;
        try
        {
            var menu = new ContextMenu { MaxHeight = 420, PlacementTarget = target };
            foreach (var folder in (await commands.FoldersAsync(_lifetime.Token)).Where(f => f.CanOpen))
            {
                var item = new MenuItem { Header = folder.Path };
                item.Click += async (_, _) => await ExecuteRealActionAsync(MailMessageAction.Move, folder.Path, commands, row);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }
        catch
        {
            SetStatus("Mailbox folders could not be loaded.");
        }
    }

    internal MailBrowsingRange? BrowsingRange => _browsing;

    internal ListCollectionView CompleteMessageView => (ListCollectionView)_messageView;

    private void InitializeBrowsing()
    {
        // The grid shows only the range, while CompleteMessageView still exposes every row of the
        // underlying view.
        _browsing = new MailBrowsingRange((ListCollectionView)_messageView);
        MessageGrid.ItemsSource = _browsing;
        // AddHandler receives ScrollChanged as it bubbles up from the grid's internal
        // ScrollViewer.
        MessageGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(BrowsingScrolled));
    }

    private void BrowsingScrolled(object sender, ScrollChangedEventArgs args) => QueueBrowsing();

    private void QueueBrowsing()
    {
        // Skipped while a pass is already queued, after deactivation, during a pane resize, or
        // while table scrolling holds the range.
        if (_browseQueued || _deactivated || _browsing is null || _paneResizeActive ||
            _tableScrolling?.HoldsBrowsingRange == true) return;
        _browseQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            _browseQueued = false;
            // Checked again because any of these may have changed before the background pass runs.
            if (_deactivated || _browsing is null || _paneResizeActive ||
                _tableScrolling?.HoldsBrowsingRange == true) return;
            if (_browseRemaining == 0)
            {
                var rows = ViewDescendants<DataGridRowsPresenter>(MessageGrid).FirstOrDefault();
                var viewport = ViewDescendants<ScrollContentPresenter>(MessageGrid)
                    .FirstOrDefault(p => rows is not null && p.IsAncestorOf(rows));
                if (rows is null || viewport is null || _browsing.Count == 0) return;
                // Collects the indexes of rows whose vertical extent overlaps the viewport, after
                // translating each row's top into viewport coordinates.
                int[] visible = ViewDescendants<DataGridRow>(rows)
                    .Where(r =>
                    {
                        double top = r.TranslatePoint(new Point(), viewport).Y;
                        return top + r.ActualHeight > 0 && top < viewport.ActualHeight;
                    })
                    .Select(r => MessageGrid.ItemContainerGenerator.IndexFromContainer(r))
                    .Where(i => i >= 0)
                    .ToArray();
                if (visible.Length == 0) return;
                // The margin tracks the visible count within 24 to 100: 10 visible rows give 24,
                // 150 give 100. When both edges are near, growing before the start wins.
                int margin = Math.Clamp(visible.Length, 24, 100);
                if (_browsing.HasBefore && visible.Min() <= margin)
                    _browseBefore = true;
                else if (_browsing.HasAfter && _browsing.Count - 1 - visible.Max() <= margin)
                    _browseBefore = false;
                else
                    return;
                // Each run aims to add up to 500 rows.
                _browseRemaining = 500;
            }
            _tableScrolling?.CaptureAnchor();
            // Adds at most 32 rows per pass, so 500 becomes 468 after a full chunk. A pass that
            // adds nothing ends the run, and otherwise the pass queues itself again, spreading the
            // run over background turns.
            int added = _browsing.Extend(_browseBefore, Math.Min(32, _browseRemaining));
            _browseRemaining = added == 0 ? 0 : _browseRemaining - added;
            if (_browseRemaining > 0) QueueBrowsing();
        }));
    }

    /// <summary>
    /// Cancels any running extension, asks the range to include the id, then queues a fresh pass
    /// that measures again from the new position.
    /// </summary>
    internal MailMessageItem? ExposeMessage(string id)
    {
        _browseRemaining = 0;
        var item = _browsing?.Ensure(id);
        QueueBrowsing();
        return item;
    }

    /// <summary>
    /// The keys must match those produced by MailMessageColumns, since ApplyMessageColumnChoices
    /// looks columns up by key.
    /// </summary>
    private void InitializeColumnChoices()
    {
        _columnChoices.Add("flag", MessageFlagColumn);
        _columnChoices.Add("attachment", MessageAttachmentColumn);
        _columnChoices.Add("from", MessageSenderColumn);
        _columnChoices.Add("subject", MessageSubjectColumn);
        _columnChoices.Add("received", MessageReceivedColumn);
        _columnChoices.Add("size", MessageSizeColumn);
        _columnChoices.Add("categories", MessageCategoryColumn);
        MessageSenderAddressColumn = AddOptionalColumn("from-address", "Sender email", "Address", 220);
        MessageToColumn = AddOptionalColumn("to", "To", "To", 240);
        MessageCcColumn = AddOptionalColumn("cc", "Cc", "Cc", 240);
        MessageSentColumn = AddOptionalColumn("sent", "Sent", "Sent", 190);
        MessageMailboxColumn = AddOptionalColumn("mailbox", "Mailbox", "Mailbox", 140);
        MessageFolderColumn = AddOptionalColumn("folder", "Folder", "Folder", 200);
        MessageReadStatusColumn = AddOptionalColumn("read", "Read status", "ReadStatus", 90);
        ApplyMessageColumnChoices();
        MessageGrid.ColumnReordered += MessageColumnReordered;
        MessageGrid.PreviewMouseRightButtonUp += MessageHeaderRightClick;
    }

    private void DeactivateColumnChoices()
    {
        MessageGrid.ColumnReordered -= MessageColumnReordered;
        MessageGrid.PreviewMouseRightButtonUp -= MessageHeaderRightClick;
    }

    private void ApplyMessageColumnChoices()
    {
        // Skipped until InitializeColumnChoices has registered the columns.
        if (_columnChoices.Count == 0) return;
        var columns = MailMessageColumns.Normalize(_layout.MessageColumns, _real is not null);
        _applyingColumnChoices = true;
        try
        {
            var visible = MailMessageColumns.Keys(columns.Visible).ToHashSet(StringComparer.Ordinal);
            // The unread column is always hidden and pinned at index 0; the chosen columns are
            // numbered from 1 in their normalized order.
            MessageUnreadColumn.Visibility = Visibility.Collapsed;
            foreach (var choice in _columnChoices)
                choice.Value.Visibility = visible.Contains(choice.Key) ? Visibility.Visible : Visibility.Collapsed;
            int index = 1;
            MessageUnreadColumn.DisplayIndex = 0;
            foreach (string key in MailMessageColumns.Keys(columns.Order))
                _columnChoices[key].DisplayIndex = index++;
            // With a real session, the category column is moved to the last position, after the
            // ordered columns.
            if (_real is not null)
                MessageCategoryColumn.DisplayIndex = MessageGrid.Columns.Count - 1;
        }
        finally
        {
            _applyingColumnChoices = false;
        }
        QueueColumnAutoFit();
    }

    /// <summary>
    /// The order string lists every key, hidden ones included, sorted by current display index; the
    /// visible string lists only visible keys, in dictionary enumeration order.
    /// </summary>
    private MailMessageColumnLayout CaptureMessageColumnChoices() => new(
        string.Join(',', _columnChoices.OrderBy(p => p.Value.DisplayIndex).Select(p => p.Key)),
        string.Join(',', _columnChoices.Where(p => p.Value.Visibility == Visibility.Visible).Select(p => p.Key)));
}

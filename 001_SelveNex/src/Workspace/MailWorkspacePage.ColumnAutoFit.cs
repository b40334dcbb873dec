/*
 * Manages the message grid's columns: which ones are shown, their order, and their widths, which
 * are either measured automatically or kept from manual drags. Changes to visibility and order are
 * captured into a new _layout record and saved through _preferencesStore. Auto fit measures a
 * snapshot of the rows on a background task, stores the result in _naturalColumnWidths, and
 * narrows Subject and then Sender so the columns fit the grid. Dragging a header splitter turns
 * auto fit off, and from then on widths are saved and restored separately for the maximized and
 * normal window states. The handlers only act once InitializeColumnAutoFit has run, and
 * DeactivateColumnAutoFit detaches them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SelveNex.Workspace;

public partial class MailWorkspacePage
{
    /// <summary>
    /// "reset" is accepted as a key so that the restore command passes the same check as real
    /// columns. Any other key must be among the options offered for the current mode, and that set
    /// depends on whether _real is set.
    /// </summary>
    internal bool CanChooseMessageColumn(string key) =>
        key == "reset" ||
        MailMessageColumns.Available(_real is not null).Any(o => o.Key == key);

    internal bool IsMessageColumnVisible(string key) =>
        _columnChoices.TryGetValue(key, out var column) &&
        column.Visibility == Visibility.Visible;

    internal bool SetMessageColumnVisible(string key, bool visible)
    {
        // A key that is not offered, or that has no column in _columnChoices, is refused without
        // saving anything.
        if (!CanChooseMessageColumn(key) ||
            !_columnChoices.TryGetValue(key, out var column))
        {
            return false;
        }

        // The new visible set starts from the current captured choices. HashSet Add and Remove
        // make a repeated toggle harmless.
        var choices = CaptureMessageColumnChoices();
        var shown = MailMessageColumns.Keys(choices.Visible)
            .ToHashSet(StringComparer.Ordinal);
        if (visible) shown.Add(key);
        else shown.Remove(key);

        var available = MailMessageColumns.Available(_real is not null);
        // At least one option marked Text must stay visible. For example, hiding the last visible
        // text column is refused and a status message is shown.
        if (!available.Any(o => o.Text && shown.Contains(o.Key)))
        {
            SetStatus("Keep at least one text column visible.");
            return false;
        }

        // _layout is replaced only after the store reports a successful save, so a failed save
        // leaves both the grid and _layout unchanged. A null store counts as a failure.
        var next = _layout with
        {
            MessageColumns = choices with
            {
                Visible = string.Join(",", shown),
            },
        };
        if (_preferencesStore?.TrySave(next) != true)
        {
            SetStatus("Column choices could not be saved. Check local profile access and retry.");
            return false;
        }
        _layout = next;
        ApplyMessageColumnChoices();
        return true;
    }

    internal void SaveMessageColumnOrder()
    {
        // This is skipped while choices are being applied, because that can reorder columns
        // itself, and after deactivation.
        if (_applyingColumnChoices || _deactivated) return;
        // Unlike a visibility change, the new order is kept in _layout even when the save fails,
        // so it lasts for the session.
        _layout = _layout with { MessageColumns = CaptureMessageColumnChoices() };
        if (_preferencesStore?.TrySave(_layout) != true)
        {
            SetStatus("Column order changed for this session, but could not be saved.");
        }
    }

    private void MessageColumnReordered(
        object? sender,
        DataGridColumnEventArgs args) => SaveMessageColumnOrder();

    internal void PopulateColumnsMenu(ItemCollection items)
    {
        items.Clear();
        // Menu items follow the grid's current display order. Indexing _columnChoices directly
        // requires every available key to have a column; a missing key would throw.
        var available = MailMessageColumns.Available(_real is not null)
            .OrderBy(option => _columnChoices[option.Key].DisplayIndex);
        foreach (var option in available)
        {
            var item = new MenuItem
            {
                Header = option.Label,
                Tag = "column:" + option.Key,
                IsCheckable = true,
                IsChecked = IsMessageColumnVisible(option.Key),
                StaysOpenOnClick = true,
            };
            // Marking the event handled keeps it from bubbling further. After the attempt, the
            // check mark is read back from the grid, so a refused change (last text column, failed
            // save) springs back.
            item.Click += (_, args) =>
            {
                args.Handled = true;
                SetMessageColumnVisible(option.Key, item.IsChecked);
                item.IsChecked = IsMessageColumnVisible(option.Key);
            };
            items.Add(item);
        }

        items.Add(new Separator());
        var reset = new MenuItem
        {
            Header = "Restore default columns",
            Tag = "column:reset",
        };
        // Reset is sent through the shared mailbox command path as "column:reset" rather than
        // being handled here.
        reset.Click += async (_, args) =>
        {
            args.Handled = true;
            await ExecuteMailboxCommandAsync("column:reset");
        };
        items.Add(reset);
    }

    private void MessageHeaderRightClick(
        object sender,
        System.Windows.Input.MouseButtonEventArgs args)
    {
        // The loop walks up from the clicked element, stopping at the grid. Content elements use
        // their logical parent because they are not visual nodes. Only a header bound to a column
        // opens the menu, so right-clicks on rows fall through.
        for (var source = args.OriginalSource as DependencyObject;
             source is not null && source != MessageGrid;
             source = source is FrameworkContentElement content
                 ? content.Parent
                 : VisualTreeHelper.GetParent(source))
        {
            if (source is DataGridColumnHeader { Column: not null } header)
            {
                var menu = new ContextMenu
                {
                    PlacementTarget = header,
                    MaxHeight = 540,
                };
                PopulateColumnsMenu(menu.Items);
                menu.IsOpen = true;
                args.Handled = true;
                return;
            }
        }
    }

    private void InitializeColumnAutoFit()
    {
        // Default widths are captured before any restore or fit. They are the fallback in
        // RestoreManualColumnWidths.
        _columnFitInitialized = true;
        _defaultColumnWidths = CaptureColumnWidths();
        _messages.CollectionChanged += ColumnFitSourceChanged;
        MessageGrid.SizeChanged += ColumnFitSizeChanged;
        // handledEventsToo is needed to see thumb drags whose events were already marked handled
        // before reaching the grid.
        MessageGrid.AddHandler(
            Thumb.DragStartedEvent,
            new DragStartedEventHandler(ColumnResizeStarted),
            handledEventsToo: true);
        MessageGrid.AddHandler(
            Thumb.DragCompletedEvent,
            new DragCompletedEventHandler(ColumnResizeCompleted),
            handledEventsToo: true);
        // In manual mode the saved widths are applied. QueueColumnAutoFit does nothing unless auto
        // fit is on.
        if (!_layout.AutoFitColumns) RestoreManualColumnWidths();
        QueueColumnAutoFit();
    }

    private void DeactivateColumnAutoFit()
    {
        // Any running measurement is cancelled so that a late result cannot be applied after
        // detaching.
        _columnFitCancellation?.Cancel();
        _columnFitCancellation?.Dispose();
        _columnFitCancellation = null;
        _messages.CollectionChanged -= ColumnFitSourceChanged;
        MessageGrid.SizeChanged -= ColumnFitSizeChanged;
        MessageGrid.RemoveHandler(
            Thumb.DragStartedEvent,
            new DragStartedEventHandler(ColumnResizeStarted));
        MessageGrid.RemoveHandler(
            Thumb.DragCompletedEvent,
            new DragCompletedEventHandler(ColumnResizeCompleted));
    }

    private void ColumnFitSourceChanged(
        object? sender,
        NotifyCollectionChangedEventArgs e) => QueueColumnAutoFit();

    private void ColumnFitSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A width change only reapplies the last measured widths, without measuring again. The
        // viewport changes how much is squeezed, not the natural widths.
        if (e.WidthChanged && _layout.AutoFitColumns &&
            _naturalColumnWidths is { } widths)
        {
            ApplyFittedColumnWidths(widths);
        }
    }

    private void QueueColumnAutoFit()
    {
        if (_columnFitInitialized && !_deactivated && _layout.AutoFitColumns)
        {
            // Each call replaces the pending task. FitColumnsAsync cancels the previous run.
            PendingColumnAutoFit = FitColumnsAsync(debounce: true);
        }
    }

    internal async Task FitColumnsAsync(bool debounce = false)
    {
        if (_deactivated || !_layout.AutoFitColumns) return;
        // During a pane resize, measuring is postponed and flagged; ResumeColumnAutoFit picks the
        // work up later.
        if (_paneResizeActive)
        {
            _columnMeasurementDeferred = true;
            return;
        }

        // A new fit cancels the previous one. The linked source also cancels when _lifetime ends.
        _columnFitCancellation?.Cancel();
        _columnFitCancellation?.Dispose();
        using var linked = CancellationTokenSource
            .CreateLinkedTokenSource(_lifetime.Token);
        _columnFitCancellation = linked;
        var token = linked.Token;
        try
        {
            // This is the debounce: a burst of collection changes within 200 ms keeps cancelling
            // the earlier waits, so only the last one measures.
            if (debounce) await Task.Delay(200, token);
            if (_paneResizeActive)
            {
                _columnMeasurementDeferred = true;
                return;
            }
            // Rows are copied on the UI thread so that the background measurement does not read
            // the live collection.
            var rows = _messages.ToArray();
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var measured = await Task.Run(
                () => MailColumnAutoFit.Measure(rows, dpi, token),
                token);
            token.ThrowIfCancellationRequested();
            // The identity check drops a result whose source has been replaced by a newer fit,
            // even if the cancellation was not observed in time.
            if (_deactivated || !_layout.AutoFitColumns ||
                _columnFitCancellation != linked)
            {
                return;
            }
            _naturalColumnWidths = measured;
            ApplyFittedColumnWidths(measured);
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Other failures are reported only when the fit was not cancelled and the page is
            // still active. Columns keep their current widths.
            if (!_deactivated && !token.IsCancellationRequested)
            {
                SetStatus("Auto Fit Columns could not finish. You can still resize columns manually.");
            }
        }
        finally
        {
            // The field is cleared only if no newer fit has taken its place, so the newer source
            // stays reachable for cancelling.
            if (_columnFitCancellation == linked) _columnFitCancellation = null;
        }
    }

    private void ApplyFittedColumnWidths(double[] natural)
    {
        // The natural widths stay in _naturalColumnWidths; ResumeColumnAutoFit applies them once
        // _columnWidthsDeferred is seen.
        if (_paneResizeActive)
        {
            _columnWidthsDeferred = true;
            return;
        }
        // The natural widths are copied, so squeezing here never alters _naturalColumnWidths. The
        // order of measurable must match the array that Measure returns.
        var widths = natural.ToArray();
        var measurable = new DataGridColumn[]
        {
            MessageSenderColumn,
            MessageSubjectColumn,
            MessageReceivedColumn,
            MessageSizeColumn,
            MessageCategoryColumn,
            MessageSenderAddressColumn,
            MessageToColumn,
            MessageCcColumn,
            MessageSentColumn,
            MessageMailboxColumn,
            MessageFolderColumn,
            MessageReadStatusColumn,
        };
        // The fit works on the grid width less 18. When that is not positive, the natural widths
        // are applied without squeezing.
        var viewport = MessageGrid.ActualWidth - 18;
        if (viewport > 0)
        {
            var fixedWidths = new[]
            {
                MessageUnreadColumn,
                MessageFlagColumn,
                MessageAttachmentColumn,
            };
            var fixedTotal = fixedWidths
                .Where(c => c.Visibility == Visibility.Visible)
                .Sum(c => c.Width.IsAbsolute ? c.Width.Value : c.ActualWidth);
            var requiredTotal = fixedTotal +
                measurable.Select((c, i) =>
                    c.Visibility == Visibility.Visible ? widths[i] : 0).Sum();
            // Overflow is the total visible width minus the viewport. When everything fits it is
            // negative, and Math.Max(0, …) removes nothing.
            var overflow = requiredTotal - viewport;
            // Overflow is taken first from Subject, down to 160, and then from Sender, down to
            // 100. Example: overflow 150, Subject 250, Sender 200 gives Subject −90 (to 160) and
            // then Sender −60 (to 140). Any overflow left beyond both minimums stays.
            foreach (var (index, minimum) in new[]
            {
                (1, 160.0),
                (0, 100.0),
            })
            {
                if (measurable[index].Visibility != Visibility.Visible) continue;
                var amount = Math.Max(
                    0,
                    Math.Min(overflow, widths[index] - minimum));
                widths[index] -= amount;
                overflow -= amount;
            }
        }
        for (var i = 0; i < measurable.Length; i++)
        {
            // A width within half a unit of the current absolute width is left as it is, which
            // avoids a layout pass on every resize.
            if (measurable[i].Width.IsAbsolute &&
                Math.Abs(measurable[i].Width.Value - widths[i]) <= 0.5)
            {
                continue;
            }
            measurable[i].Width = new DataGridLength(widths[i]);
        }
    }

    private void ResumeColumnAutoFit()
    {
        // The flags are read and cleared first, so deferred work runs at most once. If auto fit
        // was turned off meanwhile, the deferred work is dropped.
        var measure = _columnMeasurementDeferred;
        var apply = _columnWidthsDeferred;
        _columnMeasurementDeferred = _columnWidthsDeferred = false;
        if (!_layout.AutoFitColumns) return;
        if (apply && _naturalColumnWidths is { } widths)
        {
            ApplyFittedColumnWidths(widths);
        }
        if (measure) QueueColumnAutoFit();
    }

    private void ColumnResizeStarted(
        object? sender,
        DragStartedEventArgs e)
    {
        // Only drags of a thumb inside a column header count. Other thumbs under the grid are
        // ignored.
        if (e.OriginalSource is not DependencyObject source) return;
        for (DependencyObject? current = source;
             current is not null && current != MessageGrid;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is DataGridColumnHeader)
            {
                // A manual resize cancels any fit in progress and turns auto fit off in the saved
                // preferences, so later fits cannot overwrite the dragged widths.
                _columnFitCancellation?.Cancel();
                _manualColumnDrag = true;
                _layout = _layout with { AutoFitColumns = false };
                SaveAppearancePreferences();
                return;
            }
        }
    }

    private void ColumnResizeCompleted(
        object? sender,
        DragCompletedEventArgs e)
    {
        // Only drags that started on a header lead to a save.
        if (!_manualColumnDrag) return;
        _manualColumnDrag = false;
        SaveManualColumnWidths();
    }

    /// <summary>Keeps each remembered width set with its window size.</summary>
    internal void SetColumnWindowState(WindowState state)
    {
        // Minimized is ignored, and so is a repeat of the same state. Widths are saved under the
        // old state before _columnWindowState changes, and then the set for the new state is
        // restored.
        if (state == WindowState.Minimized || state == _columnWindowState) return;
        if (!_layout.AutoFitColumns && _columnFitInitialized) SaveManualColumnWidths();
        _columnWindowState = state;
        if (!_layout.AutoFitColumns && _columnFitInitialized)
        {
            RestoreManualColumnWidths();
            return;
        }
        if (_naturalColumnWidths is { } widths) ApplyFittedColumnWidths(widths);
    }

    /// <summary>
    /// This order sets the positional arguments of MailColumnWidths and the values array in
    /// RestoreManualColumnWidths. Its last twelve entries match measurable in order.
    /// </summary>
    private DataGridColumn[] ProfileColumns => new DataGridColumn[]
    {
        MessageUnreadColumn,
        MessageFlagColumn,
        MessageAttachmentColumn,
        MessageSenderColumn,
        MessageSubjectColumn,
        MessageReceivedColumn,
        MessageSizeColumn,
        MessageCategoryColumn,
        MessageSenderAddressColumn,
        MessageToColumn,
        MessageCcColumn,
        MessageSentColumn,
        MessageMailboxColumn,
        MessageFolderColumn,
        MessageReadStatusColumn,
    };

    private MailColumnWidths CaptureColumnWidths()
    {
        // A width that is not absolute is recorded as its rendered width, at least 20, so a
        // collapsed column does not store zero.
        var values = ProfileColumns
            .Select(c => c.Width.IsAbsolute ? c.Width.Value : Math.Max(20, c.ActualWidth))
            .ToArray();
        return new MailColumnWidths(
            values[0],
            values[1],
            values[2],
            values[3],
            values[4],
            values[5],
            values[6],
            values[7],
            values[8],
            values[9],
            values[10],
            values[11],
            values[12],
            values[13],
            values[14]);
    }

    private void SaveManualColumnWidths()
    {
        if (_layout.AutoFitColumns || _deactivated) return;
        var widths = CaptureColumnWidths();
        // An invalid set is not stored.
        if (!widths.IsValid) return;
        // The set is stored under the window state that is current.
        _layout = _columnWindowState == WindowState.Maximized
            ? _layout with { MaximizedColumns = widths }
            : _layout with { NormalColumns = widths };
        SaveAppearancePreferences();
    }

    private void RestoreManualColumnWidths()
    {
        // With no saved set for this state, the defaults captured at initialization are used.
        // Nothing changes if no valid set exists.
        var widths = (_columnWindowState == WindowState.Maximized
            ? _layout.MaximizedColumns
            : _layout.NormalColumns) ?? _defaultColumnWidths;
        if (widths is null || !widths.IsValid) return;
        double[] values =
        {
            widths.Unread,
            widths.Flag,
            widths.Attachment,
            widths.Sender,
            widths.Subject,
            widths.Received,
            widths.Size,
            widths.Category,
            widths.SenderAddress,
            widths.To,
            widths.Cc,
            widths.Sent,
            widths.Mailbox,
            widths.Folder,
            widths.ReadStatus,
        };
        var columns = ProfileColumns;
        for (var i = 0; i < columns.Length; i++)
        {
            columns[i].Width = new DataGridLength(values[i]);
        }
    }
}

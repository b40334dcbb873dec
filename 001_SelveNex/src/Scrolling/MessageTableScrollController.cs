/*
 * Takes over wheel and thumb scrolling of a DataGrid's ScrollViewer and keeps a chosen row still
 * across layout changes. Wheel notches are queued into an eased pixel motion, and thumb drags are
 * eased by intercepting the scroll bar's offset command; both are advanced from one
 * CompositionTarget.Rendering handler that is added when motion starts and removed once neither
 * moves. A row anchor is captured before layout changes and re-applied when the extent or viewport
 * height changes or the item collection changes. Accepted wheel input, thumb drags and navigation
 * drop it, and SuspendAnchoring scopes disable it. InteractionChanged fires when scrolling,
 * dragging or resizing starts or stops, and Dispose unhooks every handler.
 */
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelveNex.Scrolling;

/// <summary>
/// Owns the wheel and thumb scrolling of a virtualised message table (pixel scroll units): eased
/// wheel notches of a configurable height, an eased thumb seek, and a row anchor that keeps the
/// rows in view still while rows are inserted or resized above them.
/// </summary>
internal sealed class MessageTableScrollController : IDisposable
{
    /// <summary>
    /// Windows IMDT device values; touch and pen wheel input is left to the grid's default
    /// handling.
    /// </summary>
    private const uint TouchHardwareDeviceType = 4;
    private const uint PenHardwareDeviceType = 8;
    /// <summary>
    /// Precision touchpad input scrolls directly, without easing.
    /// </summary>
    private const uint PrecisionTouchPad = 16;
    /// <summary>
    /// A delta that is not a multiple of 120 also counts as fine-grained input and scrolls
    /// directly.
    /// </summary>
    private const int WheelDelta = 120;

    /// <summary>
    /// Lets OwnsWheel find the controller for a grid without keeping the grid alive.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, MessageTableScrollController> Owners = new();

    private readonly DataGrid _grid;
    private readonly Func<object, string?> _identify;
    private readonly PixelWheelMotion _wheel = new();
    private readonly ScrollbarSeekMotion _seek = new();
    private readonly ScrollFrameClock _clock = new();
    private readonly DispatcherTimer _resizeSettled;
    private ScrollViewer? _viewer;
    private double _pixelsPerNotch = 84;
    /// <summary>
    /// Count of open SuspendAnchoring scopes; anchoring works only at zero.
    /// </summary>
    private int _suspended;
    /// <summary>
    /// The anchored row's id and its content top relative to the viewport.
    /// </summary>
    private (string Id, double Top)? _anchor;
    private bool _dragging;
    private bool _resizing;
    /// <summary>
    /// Guards RestoreAnchor against the ScrollChanged it causes itself.
    /// </summary>
    private bool _restoring;
    private bool _disposed;
    /// <summary>
    /// Stopwatch timestamp of the previous seek frame, used to compute real elapsed time per frame.
    /// </summary>
    private long _lastSeekFrame;

    /// <param name="identify">A stable id for a row item, or null for rows that can't anchor.</param>
    internal MessageTableScrollController(DataGrid grid, Func<object, string?> identify)
    {
        _grid = grid;
        _identify = identify;
        // A later controller for the same grid replaces this one in the lookup.
        Owners.AddOrUpdate(grid, this);
        _resizeSettled = new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Background, ResizeSettled, grid.Dispatcher);
        // This DispatcherTimer constructor starts the timer, so it is stopped until the first
        // height change.
        _resizeSettled.Stop();
        grid.Loaded += Loaded;
        grid.SizeChanged += SizeChanged;
        grid.PreviewMouseWheel += Wheel;
        grid.PreviewMouseDown += Interrupt;
        grid.PreviewKeyDown += Interrupt;
        // handledEventsToo lets drags be seen even after the scroll bar has marked them handled.
        grid.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(DragStarted), handledEventsToo: true);
        grid.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(DragCompleted), handledEventsToo: true);
        ((INotifyCollectionChanged)grid.Items).CollectionChanged += ItemsChanged;
        // A grid that is already loaded won't raise Loaded again, so it is attached here.
        if (grid.IsLoaded) Attach();
    }

    /// <summary>Raised when user scrolling, a thumb drag or a viewport resize starts or ends.</summary>
    internal event EventHandler? InteractionChanged;

    /// <summary>Extra height above an item beyond whole rows (day dividers), counted from the first item.</summary>
    internal Func<object, double>? AdditionalHeightBefore { get; set; }

    /// <summary>Extra height that an item's own row carries above its content (its day divider).</summary>
    internal Func<object, double>? AdditionalItemHeight { get; set; }

    internal bool IsAttached => !_disposed && _viewer is not null;
    internal bool IsRenderingSubscribed { get; private set; }
    internal bool IsUserScrolling => _wheel.IsActive || _dragging || _seek.IsActive;
    internal bool IsResizingViewport => _resizing;
    internal bool HoldsBrowsingRange => IsUserScrolling || _resizing;
    internal double CurrentOffset => _viewer?.VerticalOffset ?? 0;

    /// <summary>True when a live controller scrolls this grid, so panel wheel handling leaves it alone.</summary>
    internal static bool OwnsWheel(DataGrid grid) => Owners.TryGetValue(grid, out var owner) && !owner._disposed;

    /// <summary>The device of the input message being handled (Windows IMDT_* value), 0 when unknown.</summary>
    internal static uint InputDeviceType()
    {
        try
        {
            // Returns 0 when the call reports failure.
            return GetCurrentInputMessageSource(out var source) ? source.DeviceType : 0;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return 0;
        }
    }

    /// <summary>Ctrl+Alt with plus, minus or zero changes or resets the wheel speed.</summary>
    internal static bool IsWheelSpeedShortcut(Key key, ModifierKeys modifiers) =>
        modifiers == (ModifierKeys.Control | ModifierKeys.Alt)
        && key is Key.OemPlus or Key.Add or Key.OemMinus or Key.Subtract or Key.D0 or Key.NumPad0;

    internal void SetWheelPixelsPerNotch(int pixels)
    {
        // Zero or negative values are ignored and the previous speed kept.
        if (pixels > 0) _pixelsPerNotch = pixels;
    }

    /// <summary>
    /// Rows change on purpose inside the scope (a new folder, a sort, a restored position), so the
    /// captured anchor is dropped and nothing is re-anchored until the scope ends.
    /// </summary>
    internal IDisposable SuspendAnchoring()
    {
        _anchor = null;
        // Nested scopes stack; anchoring resumes only after every scope has been disposed.
        _suspended++;
        return new Suspension(this);
    }

    /// <summary>Remembers the first visible row and its top, to be kept in place through the next changes.</summary>
    internal void CaptureAnchor()
    {
        // When suspended, detached or scrolling, the previous anchor is left untouched.
        if (_suspended > 0 || _viewer is null || IsUserScrolling) return;
        _anchor = null;
        foreach (var (item, top, height) in RealizedRows())
        {
            // Rows ending at or above the viewport top, or without an id, are skipped; a row at
            // top -10 with height 24 ends at 14, so it anchors at -10 plus its divider height.
            if (top + height <= 0 || _identify(item) is not { } id) continue;
            _anchor = (id, top + (AdditionalItemHeight?.Invoke(item) ?? 0));
            return;
        }
    }

    /// <summary>Row heights are about to change: keep the rows in view where they are.</summary>
    internal void PreserveAfterLayoutChange()
    {
        // Motion is stopped first because CaptureAnchor refuses while the user is scrolling.
        StopWheelMotion();
        CaptureAnchor();
    }

    internal void CancelForNavigation()
    {
        _anchor = null;
        StopWheelMotion();
    }

    internal void StopWheelMotion()
    {
        var was = IsUserScrolling;
        _wheel.Cancel(CurrentOffset);
        _seek.Stop();
        Unsubscribe();
        // InteractionChanged fires only if something was actually moving.
        if (was) RaiseInteraction();
    }

    internal void RestorePixelOffset(double offset)
    {
        StopWheelMotion();
        _viewer?.ScrollToVerticalOffset(Math.Max(0, offset));
    }

    /// <summary>Pixel offset of the row at index, from the row height and the extra heights above it.</summary>
    internal double EstimatedItemOffset(int index)
    {
        // NaN signals an index outside the item list.
        if (index < 0 || index >= _grid.Items.Count) return double.NaN;
        // With 24-pixel rows and 30 pixels of dividers before item 10, the estimate is 10 × 24 +
        // 30 = 270.
        return index * RowHeight() + (AdditionalHeightBefore?.Invoke(_grid.Items[index]!) ?? 0);
    }

    /// <summary>Scrolls so the item's content top sits at topY within the viewport; false when the item isn't listed.</summary>
    internal bool RestoreViewportAnchor(object item, double topY)
    {
        if (_viewer is null || !double.IsFinite(topY)) return false;
        var index = _grid.Items.IndexOf(item);
        if (index < 0) return false;
        StopWheelMotion();
        if (_grid.ItemContainerGenerator.ContainerFromIndex(index) is not DataGridRow)
        {
            // The row isn't realised: move near its estimate first so the grid realises it.
            _viewer.ScrollToVerticalOffset(Math.Max(0, EstimatedItemOffset(index) - topY));
            // Forces layout so the container at the new position is generated before it is looked
            // up again.
            _grid.UpdateLayout();
        }
        if (_grid.ItemContainerGenerator.ContainerFromIndex(index) is not DataGridRow row) return false;
        var top = row.TranslatePoint(new Point(), Viewport).Y + (AdditionalItemHeight?.Invoke(item) ?? 0);
        // With offset 500, the content top at 120 and topY 40, the viewer scrolls to 580.
        _viewer.ScrollToVerticalOffset(Math.Max(0, _viewer.VerticalOffset + top - topY));
        return true;
    }

    public void Dispose()
    {
        // Repeated calls return here, so Dispose can be called more than once.
        if (_disposed) return;
        // Runs before _disposed is set so listeners still get the end of any motion.
        StopWheelMotion();
        _disposed = true;
        _resizeSettled.Stop();
        Owners.Remove(_grid);
        _grid.Loaded -= Loaded;
        _grid.SizeChanged -= SizeChanged;
        _grid.PreviewMouseWheel -= Wheel;
        _grid.PreviewMouseDown -= Interrupt;
        _grid.PreviewKeyDown -= Interrupt;
        _grid.RemoveHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(DragStarted));
        _grid.RemoveHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(DragCompleted));
        ((INotifyCollectionChanged)_grid.Items).CollectionChanged -= ItemsChanged;
        Detach();
    }

    /// <summary>
    /// Falls back to the viewer itself when its template has no content presenter part.
    /// </summary>
    private UIElement Viewport => (UIElement?)_viewer?.Template?.FindName("PART_ScrollContentPresenter", _viewer) ?? _viewer!;

    private double RowHeight()
    {
        // A fixed positive RowHeight wins; otherwise the first realised row's height minus its
        // divider is used, and 24 when no row is realised.
        if (double.IsFinite(_grid.RowHeight) && _grid.RowHeight > 0) return _grid.RowHeight;
        foreach (var (item, _, height) in RealizedRows())
            return height - (AdditionalItemHeight?.Invoke(item) ?? 0);
        return 24;
    }

    private IEnumerable<(object Item, double Top, double Height)> RealizedRows()
    {
        if (_viewer is null || Descendant<DataGridRowsPresenter>(_grid) is not { } presenter) yield break;
        var viewport = Viewport;
        // Visible rows are sorted by their top relative to the viewport, giving the first visible
        // row first.
        var rows = presenter.Children.OfType<DataGridRow>().Where(row => row.IsVisible)
            .Select(row => (row.Item, Top: row.TranslatePoint(new Point(), viewport).Y, row.ActualHeight))
            .OrderBy(row => row.Top).ToList();
        foreach (var row in rows) yield return row;
    }

    private void Loaded(object sender, RoutedEventArgs args) => Attach();

    private void Attach()
    {
        // Attaches once; a missing ScrollViewer leaves the controller detached until the next
        // Loaded.
        if (_disposed || _viewer is not null) return;
        _grid.ApplyTemplate();
        _viewer = Descendant<ScrollViewer>(_grid);
        if (_viewer is null) return;
        _viewer.ScrollChanged += ScrollChanged;
        // A preview handler sees the scroll bar's offset command before the viewer applies it, so
        // SeekCommand can take it over.
        CommandManager.AddPreviewExecutedHandler(_viewer, SeekCommand);
    }

    private void Detach()
    {
        if (_viewer is null) return;
        _viewer.ScrollChanged -= ScrollChanged;
        CommandManager.RemovePreviewExecutedHandler(_viewer, SeekCommand);
        _viewer = null;
    }

    /// <summary>
    /// Depth-first search returning the first match in child order.
    /// </summary>
    private static T? Descendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if ((child as T ?? Descendant<T>(child)) is { } found) return found;
        }
        return null;
    }

    private void ItemsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // A reset replaces every row, so the anchor row may be gone; the extent change that
        // follows re-anchors when it is still listed.
        if (_anchor is not null && _suspended == 0)
            _grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RestoreAnchor));
    }

    private void ScrollChanged(object sender, ScrollChangedEventArgs args)
    {
        // Only extent or viewport height changes re-anchor; plain offset changes leave the anchor
        // alone.
        if (args.ExtentHeightChange != 0 || args.ViewportHeightChange != 0) RestoreAnchor();
    }

    private void RestoreAnchor()
    {
        if (_anchor is not { } anchor || _suspended > 0 || _restoring || IsUserScrolling || _viewer is null) return;
        // Restoring lays the grid out again, which raises ScrollChanged inside this call.
        _restoring = true;
        try
        {
            foreach (var item in _grid.Items)
            {
                if (item is null || _identify(item) != anchor.Id) continue;
                RestoreViewportAnchor(item, anchor.Top);
                return;
            }
            // The anchored id is no longer listed, so the anchor is dropped rather than retried on
            // later changes.
            _anchor = null;
        }
        finally { _restoring = false; }
    }

    private void SizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (!args.HeightChanged) return;
        _resizeSettled.Stop();
        // Each height change restarts the 150 ms timer, so the resize ends 150 ms after the last
        // change.
        _resizeSettled.Start();
        // Only the first change of a resize captures the anchor and raises the event.
        if (_resizing) return;
        _resizing = true;
        CaptureAnchor();
        RaiseInteraction();
    }

    private void ResizeSettled(object? sender, EventArgs args)
    {
        _resizeSettled.Stop();
        _resizing = false;
        RaiseInteraction();
    }

    private void Interrupt(object sender, InputEventArgs args)
    {
        // A mouse button or key stops only wheel easing; drags and seeks continue.
        if (_wheel.IsActive) StopWheelMotion();
    }

    private void Wheel(object sender, MouseWheelEventArgs args)
    {
        // Held modifiers, stylus input, editable controls, input already handled and grids with
        // nothing to scroll keep default wheel behaviour.
        if (args.Handled || _viewer is not { ScrollableHeight: > 0 } viewer || Keyboard.Modifiers != ModifierKeys.None
            || args.StylusDevice is not null || args.OriginalSource is DependencyObject source && IsEditor(source))
            return;
        var device = InputDeviceType();
        if (device is TouchHardwareDeviceType or PenHardwareDeviceType) return;
        _anchor = null;
        // A delta of 40 gives 40 % 120 = 40, so that input scrolls directly.
        var direct = device == PrecisionTouchPad || args.Delta % WheelDelta != 0;
        // Easing is used only when Windows client-area animation is on.
        var animate = SystemParameters.ClientAreaAnimation && !direct;
        var was = IsUserScrolling;
        var changed = _wheel.Queue(args.Delta, viewer.VerticalOffset, viewer.ScrollableHeight, viewer.ViewportHeight,
            _pixelsPerNotch, 1, Now, animate);
        // Marked handled even when the queue reports no change, so default scrolling doesn't also
        // move the grid.
        args.Handled = true;
        if (!changed) return;
        // Without animation, the viewer jumps straight to the new target.
        if (!animate) viewer.ScrollToVerticalOffset(_wheel.Target);
        else Subscribe();
        if (was != IsUserScrolling) RaiseInteraction();
    }

    private static bool IsEditor(DependencyObject source)
    {
        // Walks visual parents, or logical parents for non-visual nodes, stopping at the grid.
        for (DependencyObject? current = source; current is not null and not DataGrid;
             current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (current is TextBoxBase { IsReadOnly: false } or PasswordBox or ComboBox) return true;
        return false;
    }

    private void DragStarted(object sender, DragStartedEventArgs args)
    {
        // Only the table's own vertical thumb is eased.
        if (_viewer is null || args.OriginalSource is not Thumb thumb
            || thumb.TemplatedParent is not ScrollBar { Orientation: Orientation.Vertical } bar
            || !ReferenceEquals(bar.Track?.Thumb, thumb) || !ReferenceEquals(bar.TemplatedParent, _viewer))
            return;
        // A drag ends any wheel easing and drops the anchor, since the user chooses the new
        // position.
        _wheel.Cancel(_viewer.VerticalOffset);
        _anchor = null;
        _dragging = true;
        RaiseInteraction();
    }

    private void DragCompleted(object sender, DragCompletedEventArgs args)
    {
        // Ignores completions of drags that DragStarted didn't accept.
        if (!_dragging) return;
        _dragging = false;
        // The view ends exactly where the thumb was dropped.
        if (!args.Canceled && _seek.IsActive) _viewer?.ScrollToVerticalOffset(_seek.Target);
        // A cancelled drag stops the seek where it currently is.
        _seek.Stop();
        Unsubscribe();
        RaiseInteraction();
    }

    private void SeekCommand(object sender, ExecutedRoutedEventArgs args)
    {
        // Only during an accepted drag with animation on, and only for a finite scroll-to-offset
        // command from this viewer.
        if (!_dragging || _viewer is null || !SystemParameters.ClientAreaAnimation || !ReferenceEquals(args.OriginalSource, _viewer)
            || !ReferenceEquals(args.Command, ScrollBar.ScrollToVerticalOffsetCommand) || args.Parameter is not double value || !double.IsFinite(value))
            return;
        // Handling the command keeps the viewer from jumping; the seek motion carries the offset
        // there frame by frame.
        args.Handled = true;
        // Timing starts at the first retarget so the first frame doesn't see a long gap.
        if (!_seek.IsActive) _lastSeekFrame = System.Diagnostics.Stopwatch.GetTimestamp();
        _seek.Retarget(_viewer.VerticalOffset, value, _viewer.ScrollableHeight);
        if (_seek.IsActive) Subscribe();
    }

    private static TimeSpan Now => System.Diagnostics.Stopwatch.GetElapsedTime(0L);

    private void Subscribe()
    {
        if (IsRenderingSubscribed) return;
        // The frame clock is reset each time the handler is added.
        _clock.Reset();
        CompositionTarget.Rendering += Frame;
        IsRenderingSubscribed = true;
    }

    private void Unsubscribe()
    {
        if (!IsRenderingSubscribed) return;
        CompositionTarget.Rendering -= Frame;
        IsRenderingSubscribed = false;
    }

    private void Frame(object? sender, EventArgs args)
    {
        // A hidden or detached viewer, or unexpected event arguments, stop all motion.
        if (_viewer is not { IsVisible: true } viewer || args is not RenderingEventArgs rendering)
        {
            StopWheelMotion();
            return;
        }
        var was = IsUserScrolling;
        if (_seek.IsActive)
        {
            var frame = System.Diagnostics.Stopwatch.GetTimestamp();
            // The seek advances by real elapsed seconds between frames.
            var seconds = System.Diagnostics.Stopwatch.GetElapsedTime(_lastSeekFrame, frame).TotalSeconds;
            _lastSeekFrame = frame;
            viewer.ScrollToVerticalOffset(_seek.Advance(seconds, viewer.ScrollableHeight));
        }
        else if (_wheel.IsActive && _clock.TrySample(rendering.RenderingTime, Now, out var now)
                 && _wheel.TrySample(now, _wheel.Generation, viewer.VerticalOffset, viewer.ScrollableHeight, viewer.ViewportHeight, out var offset))
        {
            viewer.ScrollToVerticalOffset(offset);
        }
        // Stays subscribed while either motion is still running.
        if (_wheel.IsActive || _seek.IsActive) return;
        Unsubscribe();
        if (was) RaiseInteraction();
    }

    private void RaiseInteraction() => InteractionChanged?.Invoke(this, EventArgs.Empty);

    private sealed class Suspension(MessageTableScrollController owner) : IDisposable
    {
        private bool _ended;

        public void Dispose()
        {
            // Decrements the suspension count at most once, even if disposed twice.
            if (_ended) return;
            _ended = true;
            owner._suspended--;
        }
    }

    /// <summary>
    /// Sequential layout matches the native structure of two unsigned integers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InputMessageSource
    {
        public uint DeviceType;
        public uint OriginId;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCurrentInputMessageSource(out InputMessageSource source);
}

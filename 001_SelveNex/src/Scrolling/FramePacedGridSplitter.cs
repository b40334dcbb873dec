/*
 * Lets a Grid's splitter resize once per rendered frame instead of once per mouse message, when
 * the attached Enabled property is set to true on a GridSplitter. Start runs on the splitter's
 * DragStarted. For a qualifying drag it stores a PointerDrag on the splitter and notifies any
 * registered observers with true. The PointerDrag takes over preview mouse moves and queues at
 * most one CompositionTarget.Rendering callback at a time. That callback raises one DragDelta
 * measured from the grab point. Release applies the last position and flushes layout, and every
 * ending path goes through Stop, which unhooks all handlers and notifies observers with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SelveNex.Scrolling;

/// <summary>
/// Replaces Thumb's once-per-pointer-message drag with one render-frame delta,
/// so many uneven motion samples inside a frame cost one Grid arrange. The
/// scope (stopped at release, cancel, lost focus, and unload) keeps the
/// Rendering subscription from ever leaking.
/// </summary>
public static class FramePacedGridSplitter
{
    /// <summary>
    /// Setting true subscribes Start to DragStarted; setting false unsubscribes it and stops any
    /// drag in progress.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(FramePacedGridSplitter),
            new PropertyMetadata(false, EnabledChanged));

    /// <summary>
    /// Holds the active PointerDrag per splitter; only Start writes it and only that drag's own
    /// Stop clears it.
    /// </summary>
    private static readonly DependencyProperty DragProperty =
        DependencyProperty.RegisterAttached(
            "Drag", typeof(PointerDrag), typeof(FramePacedGridSplitter));

    /// <summary>
    /// Multicast delegate called with true when a paced drag begins and false when it ends.
    /// </summary>
    private static readonly DependencyProperty ObserverProperty =
        DependencyProperty.RegisterAttached(
            "Observer", typeof(Action<bool>), typeof(FramePacedGridSplitter));

    public static bool GetEnabled(DependencyObject element) =>
        (bool)element.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject element, bool value) =>
        element.SetValue(EnabledProperty, value);

    internal static PointerDrag? Current(GridSplitter splitter) =>
        (PointerDrag?)splitter.GetValue(DragProperty);

    /// <summary>
    /// Delegate.Combine appends, so registering the same observer twice makes it run twice per
    /// notification.
    /// </summary>
    internal static void AddObserver(GridSplitter splitter, Action<bool> observer) =>
        splitter.SetValue(
            ObserverProperty,
            (Action<bool>?)Delegate.Combine(
                (Action<bool>?)splitter.GetValue(ObserverProperty), observer));

    private static void EnabledChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        // On any other element the value is stored but has no effect.
        if (owner is not GridSplitter splitter)
        {
            return;
        }
        if ((bool)args.NewValue)
        {
            splitter.DragStarted += Start;
        }
        else
        {
            splitter.DragStarted -= Start;
            Current(splitter)?.Stop();
        }
    }

    private static void Start(object sender, DragStartedEventArgs args)
    {
        var splitter = (GridSplitter)sender;
        // Drags raised by a child, preview-mode splitters and splitters not directly inside a Grid
        // are left to the Thumb's own per-message drag.
        if (!ReferenceEquals(args.OriginalSource, splitter) || splitter.ShowsPreview ||
            splitter.Parent is not Grid grid)
        {
            return;
        }

        // Stopping the previous drag first removes its handlers and Rendering subscription and
        // sends its false before the new drag is stored.
        Current(splitter)?.Stop();
        var observer = (Action<bool>?)splitter.GetValue(ObserverProperty);
        splitter.SetValue(
            DragProperty, new PointerDrag(splitter, grid, new Point(args.HorizontalOffset, args.VerticalOffset), observer));

        // Runs after the drag is stored, so Current already returns it inside the observer.
        observer?.Invoke(true);
    }

    internal sealed class PointerDrag
    {
        private readonly GridSplitter _splitter;
        private readonly Grid _grid;
        /// <summary>
        /// Pointer position inside the splitter at the moment the drag started; every later delta
        /// is measured from it.
        /// </summary>
        private readonly Point _grip;
        private readonly Action<bool>? _observer;
        /// <summary>
        /// True while subscribed to Rendering; keeps the subscription to one at a time.
        /// </summary>
        private bool _queued;
        /// <summary>
        /// Time of the last applied frame, so a repeated Rendering call with the same RenderingTime
        /// does nothing.
        /// </summary>
        private TimeSpan? _lastFrame;

        internal PointerDrag(GridSplitter splitter, Grid grid, Point grip, Action<bool>? observer)
        {
            _splitter = splitter;
            _grid = grid;
            _grip = grip;
            _observer = observer;

            // Preview events let this drag act before the Thumb's own bubbling handlers.
            splitter.PreviewMouseMove += MouseMoved;
            splitter.PreviewMouseLeftButtonUp += Released;
            splitter.DragCompleted += Completed;
            splitter.PreviewKeyDown += KeyDown;
            splitter.LostKeyboardFocus += LostFocus;
            splitter.Unloaded += Unloaded;
        }

        private void MouseMoved(object sender, MouseEventArgs args)
        {
            if (!_splitter.IsMouseCaptured || !_splitter.IsDragging || args.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            // Handling the move keeps the Thumb from raising its own per-message DragDelta; the
            // single delta comes from the next frame instead.
            args.Handled = true;
            RequestFrame();
        }

        internal void RequestFrame()
        {
            // Any number of moves within one frame collapse into this one subscription.
            if (_queued)
            {
                return;
            }
            _queued = true;
            CompositionTarget.Rendering += Rendering;
        }

        private void Rendering(object? sender, EventArgs args)
        {
            if (args is RenderingEventArgs rendering)
            {
                // The pointer is read at render time, so the frame uses the latest position rather
                // than any single queued move.
                ApplyFrame(rendering.RenderingTime, Mouse.GetPosition(_splitter));
            }
        }

        internal void ApplyFrame(TimeSpan time, Point pointerInSplitter)
        {
            // Also ignores a call arriving after ClearFrame or Stop removed the request.
            if (!_queued || time == _lastFrame)
            {
                return;
            }
            _lastFrame = time;
            // Unsubscribing before the delta is raised lets moves during the resulting arrange
            // queue the next frame.
            ClearFrame();
            ApplyPosition(pointerInSplitter);
        }

        private void ApplyPosition(Point pointerInSplitter)
        {
            // Example: grip (3, 40), pointer now (3, 65), giving a delta of (0, 25); a zero delta
            // raises nothing and costs no arrange.
            var current = pointerInSplitter - _grip;
            if (current.X != 0 || current.Y != 0)
            {
                // Raised as Thumb.DragDeltaEvent so the splitter's existing delta handling does
                // the resize.
                _splitter.RaiseEvent(new DragDeltaEventArgs(current.X, current.Y)
                {
                    RoutedEvent = Thumb.DragDeltaEvent
                });
            }
        }

        private void Released(object sender, MouseButtonEventArgs args)
        {
            if (_splitter.IsDragging && _splitter.IsMouseCaptured)
            {
                Finish(args.GetPosition(_splitter));
            }
        }

        /// <summary>
        /// Drops any pending frame and applies the release position at once. Layout is flushed only
        /// when the Grid is still invalid. Stop in finally runs even if the delta or layout throws.
        /// </summary>
        internal void Finish(Point pointerInSplitter)
        {
            ClearFrame();
            try
            {
                ApplyPosition(pointerInSplitter);
                if (!_grid.IsArrangeValid || !_grid.IsMeasureValid)
                {
                    _grid.UpdateLayout();
                }
            }
            finally
            {
                Stop();
            }
        }

        /// <summary>
        /// Covers drags that end by any route other than the button-up handled above.
        /// </summary>
        private void Completed(object? sender, DragCompletedEventArgs args) => Stop();

        private void LostFocus(object sender, KeyboardFocusChangedEventArgs args) => Stop();

        private void Unloaded(object sender, RoutedEventArgs args) => Stop();

        private void KeyDown(object sender, KeyEventArgs args)
        {
            // The key is not marked handled, so the Thumb still receives Escape.
            if (args.Key == Key.Escape)
            {
                Stop();
            }
        }

        private void ClearFrame()
        {
            if (!_queued)
            {
                return;
            }
            CompositionTarget.Rendering -= Rendering;
            _queued = false;
        }

        /// <summary>
        /// Safe to call more than once: ClearFrame is guarded and removing absent handlers does
        /// nothing.
        /// </summary>
        internal void Stop()
        {
            ClearFrame();
            _splitter.PreviewMouseMove -= MouseMoved;
            _splitter.PreviewMouseLeftButtonUp -= Released;
            _splitter.DragCompleted -= Completed;
            _splitter.PreviewKeyDown -= KeyDown;
            _splitter.LostKeyboardFocus -= LostFocus;
            _splitter.Unloaded -= Unloaded;

            // Handlers are always removed, but only the drag still stored on the splitter clears
            // it and sends false, so a stale drag cannot end a newer one.
            if (!ReferenceEquals(Current(_splitter), this))
            {
                return;
            }

            _splitter.ClearValue(DragProperty);
            _observer?.Invoke(false);
        }
    }
}

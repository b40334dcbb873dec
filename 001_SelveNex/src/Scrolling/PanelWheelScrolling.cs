/*
 * Adds eased, target-based vertical wheel and thumb-drag scrolling to any ScrollViewer that has
 * the attached Enabled property set to true. Wheel drives a per-viewer PanelMotion, which feeds
 * deltas to PixelWheelMotion and samples it once per CompositionTarget.Rendering frame. StartThumb
 * creates a PanelThumbDrag, which takes over ScrollToVerticalOffsetCommand during a thumb drag and
 * eases toward the requested offset. Both helpers are stored in private attached properties on the
 * viewer. Both unhook themselves on key, mouse-down or touch input, on Unloaded, or when the
 * viewer stops being visible. ResizeViewport, ScrollbarSeekMotion and ScrollFrameClock are
 * standalone helpers for layout holding, spring-style seeking and monotonic frame timing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SelveNex.Scrolling;

/// <summary>
/// Tween target-based wheel input used by panel scroll viewers.
/// </summary>
public static class PanelWheelScrolling
{
    /// <summary>
    /// Compared against the value returned by MessageTableScrollController.InputDeviceType: tablet
    /// and touch wheel input is ignored, and PrecisionTouchPad input is treated as direct,
    /// unanimated movement.
    /// </summary>
    private const uint TabletHardwareDeviceType = 4;
    private const uint TouchHardwareDeviceType = 8;
    private const uint PrecisionTouchPad = 16;
    private const int WHEEL_DELTA = 120;

    /// <summary>Identifies panel viewers converted by the shared controller.</summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PanelWheelScrolling), new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Holds the PanelMotion created lazily by Wheel, so repeated notches on the same viewer share
    /// one target and one frame subscription.
    /// </summary>
    private static readonly DependencyProperty MotionProperty =
        DependencyProperty.RegisterAttached("Motion", typeof(PanelMotion), typeof(PanelWheelScrolling), new PropertyMetadata());

    /// <summary>The pixel distance represented by one standard wheel line.</summary>
    public static readonly DependencyProperty PixelsPerWheelLineProperty =
        DependencyProperty.RegisterAttached("PixelsPerWheelLine", typeof(double), typeof(PanelWheelScrolling), new PropertyMetadata(16.0),
            value => value is double pixels && double.IsFinite(pixels) && pixels > 0);

    /// <summary>
    /// Set only while a PanelThumbDrag is live; PanelThumbDrag.Stop clears it, so its presence
    /// means handlers are still attached.
    /// </summary>
    private static readonly DependencyProperty ThumbDragProperty =
        DependencyProperty.RegisterAttached("ThumbDrag", typeof(PanelThumbDrag), typeof(PanelWheelScrolling));

    /// <summary>
    /// Follows a vertical thumb drag smoothly: offset commands raised while dragging are handled
    /// here and replayed through per-frame interpolation instead of jumping.
    /// </summary>
    private sealed class PanelThumbDrag
    {
        private readonly ScrollViewer _viewer;
        private readonly Track _track;
        private readonly Thumb _thumb;
        private readonly ThumbDragInterpolation _follow = new();
        private bool _rendering;
        /// <summary>
        /// Latest clamped offset requested by the drag; null until the first command arrives, and
        /// Frame stops the drag if it is still null.
        /// </summary>
        private double? _target;
        /// <summary>
        /// Offset last written by Frame; it is the interpolation's current position, reseeded from
        /// the viewer whenever frames restart.
        /// </summary>
        private double _requested;
        private long _lastFrame;

        /// <summary>
        /// Subscribes to everything it needs at construction; Stop must run to remove these
        /// handlers, otherwise the viewer keeps references to this instance.
        /// </summary>
        internal PanelThumbDrag(ScrollViewer viewer, Track track, Thumb thumb)
        {
            _viewer = viewer;
            _track = track;
            _thumb = thumb;
            _requested = viewer.VerticalOffset;
            CommandManager.AddPreviewExecutedHandler(viewer, Command);
            thumb.DragCompleted += Released;
            viewer.Unloaded += Unloaded;
            viewer.PreviewKeyDown += Interrupt;
            viewer.PreviewMouseDown += Interrupt;
            viewer.PreviewTouchDown += Interrupt;
            viewer.PreviewMouseWheel += Interrupt;
        }

        /// <summary>
        /// Only intercepts ScrollToVerticalOffsetCommand whose original source is this viewer, with
        /// a finite parameter, while the thumb is still dragging; anything else passes through
        /// untouched.
        /// </summary>
        private void Command(object? sender, ExecutedRoutedEventArgs args)
        {
            if (!ReferenceEquals(args.OriginalSource, _viewer) || !ReferenceEquals(args.Command, ScrollBar.ScrollToVerticalOffsetCommand)
                || args.Parameter is not double value || !double.IsFinite(value) || !_thumb.IsDragging)
            {
                return;
            }

            // With client-area animation turned off, the drag is abandoned and the command is left
            // unhandled, so the viewer scrolls immediately as normal.
            if (!SystemParameters.ClientAreaAnimation)
            {
                Stop();
                return;
            }

            // Marking the command handled suppresses the immediate jump. If frames are already
            // running, only the destination changes and the motion continues from where it is.
            _target = Math.Clamp(value, 0, _viewer.ScrollableHeight);
            args.Handled = true;
            if (_rendering)
            {
                return;
            }

            // Reseeds from the real offset so a restart after the interpolation settled does not
            // begin from a stale position.
            _requested = _viewer.VerticalOffset;
            _lastFrame = System.Diagnostics.Stopwatch.GetTimestamp();
            CompositionTarget.Rendering += Frame;
            _rendering = true;
        }

        /// <summary>
        /// Each frame advances _requested toward the target using the real elapsed seconds, then
        /// applies it to the viewer.
        /// </summary>
        private void Frame(object? sender, EventArgs args)
        {
            if (!_viewer.IsVisible || _target is not double target)
            {
                Stop();
                return;
            }

            long frame = System.Diagnostics.Stopwatch.GetTimestamp();
            double seconds = System.Diagnostics.Stopwatch.GetElapsedTime(_lastFrame, frame).TotalSeconds;
            _lastFrame = frame;
            double maximum = _viewer.ScrollableHeight;
            // Thumb travel in pixels; maximum divided by travel converts thumb pixels into content
            // pixels, e.g. 900 scrollable over 300 travel gives 3.
            double travel = _track.ActualHeight - _thumb.ActualHeight;
            if (travel <= 0 || maximum <= 0)
            {
                Stop();
                return;
            }

            _requested = _follow.Advance(_requested, target, maximum, maximum / travel, seconds, false);
            _viewer.ScrollToVerticalOffset(_requested);
            // Once the interpolation settles, only the frame hook is dropped; the command handler
            // stays, so the next drag command restarts frames.
            if (!_follow.IsActive)
            {
                StopFrames();
            }
        }
        /// <summary>
        /// A completed, non-canceled drag lands exactly on the last target, even if the easing had
        /// not reached it yet.
        /// </summary>
        private void Released(object? sender, DragCompletedEventArgs args)
        {
            if (!args.Canceled && _target is double target)
            {
                _viewer.ScrollToVerticalOffset(Math.Clamp(target, 0, _viewer.ScrollableHeight));
            }

            Stop();
        }
        private void Interrupt(object? sender, InputEventArgs args) => Stop();
        private void Unloaded(object? sender, RoutedEventArgs args) => Stop();
        private void StopFrames()
        {
            if (_rendering)
            {
                CompositionTarget.Rendering -= Frame;
            }

            _rendering = false;
        }

        /// <summary>
        /// Detaches every handler added in the constructor, then clears ThumbDragProperty so
        /// StartThumb and OnEnabledChanged no longer find this instance.
        /// </summary>
        internal void Stop()
        {
            StopFrames();
            CommandManager.RemovePreviewExecutedHandler(_viewer, Command);
            _thumb.DragCompleted -= Released;
            _viewer.Unloaded -= Unloaded;
            _viewer.PreviewKeyDown -= Interrupt;
            _viewer.PreviewMouseDown -= Interrupt;
            _viewer.PreviewTouchDown -= Interrupt;
            _viewer.PreviewMouseWheel -= Interrupt;
            _viewer.ClearValue(ThumbDragProperty);
        }
    }

    /// <summary>
    /// Per-viewer bridge between wheel events and PixelWheelMotion; it subscribes to rendering only
    /// while there is motion or a pending direct offset.
    /// </summary>
    internal sealed class PanelMotion
    {
        private readonly ScrollViewer _viewer;
        private readonly PixelWheelMotion _motion;
        private bool _subscribed;
        /// <summary>
        /// Offset accumulated from direct (touchpad or fractional-delta) input and waiting for the
        /// next frame, so several events in one frame add up before a single scroll.
        /// </summary>
        private double? _directOffset;

        public PanelMotion(ScrollViewer viewer)
        {
            _viewer = viewer;
            _motion = new PixelWheelMotion();
        }

        private static TimeSpan Now => System.Diagnostics.Stopwatch.GetElapsedTime(0L);

        /// <summary>
        /// Returns true when the wheel event should be marked handled. A lines value of zero
        /// disables wheel scrolling, so any motion is stopped and the event is left unhandled.
        /// </summary>
        internal bool Move(double delta, bool direct, bool animate, int lines)
        {
            if (lines == 0)
            {
                Stop();
                return false;
            }

            // Direct input builds on the pending direct offset instead of the viewer's offset,
            // which may not yet reflect earlier events in the same frame.
            double actual = direct ? _directOffset ?? _viewer.VerticalOffset : _viewer.VerticalOffset;
            // The notch distance is the per-line pixels times the system line count, capped at 84.
            // With 16 pixels and 3 lines this gives 48; with 10 lines it gives 84. A page setting
            // (-1) counts as one line here.
            double rowHeight = Math.Min(GetPixelsPerWheelLine(_viewer) * Math.Max(1, lines), 84);
            bool changed = _motion.Queue(delta, actual, _viewer.ScrollableHeight,
                _viewer.ViewportHeight, rowHeight, lines > 0 ? 1 : lines, Now, animate && !direct);
            if (!changed)
            {
                // A direct move that produced no change, for example at an edge, still counts as
                // handled while an earlier pending direct offset has not been applied yet.
                if (direct && _directOffset is double offset && offset != _viewer.VerticalOffset)
                {
                    return true;
                }

                Stop();
                return false;
            }

            // Without client-area animation, the target is applied at once and no frame
            // subscription is kept.
            if (!animate)
            {
                _viewer.ScrollToVerticalOffset(_motion.Target);
                Stop();
                return true;
            }

            // Direct moves skip the easing: Queue ran with animate false, and the stored target is
            // simply applied on the next frame.
            _directOffset = direct ? _motion.Target : null;
            if (!_subscribed)
            {
                _subscribed = true;
                CompositionTarget.Rendering += Frame;
                _viewer.Unloaded += Unloaded;
                _viewer.PreviewKeyDown += Interrupt;
                _viewer.PreviewMouseDown += Interrupt;
                _viewer.PreviewTouchDown += Interrupt;
            }

            return true;
        }

        /// <summary>
        /// Stops if the viewer is hidden or animation was switched off mid-motion, leaving the
        /// viewer where it currently is.
        /// </summary>
        private void Frame(object? sender, EventArgs args)
        {
            if (!_viewer.IsVisible || !SystemParameters.ClientAreaAnimation)
            {
                Stop();
                return;
            }

            if (_directOffset is double direct)
            {
                _viewer.ScrollToVerticalOffset(direct);
                Stop();
                return;
            }

            // Passes the current Generation, so the sample is accepted whenever the motion is
            // still active and the timestamp has moved forward.
            if (_motion.TrySample(Now, _motion.Generation, _viewer.VerticalOffset,
                _viewer.ScrollableHeight, _viewer.ViewportHeight, out double offset))
            {
                _viewer.ScrollToVerticalOffset(offset);
            }

            // Only the subscription is dropped here, leaving Target intact, so a same-direction
            // notch that arrives right at the endpoint still builds on it.
            if (!_motion.IsActive)
            {
                Unsubscribe();
            }
        }
        private void Interrupt(object? sender, InputEventArgs args) => Stop();
        private void Unloaded(object? sender, RoutedEventArgs args) => Stop();
        /// <summary>
        /// Cancels to the viewer's present offset, so the next notch starts from what is on screen,
        /// not from an unreached target.
        /// </summary>
        internal void Stop()
        {
            _directOffset = null;
            _motion.Cancel(_viewer.VerticalOffset);
            Unsubscribe();
        }
        private void Unsubscribe()
        {
            if (!_subscribed)
            {
                return;
            }

            _subscribed = false;
            CompositionTarget.Rendering -= Frame;
            _viewer.Unloaded -= Unloaded;
            _viewer.PreviewKeyDown -= Interrupt;
            _viewer.PreviewMouseDown -= Interrupt;
            _viewer.PreviewTouchDown -= Interrupt;
        }
    }

    /// <summary>Enables or disables shared wheel behaviour for one panel viewer.</summary>
    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    /// <summary>Gets whether the shared controller owns the viewer.</summary>
    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    /// <summary>Sets the runtime-configurable pixel distance for one notch.</summary>
    public static void SetPixelsPerWheelLine(DependencyObject element, double value) => element.SetValue(PixelsPerWheelLineProperty, value);

    /// <summary>Gets the runtime wheel line distance.</summary>
    public static double GetPixelsPerWheelLine(DependencyObject element) => (double)element.GetValue(PixelsPerWheelLineProperty);

    /// <summary>
    /// Non-ScrollViewer elements are ignored. Because the handler runs only on a value change,
    /// enabling twice does not subscribe twice. Disabling also ends any running motion or drag.
    /// </summary>
    private static void OnEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs change)
    {
        if (element is not ScrollViewer viewer)
        {
            return;
        }

        if ((bool)change.NewValue)
        {
            viewer.PreviewMouseWheel += Wheel;
            // handledEventsToo lets StartThumb see drag starts that another handler already marked
            // handled.
            viewer.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(StartThumb), handledEventsToo: true);
            return;
        }

        viewer.PreviewMouseWheel -= Wheel;
        viewer.RemoveHandler(Thumb.DragStartedEvent, new DragStartedEventHandler(StartThumb));
        (viewer.GetValue(MotionProperty) as PanelMotion)?.Stop();
        (viewer.GetValue(ThumbDragProperty) as PanelThumbDrag)?.Stop();
    }

    /// <summary>
    /// All distances here are pixels, so this gates on pixel offsets: either content scrolling is
    /// off, or the owner is a virtualising TreeView, ListBox or DataGrid with pixel scroll units.
    /// </summary>
    private static bool HasPixelOffsets(ScrollViewer viewer) => viewer.CanContentScroll == false
        || (viewer.TemplatedParent is ItemsControl owner && (owner is TreeView or ListBox or DataGrid)
            && VirtualizingPanel.GetScrollUnit(owner) == ScrollUnit.Pixel
            && VirtualizingPanel.GetIsVirtualizing(owner));

    /// <summary>
    /// Takes over a thumb drag only for pixel-offset viewers with animation on and deferred
    /// scrolling off, excluding those templated by text boxes and combo boxes.
    /// </summary>
    private static void StartThumb(object sender, DragStartedEventArgs args)
    {
        var viewer = (ScrollViewer)sender;
        if (!SystemParameters.ClientAreaAnimation || viewer.IsDeferredScrollingEnabled || !HasPixelOffsets(viewer)
            || viewer.TemplatedParent is TextBoxBase or ComboBox)
        {
            return;
        }

        if (args.OriginalSource is not Thumb thumb) return;
        // A viewer may contain nested scrollbars; only this viewer's direct bar is eligible.
        ScrollBar? bar = null;
        // Walks up from the thumb to the first ScrollViewer, remembering the outermost ScrollBar
        // on the way. If that viewer is a different, nested one, the drag is not ours.
        for (DependencyObject? current = Parent(thumb); current is not null; current = Parent(current))
        {
            if (current is ScrollBar candidate)
            {
                bar = candidate;
            }
            if (current is ScrollViewer candidateViewer)
            {
                if (!ReferenceEquals(candidateViewer, viewer)) return;
                break;
            }
        }
        // The bar must be vertical, templated by this viewer, and own this exact thumb; a DataGrid
        // whose wheel is owned by MessageTableScrollController is left alone.
        if (bar is null || bar.Orientation != Orientation.Vertical || bar.Track is not { Thumb: { } barThumb } track
            || !ReferenceEquals(barThumb, thumb) || !ReferenceEquals(bar.TemplatedParent, viewer)
            || viewer.TemplatedParent is DataGrid owner && MessageTableScrollController.OwnsWheel(owner))
        {
            return;
        }

        (viewer.GetValue(MotionProperty) as PanelMotion)?.Stop();
        (viewer.GetValue(ThumbDragProperty) as PanelThumbDrag)?.Stop();
        // Any earlier wheel motion or drag was stopped above, so only one helper drives the offset
        // at a time.
        viewer.SetValue(ThumbDragProperty, new PanelThumbDrag(viewer, track, thumb));
    }

    /// <summary>
    /// Leaves the event alone when already handled, when modifier keys are held, for stylus input,
    /// when there is nothing to scroll, or when the vertical bar is disabled.
    /// </summary>
    private static void Wheel(object sender, MouseWheelEventArgs args)
    {
        var viewer = (ScrollViewer)sender;
        if (args.Handled || Keyboard.Modifiers != ModifierKeys.None || args.StylusDevice is not null
            || viewer.ScrollableHeight <= 0 || viewer.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
        {
            return;
        }

        bool owned = false;
        // Walks from the event source up through all ancestors. Editable text, password boxes,
        // combo boxes, scrollbars or an owning DataGrid anywhere on the path keep default
        // handling. A nested scrollable viewer below this one takes the wheel first.
        for (DependencyObject? current = args.OriginalSource as DependencyObject; current is not null; current = Parent(current))
        {
            if (current is DataGrid grid && MessageTableScrollController.OwnsWheel(grid)
                || current is TextBoxBase { IsReadOnly: false } or PasswordBox or ComboBox or ScrollBar)
            {
                return;
            }
            if (ReferenceEquals(current, viewer)) owned = true;
            else if (!owned && current is ScrollViewer nested && nested.ScrollableHeight > 0) return;
        }

        // owned stays false when the source is not inside this viewer, for example with
        // routed-event quirks, so such events are not consumed.
        if (!owned || viewer.TemplatedParent is TextBoxBase || !HasPixelOffsets(viewer))
        {
            return;
        }

        uint device = MessageTableScrollController.InputDeviceType();
        if (device is TabletHardwareDeviceType or TouchHardwareDeviceType)
        {
            return;
        }

        // The motion is created on the first wheel event and stored on the viewer, so later events
        // reuse its target and subscription.
        PanelMotion motion = (viewer.GetValue(MotionProperty) as PanelMotion)
            ?? new PanelMotion(viewer);
        viewer.SetValue(MotionProperty, motion);
        // A delta that is not a multiple of 120, or PrecisionTouchPad input, is direct. When Move
        // returns false, the event stays unhandled and default scrolling proceeds.
        args.Handled = motion.Move(args.Delta, device == PrecisionTouchPad
            || args.Delta % WHEEL_DELTA != 0, SystemParameters.ClientAreaAnimation,
            SystemParameters.WheelScrollLines);
    }

    /// <summary>
    /// Uses the visual parent for visuals and the logical parent otherwise, so walks can start from
    /// content elements such as text runs, which have no visual parent.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject node) => node is Visual or System.Windows.Media.Media3D.Visual3D
        ? VisualTreeHelper.GetParent(node)
        : node is FrameworkContentElement element ? element.Parent : LogicalTreeHelper.GetParent(node);
}

/// <summary>
/// Small cubic motion state for target-based wheel scrolling.
/// </summary>
public sealed class PixelWheelMotion
{
    private const double DefaultViewport = 500;
    private const double DefaultRowHeight = 38;
    private const double EndpointTolerance = .001;

    /// <summary>The smoothing window used for both increasing and reversed wheel motion.</summary>
    public static readonly TimeSpan SettleDuration = TimeSpan.FromMilliseconds(120);

    private double _start;
    private double _initialSlope;
    private int _direction;
    private bool _hasTarget;
    private TimeSpan _startedAt;
    private TimeSpan _lastSampleAt;

    /// <summary>The current target offset, clamped to valid scroll content.</summary>
    public double Target { get; private set; }

    /// <summary>True while <see cref="TrySample"/> can advance the current motion.</summary>
    public bool IsActive { get; private set; }

    /// <summary>Identifies the active motion for the caller's monotonic frame source.</summary>
    public long Generation { get; private set; }

    /// <summary>
    /// Adds deterministic wheel distance to the current target, or to the current offset
    /// when no motion is active. A direction reversal uses the same target-based rule.
    /// </summary>
    public bool Queue(double wheelDelta, double actual, double maximum, double viewport,
        double rowHeight, int linesPerNotch, TimeSpan now, bool animate = true)
    {
        // Non-finite or zero input changes nothing and leaves any running motion untouched.
        if (!double.IsFinite(wheelDelta) || wheelDelta == 0 || !double.IsFinite(actual) || !double.IsFinite(maximum))
        {
            return false;
        }

        maximum = Math.Max(0, maximum);
        actual = Math.Clamp(actual, 0, maximum);
        // Zero lines per notch means wheel scrolling is disabled, so the motion is cancelled at
        // the clamped offset.
        if (linesPerNotch == 0)
        {
            Cancel(actual);
            return false;
        }

        double pendingLimit = PendingLimit(viewport);
        double positiveRow = PositiveOrDefault(rowHeight, DefaultRowHeight);
        // -1 means one page per notch (the viewport height, or 500 if unknown); other non-positive
        // counts fall back to 3 rows.
        double lineDistance = linesPerNotch == -1
            ? PositiveOrDefault(viewport, DefaultViewport)
            : positiveRow * (linesPerNotch > 0 ? linesPerNotch : 3);
        lineDistance = Math.Min(lineDistance, double.MaxValue);
        // Positive wheel deltas scroll up, so the sign is flipped. For example, a delta of 120
        // with a 48-pixel line gives -48, and one notch can never exceed one viewport height.
        double requested = Math.Clamp(-wheelDelta / 120 * lineDistance, -pendingLimit, pendingLimit);
        int sign = Math.Sign(requested);
        // Notches in the same direction stack onto the existing target while moving or sitting at
        // it; a reversal or a stale target rebases on the actual offset.
        bool sameTarget = _hasTarget && sign == _direction
            && (IsActive || Math.Abs(actual - Target) <= EndpointTolerance);
        double baseline = sameTarget ? Target : actual;
        double proposed = Math.Clamp(Math.Clamp(baseline + requested, actual - pendingLimit, actual + pendingLimit), 0, maximum);
        // A continuing animation whose target did not move (for example, clamped at an edge) keeps
        // its timing instead of restarting.
        bool continuing = animate && IsActive && sameTarget;
        if (!continuing || Target != proposed)
        {
            double startActual = actual;
            double slope = 0;
            // Restarts the curve from the currently displayed position, with an initial slope
            // chosen so the velocity carries over without a jolt.
            if (continuing)
            {
                TimeSpan sampleAt = now < _lastSampleAt ? _lastSampleAt : now;
                double previousProgress = Progress(sampleAt);
                double oldDistance = Target - _start;
                startActual = Math.Clamp(Position(previousProgress), Math.Min(actual, proposed), Math.Max(actual, proposed));
                double proposedDistance = proposed - startActual;
                if (proposedDistance != 0)
                {
                    // Derivative of the easing curve at the previous progress. With progress 0.5
                    // and slope 0 it is 1.5; for 48 old pixels and 72 new pixels, the new slope is
                    // 48/72 × 1.5 = 1.
                    double derivative = 6 * previousProgress * (1 - previousProgress)
                        + _initialSlope * (1 - previousProgress) * (1 - 3 * previousProgress);
                    if (derivative > 0)
                    {
                        slope = Math.Clamp(oldDistance / proposedDistance * derivative, 0, 3);
                    }
                }
            }

            _start = startActual;
            _initialSlope = slope;
            // Time never goes backwards: a stale now is replaced by the last sample time when
            // continuing.
            _startedAt = _lastSampleAt = continuing && now < _lastSampleAt ? _lastSampleAt : now;
        }
        Target = proposed;
        _direction = sign;
        _hasTarget = true;
        // Every queue bumps Generation, so a caller holding an older generation has its samples
        // rejected by TrySample.
        Generation++;
        // Non-animated queues only move Target and never become active; callers apply Target
        // themselves.
        IsActive = animate && Target != actual;
        return Target != actual;
    }

    /// <summary>
    /// Samples the active motion using a caller-owned frame timestamp. The returned value
    /// is recalculated from the original anchor instead of using the previous sample.
    /// </summary>
    public bool TrySample(TimeSpan now, long generation, double actual, double maximum,
        double viewport, out double offset)
    {
        // The out value defaults to the clamped actual offset, so a false result still carries a
        // usable offset.
        offset = double.IsFinite(actual) ? Math.Max(0, actual) : 0;
        if (generation != Generation || !IsActive || now <= _lastSampleAt)
        {
            return false;
        }

        if (!double.IsFinite(actual) || !double.IsFinite(maximum))
        {
            Cancel(offset);
            return false;
        }

        maximum = Math.Max(0, maximum);
        actual = Math.Clamp(actual, 0, maximum);
        double pendingLimit = PendingLimit(viewport);
        // Content may have shrunk since queueing, so the target is pulled back within one viewport
        // of the actual offset and within range.
        Target = Math.Clamp(Math.Clamp(Target, actual - pendingLimit, actual + pendingLimit), 0, maximum);
        _start = Math.Clamp(_start, 0, maximum);
        _lastSampleAt = now;
        double progress = Progress(now);
        // At the end of the window, or when already at the target, the exact target is returned
        // and the motion goes inactive.
        if (progress >= 1 || Target == actual)
        {
            offset = Target;
            IsActive = false;
            return true;
        }

        // The eased position is kept between the actual offset and the target, so a frame never
        // scrolls past either.
        offset = Math.Clamp(Position(progress), Math.Min(actual, Target), Math.Max(actual, Target));
        return true;
    }

    /// <summary>
    /// Maps elapsed time onto 0–1 over SettleDuration; for example, 60 ms gives 0.5.
    /// </summary>
    private double Progress(TimeSpan now)
        => Math.Clamp((now - _startedAt).TotalMilliseconds / SettleDuration.TotalMilliseconds, 0, 1);

    /// <summary>
    /// Smoothstep plus a slope term that vanishes at both ends, so the curve starts at _start, ends
    /// at Target, and begins with derivative _initialSlope.
    /// </summary>
    private double Position(double progress)
    {
        double inverse = 1 - progress;
        double eased = progress * progress * (3 - 2 * progress) + _initialSlope * progress * inverse * inverse;
        return _start + (Target - _start) * eased;
    }

    /// <summary>Cancels the active motion and keeps the latest viewport anchor deterministic.</summary>
    public void Cancel(double actual = 0)
    {
        // Resets the anchor to the given offset, clamped at zero and with non-finite values
        // treated as 0. The next queue therefore rebases rather than stacking onto an old target.
        Target = double.IsFinite(actual) ? Math.Max(0, actual) : 0;
        _start = Target;
        _direction = 0;
        _hasTarget = IsActive = false;
        Generation++;
    }

    /// <summary>
    /// Viewport-proportional limit: one visible height.
    /// </summary>
    public static double PendingLimit(double viewport) => PositiveOrDefault(viewport, DefaultViewport);

    private static double PositiveOrDefault(double value, double fallback)
        => double.IsFinite(value) && value > 0 ? value : fallback;
}

/// <summary>
/// Fixed viewport for virtualised scrollers. Its layout can be held during partial
/// recycling without changing the child's normal WPF layout contract.
/// </summary>
internal sealed class ResizeViewport : Decorator
{
    /// <summary>
    /// Size captured by HoldLayout; while set, measure and arrange ignore the child's own desired
    /// size.
    /// </summary>
    private Size? _held;

    /// <summary>
    /// Captures the child's rendered size including its margin. A missing, hidden or zero-sized
    /// child leaves any earlier hold unchanged.
    /// </summary>
    internal void HoldLayout()
    {
        if (Child?.Visibility != Visibility.Visible || Child.RenderSize is { Width: <= 0 } or { Height: <= 0 })
        {
            return;
        }

        Size currentExtent = Child.RenderSize;
        if (Child is FrameworkElement element)
        {
            Thickness margin = element.Margin;
            currentExtent = new Size(currentExtent.Width + margin.Left + margin.Right,
                currentExtent.Height + margin.Top + margin.Bottom);
        }
        _held = currentExtent;
    }

    internal void ReleaseLayout()
    {
        if (_held is null)
        {
            return;
        }

        _held = null;
        InvalidateMeasure();
    }

    /// <summary>
    /// While held, reports the held size, limited by the available size, so changes inside the
    /// child do not resize this element.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (_held is not Size held)
        {
            return base.MeasureOverride(availableSize);
        }

        return new Size(Math.Min(availableSize.Width, held.Width), Math.Min(availableSize.Height, held.Height));
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (_held is not Size held)
        {
            return base.ArrangeOverride(arrangeSize);
        }

        // The child is arranged at the held size from the origin, regardless of the space offered.
        Child?.Arrange(new Rect(held));
        return arrangeSize;
    }
}

/// <summary>Converges toward a retargeted scrollbar destination over a fixed duration.</summary>
internal sealed class ScrollbarSeekMotion
{
    /// <summary>
    /// Velocity state of a critically damped spring, in offset units per second; it is reset
    /// whenever the direction flips.
    /// </summary>
    private double _velocity;
    private double _elapsed;
    private readonly double _duration;

    public ScrollbarSeekMotion(double durationSeconds = .12)
    {
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(durationSeconds));
        }
        _duration = durationSeconds;
    }
    internal double Position { get; private set; }
    internal double Target { get; private set; }
    internal bool IsActive { get; private set; }

    internal void Stop()
    {
        IsActive = false;
        _velocity = 0;
    }

    internal void Retarget(double actual, double target, double maximum)
    {
        if (!double.IsFinite(actual) || !double.IsFinite(target) || !double.IsFinite(maximum))
        {
            return;
        }

        maximum = Math.Max(0, maximum);
        target = Math.Clamp(target, 0, maximum);
        // Retargeting to practically the same point while active is ignored, so repeated identical
        // requests do not reset the elapsed time.
        if (IsActive && Math.Abs(target - Target) < .001 && Position <= maximum)
        {
            return;
        }

        Position = Math.Clamp(IsActive ? Position : actual, 0, maximum);
        // Momentum is kept only when it already points toward the new target; otherwise the spring
        // starts from rest.
        if (!IsActive || Math.Sign(_velocity) != Math.Sign(target - Position))
        {
            _velocity = 0;
        }

        Target = target;
        // Elapsed time restarts with each retarget, so the hard cap of twice the duration counts
        // from the latest request.
        _elapsed = 0;
        IsActive = Math.Abs(Target - Position) > .001;
    }

    /// <summary>
    /// Steps the spring by the given seconds and returns the new position. Invalid steps or an
    /// inactive motion return the position unchanged.
    /// </summary>
    internal double Advance(double seconds, double maximum)
    {
        if (!IsActive || seconds <= 0 || !double.IsFinite(seconds) || !double.IsFinite(maximum))
        {
            return Position;
        }

        maximum = Math.Max(0, maximum);
        Position = Math.Clamp(Position, 0, maximum);
        Target = Math.Clamp(Target, 0, maximum);
        _elapsed += seconds;
        // Hard stop after twice the duration, which is 0.24 s with the default .12, so the motion
        // always finishes.
        if (_elapsed >= _duration * 2)
        {
            Position = Target;
            Stop();
            return Position;
        }

        // Steps are capped at 50 ms so a long frame stall cannot jump the spring far in one
        // update.
        double delta = Math.Min(seconds, .05);
        // With the default .12 s duration, omega is about 83.3 per second.
        double omega = 10 / _duration;
        double distance = Position - Target;
        double scratch = _velocity + omega * distance;
        double decay = Math.Exp(-omega * delta);
        // Closed-form critically damped step: the new displacement is (distance + (velocity +
        // omega × distance) × dt) × e^(−omega × dt), and velocity decays the same way.
        double updated = Target + (distance + scratch * delta) * decay;
        _velocity = (_velocity - omega * scratch * delta) * decay;
        // Clamping between the old position and the target prevents overshoot.
        Position = Math.Clamp(updated, Math.Min(Position, Target), Math.Max(Position, Target));
        // Snaps to the target once it is within 0.1 and velocity is under 2 per second, avoiding a
        // long tail of sub-pixel steps.
        if (Position == Target || Math.Abs(Target - Position) < .1 && Math.Abs(_velocity) < 2
            || _elapsed >= _duration * 2)
        {
            Position = Target;
            Stop();
        }
        return Position;
    }
}

/// <summary>
/// Carries an accepted timer timestamp forward. Frame regressions are ignored and observed time cannot regress.
/// </summary>
internal sealed class ScrollFrameClock
{
    /// <summary>
    /// Anchors pairing the first accepted frame time with the observed time at that moment; Reset
    /// clears them so the next frame re-anchors.
    /// </summary>
    private TimeSpan? _firstFrame;
    private TimeSpan? _firstObserved;
    private TimeSpan? _lastFrame;
    internal void Reset() => _lastFrame = _firstObserved = _firstFrame = null;

    /// <summary>
    /// Returns time advanced by frame deltas from the first anchor. Frames not later than the last
    /// one are rejected, and now is set to the observed value.
    /// </summary>
    internal bool TrySample(TimeSpan frame, TimeSpan observed, out TimeSpan now)
    {
        now = observed;
        if (_lastFrame is TimeSpan last && frame <= last)
        {
            return false;
        }

        TimeSpan firstFrame = _firstFrame ?? (_firstFrame = frame).Value;
        TimeSpan firstObserved = _firstObserved ?? (_firstObserved = observed).Value;
        _lastFrame = frame;
        // For example, if the first frame is 10.000 s at observed 100.000 s, a frame at 10.016 s
        // yields 100.016 s.
        now = firstObserved + (frame - firstFrame);
        return true;
    }
}

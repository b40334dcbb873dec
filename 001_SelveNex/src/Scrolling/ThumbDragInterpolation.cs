/*
 * Smooths the content offset during a scrollbar-thumb drag. Each frame, the caller passes the
 * current offset and target, and the returned value lags the target by an amount that shrinks over
 * a short time budget. The only state kept is the last target and the remaining budget; unusable
 * inputs reset both.
 */
using System;

namespace SelveNex.Scrolling;

/// <summary>Time-bounded continuous-content catch-up for scrollbar dragging.</summary>
internal sealed class ThumbDragInterpolation
{
    private const double FollowSeconds = 0.032;
    private const double ReleaseSeconds = 0.016;
    private const double MaxLagInPointerDips = 2;
    private double? _target;
    private double _remainingSeconds;

    internal bool IsActive => _remainingSeconds > 0;

    internal void Reset()
    {
        _target = null;
        _remainingSeconds = 0;
    }

    internal double Advance(
        double actual,
        double target,
        double maximum,
        double contentPerPointerDip,
        double elapsedSeconds,
        bool released = false)
    {
        if (!double.IsFinite(maximum) || maximum <= 0)
        {
            Reset();
            return 0;
        }

        actual = double.IsFinite(actual) ? Math.Clamp(actual, 0, maximum) : 0;
        if (!double.IsFinite(target))
        {
            Reset();
            return actual;
        }

        target = Math.Clamp(target, 0, maximum);
        if (!double.IsFinite(contentPerPointerDip) || contentPerPointerDip <= 0)
        {
            Reset();
            return target;
        }

        if (!double.IsFinite(elapsedSeconds) || elapsedSeconds <= 0)
        {
            // Zero or non-finite elapsed time keeps the state and returns the clamped current
            // offset.
            return actual;
        }

        if (_target != target)
        {
            // A new target sets the budget from how far it moved, measured in pointer dips. Up to
            // 2 dips gives the full 32 ms, 3 dips gives 16 ms, and 4 or more gives 0, so large
            // jumps snap.
            var travelInPointerDips = Math.Abs(target - (_target ?? actual)) / contentPerPointerDip;
            _remainingSeconds = FollowSeconds
                * Math.Clamp((MaxLagInPointerDips * 2 - travelInPointerDips) / MaxLagInPointerDips, 0.0, 1.0);
            _target = target;
        }

        if (released)
        {
            // Releasing the thumb caps the remaining catch-up at 16 ms.
            _remainingSeconds = Math.Min(_remainingSeconds, ReleaseSeconds);
        }

        if (actual == target || elapsedSeconds >= _remainingSeconds)
        {
            _remainingSeconds = 0;
            return target;
        }

        var difference = target - actual;
        var maximumLag = MaxLagInPointerDips * contentPerPointerDip;
        // The lag scales with the share of budget left and is capped at 2 pointer dips of content.
        // For example, a difference of 10 with 8 of 32 ms elapsed gives 7.5. With
        // contentPerPointerDip 3, that is clamped to 6, and target minus 6 is returned.
        var lag = Math.Clamp(
            difference * (1 - elapsedSeconds / _remainingSeconds),
            -maximumLag,
            maximumLag);
        _remainingSeconds -= elapsedSeconds;
        return target - lag;
    }
}

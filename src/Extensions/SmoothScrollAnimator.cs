/*
 * Moves one ScrollViewer toward a target offset over about DurationMilliseconds, taking an eased
 * step on each CompositionTarget.Rendering frame. The axis comes from the PanelStream: when
 * IsVerticalCaption is set it scrolls horizontally, otherwise vertically. While frames run, the
 * PanelStream's isAnimatingScroll is set. ScrollTo starts, retargets or snaps. If the viewer is
 * not loaded or has no viewport, the target is parked and retried from Loaded or LayoutUpdated
 * through a Background dispatcher call.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
// ReSharper disable CompareOfFloatsByEqualityOperator

namespace ZalreLia.Extensions;

public sealed class SmoothScrollAnimator : IDisposable
{
    private readonly ScrollViewer _sv;
    private readonly PanelStream _ps;
    private readonly Dispatcher _dispatcher;
    private readonly Stopwatch _sw = new();

    private bool _running;
    private bool _disposed;

    private double _from;
    private double _to;
    /// <summary>
    /// NaN means nothing has been written since the run started, so the first ApplyOffset always
    /// scrolls.
    /// </summary>
    private double _lastAppliedOffset = double.NaN;
    /// <summary>
    /// Zero marks the first frame of a run, which the frame-rate limit never skips.
    /// </summary>
    private long _lastRenderMs;

    private DispatcherOperation _pendingRetry;
    private double? _retryTarget;

    public bool IsRunning => _running;
    public double DurationMilliseconds { get; set; } = 240;
    public int MaxFps { get; set; } = 30;
    public double MinOffsetDelta { get; set; } = 0.25;
    public double SnapThreshold { get; set; } = 0.75;
    public bool RetargetFromCurrentOffset { get; set; } = true;
    public Func<double, double> Easing { get; set; } = EaseInOutCubic;

    private bool IsHorizontal => _ps.IsVerticalCaption;

    private double CurrentOffset => IsHorizontal ? _sv.HorizontalOffset : _sv.VerticalOffset;
    private double ScrollableExtent => IsHorizontal ? _sv.ScrollableWidth : _sv.ScrollableHeight;

    public SmoothScrollAnimator(ScrollViewer viewer, PanelStream ps)
    {
        _sv = viewer ?? throw new ArgumentNullException(nameof(viewer));
        _ps = ps ?? throw new ArgumentNullException(nameof(ps));
        _dispatcher = _sv.Dispatcher;

        _sv.Unloaded += OnUnloaded;
        _sv.IsVisibleChanged += OnIsVisibleChanged;
    }

    public void ScrollTo(double newTo)
    {
        if (_disposed)
        {
            return;
        }

        if (_sv is null)
        {
            return;
        }

        // A loaded but hidden viewer is stopped without keeping the target. A viewer that is not
        // loaded yet, or has an empty viewport, keeps the target for a retry.
        if (_sv.IsLoaded && !_sv.IsVisible)
        {
            StopInternal(false);
            return;
        }

        if (!IsLayoutReady())
        {
            StopInternal(false);
            // ScheduleRetry must come after StopInternal, because StopInternal cancels any retry
            // and would remove the one just armed.
            ScheduleRetry(newTo);
            return;
        }

        CancelRetry();
        newTo = ClampToScrollable(newTo);

        var current = CurrentOffset;

        // Small moves skip animation. With SnapThreshold 0.75, going from 100 to 100.5 jumps
        // straight there after the PanelStream's auto-scroll toggle is suppressed for 150 ms.
        if (Math.Abs(newTo - current) <= SnapThreshold)
        {
            _ps.SuppressAutoScrollToggle(TimeSpan.FromMilliseconds(150));
            StopInternal(false);
            ApplyOffset(newTo);
            return;
        }

        if (!_running)
        {
            _from = current;
            _to = newTo;
            StartInternal();
            return;
        }

        // Retargeting from the current offset restarts the clock, so the new leg takes the full
        // duration. Otherwise only the end moves at the same elapsed time: going from 0 toward 100
        // at the halfway point (50) and switching to 200 lands the next frame near 100.
        if (RetargetFromCurrentOffset)
        {
            _from = current;
            _to = newTo;
            _lastRenderMs = 0;
            _sw.Restart();
        }
        else
        {
            _to = newTo;
        }
    }

    public void Stop()
    {
        StopInternal(false);
    }

    public void StopAndSnapToTarget()
    {
        StopInternal(true);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        StopInternal(false);
        _sv.Unloaded -= OnUnloaded;
        _sv.IsVisibleChanged -= OnIsVisibleChanged;
        CancelRetry();
    }

    private void StartInternal()
    {
        CancelRetry();

        _running = true;
        _ps.isAnimatingScroll = true;
        _lastAppliedOffset = double.NaN;
        _lastRenderMs = 0;

        _sw.Restart();
        CompositionTarget.Rendering += OnRendering;
    }

    private void StopInternal(bool setFinal)
    {
        CancelRetry();

        if (!_running)
        {
            _ps.isAnimatingScroll = false;
            return;
        }

        CompositionTarget.Rendering -= OnRendering;
        _running = false;

        // The final offset is written only when layout can take it; either way the PanelStream
        // flag is cleared.
        if (setFinal && IsLayoutReady())
        {
            ApplyOffset(ClampToScrollable(_to));
        }

        _ps.isAnimatingScroll = false;
        _sw.Stop();
    }

    private void OnRendering(object sender, EventArgs e)
    {
        if (_disposed || _sv is null)
        {
            StopInternal(false);
            return;
        }

        if (!IsLayoutReady())
        {
            var target = _to;
            StopInternal(false);
            ScheduleRetry(target);
            return;
        }

        var elapsedMs = _sw.ElapsedMilliseconds;
        // With MaxFps 30 the minimum gap is about 33.3 ms, so rendering events arriving sooner are
        // ignored. A MaxFps below 1 counts as 1.
        var minFrameInterval = 1000.0 / Math.Max(1, MaxFps);

        if (_lastRenderMs != 0 && (elapsedMs - _lastRenderMs) < minFrameInterval)
        {
            return;
        }

        _lastRenderMs = elapsedMs;

        var duration = Math.Max(1, DurationMilliseconds);
        var tRaw = elapsedMs / duration;

        // Both ends are clamped again on every frame because the scrollable extent can change
        // while the animation runs.
        var actualTo = ClampToScrollable(_to);

        if (tRaw >= 1.0)
        {
            ApplyOffset(actualTo);
            StopInternal(false);
            return;
        }

        // Example with the default 240 ms cubic curve from 0 to 100. At 60 ms t is 0.25, eased to
        // 0.0625, giving offset 6.25. At 120 ms t is 0.5, giving offset 50.
        var t = SafeEasing(tRaw);
        var actualFrom = ClampToScrollable(_from);
        var next = actualFrom + (actualTo - actualFrom) * t;

        next = ClampToScrollable(next);
        ApplyOffset(next);
    }

    private void ApplyOffset(double offset)
    {
        // Writes closer than MinOffsetDelta to the last written offset are dropped, and this also
        // applies to the final write of a run.
        if (!double.IsNaN(_lastAppliedOffset) &&
            Math.Abs(offset - _lastAppliedOffset) < MinOffsetDelta)
        {
            return;
        }

        if (IsHorizontal)
        {
            _sv.ScrollToHorizontalOffset(offset);
        }
        else
        {
            _sv.ScrollToVerticalOffset(offset);
        }

        _lastAppliedOffset = offset;
    }

    private double ClampToScrollable(double v)
    {
        var max = Math.Max(0, ScrollableExtent);
        if (v < 0)
        {
            return 0;
        }

        if (v > max)
        {
            return max;
        }

        return v;
    }

    private bool IsLayoutReady()
    {
        if (!_sv.IsLoaded || !_sv.IsVisible)
        {
            return false;
        }

        var viewport = IsHorizontal ? _sv.ViewportWidth : _sv.ViewportHeight;
        if (double.IsNaN(viewport) || viewport <= 0)
        {
            return false;
        }

        return true;
    }

    private double SafeEasing(double t)
    {
        try
        {
            if (t < 0)
            {
                t = 0;
            }

            if (t > 1)
            {
                t = 1;
            }

            // t is held within 0 to 1. A null Easing, or one that throws, falls back to linear t.
            return Easing?.Invoke(t) ?? t;
        }
        catch
        {
            return t;
        }
    }

    private void ScheduleRetry(double target)
    {
        CancelRetry();
        _retryTarget = target;

        _sv.Loaded += OnRetryLoaded;
        _sv.LayoutUpdated += OnRetryLayoutUpdated;
    }

    private void OnRetryLoaded(object sender, RoutedEventArgs e)
    {
        QueueReadyRetry();
    }

    private void OnRetryLayoutUpdated(object sender, EventArgs e)
    {
        QueueReadyRetry();
    }

    private void QueueReadyRetry()
    {
        // LayoutUpdated can fire many times, so the pending-operation check keeps at most one
        // retry queued.
        if (_disposed || _retryTarget == null || _pendingRetry != null)
        {
            return;
        }

        if (!IsLayoutReady())
        {
            return;
        }

        _pendingRetry = _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            var target = _retryTarget;
            // CancelRetry detaches the handlers and clears the pending operation before ScrollTo
            // runs, so ScrollTo can arm a fresh retry if layout is still not ready.
            CancelRetry();

            if (!_disposed && target != null)
            {
                ScrollTo(target.Value);
            }
        }));
    }

    private void CancelRetry()
    {
        _retryTarget = null;

        _sv.Loaded -= OnRetryLoaded;
        _sv.LayoutUpdated -= OnRetryLayoutUpdated;

        if (_pendingRetry != null && _pendingRetry.Status == DispatcherOperationStatus.Pending)
        {
            try
            {
                _pendingRetry.Abort();
            }
            catch
            {
                // Ignore abort failures.
            }
        }

        _pendingRetry = null;
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!_sv.IsVisible)
        {
            StopInternal(false);
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopInternal(false);
        CancelRetry();
    }

    private static double EaseInOutCubic(double t)
    {
        return t < 0.5
            ? 4 * t * t * t
            : 1 - Math.Pow(-2 * t + 2, 3) / 2;
    }
}

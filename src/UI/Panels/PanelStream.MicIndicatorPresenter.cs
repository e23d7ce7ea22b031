/*
 * Drives the microphone volume ellipse from the recognition indicator state: its size follows the
 * volume and its colour follows the mode. Update drops any state that matches the last applied one
 * and applies directly when called on the ellipse's UI thread. Otherwise it stores the latest
 * values and queues a single Render-priority dispatcher call, which applies whatever is pending
 * when it runs. Apply writes only properties that differ from the last recorded values, and Reset
 * forgets those records so the next update repaints fully.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZalreLia.Speech;

namespace ZalreLia.UI.Panels;

internal sealed class MicIndicatorPresenter
{
    /// <summary>
    /// Internal mode codes; ResolveMode maps every state not listed to ModeIdle.
    /// </summary>
    private const int ModeMicOff = 0;
    private const int ModeNotReady = 1;
    private const int ModeRemarkOn = 2;
    private const int ModeVadOn = 3;
    private const int ModeIdle = 4;
    /// <summary>
    /// Scale differences below this are ignored, so tiny volume changes cause no repaint.
    /// </summary>
    private const double ScaleEpsilon = 0.005;

    /// <summary>
    /// Frozen so these shared static brushes can be used from any dispatcher and compared by
    /// reference.
    /// </summary>
    private static readonly SolidColorBrush BrushGray112 = MakeFrozenBrush(Color.FromRgb(112, 112, 112));
    private static readonly SolidColorBrush BrushTransparentBlack = MakeFrozenBrush(Colors.Black, 0);

    /// <summary>
    /// NaN and int.MinValue mean nothing has been applied yet, so the first update always paints.
    /// </summary>
    private double lastScale = double.NaN;
    private int lastMode = int.MinValue;
    private bool lastIsMicOff;
    /// <summary>
    /// Set while a dispatcher call is queued; later off-thread updates only overwrite the pending
    /// values.
    /// </summary>
    private bool updateQueued;
    private readonly object sync = new();
    private double pendingScale;
    private int pendingMode;
    private bool pendingIsMicOff;

    public void Update(PanelStream? panelStream, RecognitionMicIndicatorState state)
    {
        Ellipse? ellipse = panelStream?.MicVolumeEllipse;
        ScaleTransform? scaleTransform = panelStream?.MicTransform;
        if (panelStream == null || ellipse == null || scaleTransform == null)
        {
            return;
        }

        Dispatcher dispatcher = ellipse.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        int mode = ResolveMode(state.Mode);
        bool isMicOff = state.Mode == RecognitionMicIndicatorMode.MicOff;
        lock (sync)
        {
            bool scaleSame = !double.IsNaN(lastScale) && Math.Abs(lastScale - state.Scale) < ScaleEpsilon;
            // Compares the raw scale; when the mic is off, Apply substitutes 0.4 anyway.
            if (!updateQueued && lastIsMicOff == isMicOff && lastMode == mode && scaleSame)
            {
                return;
            }

            pendingScale = state.Scale;
            pendingMode = mode;
            pendingIsMicOff = isMicOff;

            if (dispatcher.CheckAccess())
            {
                Apply(panelStream, state.Scale, mode, isMicOff);
                return;
            }

            // Updates are merged. Example: three updates arriving before the dispatcher runs produce
            // one Apply with the third update's values.
            if (updateQueued)
            {
                return;
            }

            updateQueued = true;
        }

        _ = dispatcher.InvokeAsync(() =>
        {
            lock (sync)
            {
                // Cleared before applying, so an update that arrives during Apply queues a new call.
                updateQueued = false;
                Apply(panelStream, pendingScale, pendingMode, pendingIsMicOff);
            }
        }, DispatcherPriority.Render);
    }

    private static int ResolveMode(RecognitionMicIndicatorMode mode)
    {
        return mode switch
        {
            RecognitionMicIndicatorMode.MicOff => ModeMicOff,
            RecognitionMicIndicatorMode.NotReady => ModeNotReady,
            RecognitionMicIndicatorMode.RemarkOn => ModeRemarkOn,
            RecognitionMicIndicatorMode.VoiceActive => ModeVadOn,
            _ => ModeIdle
        };
    }

    private void Apply(PanelStream? panelStream, double scale, int mode, bool isMicOff)
    {
        Ellipse? ellipse = panelStream?.MicVolumeEllipse;
        ScaleTransform? scaleTransform = panelStream?.MicTransform;
        if (panelStream == null || ellipse == null || scaleTransform == null)
        {
            return;
        }

        // With the mic off, the ellipse keeps a fixed 0.4 size regardless of the reported volume.
        double targetScale = isMicOff ? 0.4 : scale;
        bool scaleSame = !double.IsNaN(lastScale) && Math.Abs(lastScale - targetScale) < ScaleEpsilon;
        if (!scaleSame)
        {
            scaleTransform.ScaleX = targetScale;
            scaleTransform.ScaleY = targetScale;
            lastScale = targetScale;
        }

        // The style is rewritten only when the mode or mic-off state changes, not on every volume
        // tick.
        if (lastMode != mode || lastIsMicOff != isMicOff)
        {
            switch (mode)
            {
                case ModeNotReady:
                    // Not ready: transparent fill with a black outline 3 units thick.
                    SetEllipseStyle(panelStream, BrushTransparentBlack, Brushes.Black, 3.0);
                    break;
                case ModeRemarkOn:
                case ModeVadOn:
                    // Active modes borrow the mic button's current background; if the button is
                    // missing, gray is used.
                    SetEllipseStyle(panelStream, GetActiveMicButtonBrush(panelStream), null, 0.0);
                    break;
                default:
                    // Mic off and idle share the gray fill.
                    SetEllipseStyle(panelStream, BrushGray112, null, 0.0);
                    break;
            }

            lastMode = mode;
            lastIsMicOff = isMicOff;
        }
    }

    /// <summary>
    /// Pending values are kept. Clearing updateQueued lets a new call be queued even if an earlier
    /// one is still outstanding.
    /// </summary>
    public void Reset()
    {
        lastScale = double.NaN;
        lastMode = int.MinValue;
        lastIsMicOff = false;
        updateQueued = false;
    }

    private static Brush GetActiveMicButtonBrush(PanelStream panelStream)
    {
        return panelStream.MicButton?.Background ?? BrushGray112;
    }

    private static SolidColorBrush MakeFrozenBrush(Color color, double opacity = 1)
    {
        SolidColorBrush brush = new(color) { Opacity = opacity };
        // Freezes only when WPF allows it; otherwise the brush stays mutable.
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }

    private static void SetEllipseStyle(PanelStream panelStream, Brush fill, Brush? stroke, double thickness)
    {
        Ellipse ellipse = panelStream.MicVolumeEllipse!;
        // Reference checks skip assigning a brush the ellipse already holds.
        if (!ReferenceEquals(ellipse.Fill, fill))
        {
            ellipse.Fill = fill;
        }

        if (!ReferenceEquals(ellipse.Stroke, stroke))
        {
            ellipse.Stroke = stroke;
        }

        if (!AreClose(ellipse.StrokeThickness, thickness))
        {
            ellipse.StrokeThickness = thickness;
        }
    }

    private static bool AreClose(double left, double right)
    {
        return Math.Abs(left - right) < 0.0001;
    }
}

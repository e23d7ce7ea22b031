/*
 * Draws a vertical meter for one input from a MixerLevel, with levels in decibels clamped to
 * -60..0. SetLevel stores a new level and either jumps to it or leaves Advance to animate toward
 * it on each frame. A green peak bar is drawn from the bottom, a suppression band above it up to
 * the pre-suppression level, an echo-cancellation band above that up to the pre-AEC level, and an
 * RMS line. A redraw is requested only when a value changes its quarter-pixel position or the
 * clipped or suppression state changes.
 */
using System.Windows;
using System.Windows.Media;
using DrawingRect = System.Windows.Rect;
using ZalreLia.Audio.Mixer;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

/// <summary>単一入力のピークとRMSを縦棒表示する軽量メーター。</summary>
internal sealed class MixerLevelMeter : FrameworkElement
{
    internal bool Segmented { get; set; }
    private MixerLevel level = MixerLevel.Silence;
    /// <summary>
    /// The shown values start at the -60 dB floor, so the meter starts empty.
    /// </summary>
    private double peakDecibels = -60, rmsDecibels = -60, originalDecibels = -60, preAecDecibels = -60;
    private bool showSuppression = true, showAec = true;
    /// <summary>
    /// Quarter-pixel positions from the last redraw request, compared against the new ones to skip
    /// redraws that would look identical.
    /// </summary>
    private int drawnPeak, drawnRms, drawnOriginal, drawnPreAec;
    private bool drawnClipped, drawnSuppression;
    public void SetLevel(MixerLevel value, bool animate = false, bool showSuppression = true, bool showAec = true)
    {
        level = value;
        this.showSuppression = showSuppression;
        this.showAec = showAec;
        // Without animation the shown values jump straight to the new targets; with it they stay
        // put until Advance moves them.
        if (!animate)
        {
            peakDecibels = MeterDecibels(value.OutputPeak);
            rmsDecibels = MeterDecibels(value.OutputRms);
            originalDecibels = OriginalTarget();
            preAecDecibels = AecTarget();
        }
        // With suppression and AEC both hidden, the upper levels collapse onto the peak, so the
        // bands have zero height.
        if (!showSuppression && !HasAecMeasurement) originalDecibels = peakDecibels;
        if (!HasAecMeasurement) preAecDecibels = originalDecibels;
        InvalidateIfChanged();
    }
    internal void Advance(TimeSpan elapsed)
    {
        // A zero or negative interval does nothing.
        if (elapsed <= TimeSpan.Zero) return;
        peakDecibels = Move(peakDecibels, MeterDecibels(level.OutputPeak), elapsed.TotalSeconds);
        rmsDecibels = Move(rmsDecibels, MeterDecibels(level.OutputRms), elapsed.TotalSeconds);
        // Each upper level is kept at least as high as the one below it, so the bands always stack
        // upward from the peak bar.
        originalDecibels = showSuppression || HasAecMeasurement ? Math.Max(peakDecibels, Move(originalDecibels, OriginalTarget(), elapsed.TotalSeconds)) : peakDecibels;
        preAecDecibels = HasAecMeasurement ? Math.Max(originalDecibels, Move(preAecDecibels, AecTarget(), elapsed.TotalSeconds)) : originalDecibels;
        InvalidateIfChanged();
    }
    private bool HasAecMeasurement { get => showAec && level.PreAecPeak != null && level.PostAecPeak != null; }
    private double OriginalTarget()
    {
        // The pre-suppression peak counts only while suppression is shown, and a missing one falls
        // back to the output peak.
        double original = Math.Max(level.OutputPeak, showSuppression ? level.PreSuppressionPeak ?? level.OutputPeak : level.OutputPeak);
        return MeterDecibels(Math.Max(original, HasAecMeasurement ? level.PostAecPeak!.Value : level.OutputPeak));
    }
    private double AecTarget() => HasAecMeasurement ? Math.Max(OriginalTarget(), MeterDecibels(level.PreAecPeak!.Value)) : OriginalTarget();
    internal double VisualPeakDecibels => peakDecibels;
    internal double VisualRmsDecibels => rmsDecibels;
    internal double VisualOriginalDecibels => originalDecibels;
    internal double VisualPreAecDecibels => preAecDecibels;
    internal int VisualInvalidations { get; private set; }
    public MixerLevel DisplayedLevel => level;
    private static double MeterDecibels(double value) => Math.Clamp(MixerLevel.Decibels(value), -60, 0);

    private static double Move(double current, double target, double seconds)
    {
        // Levels rise instantly and fall with a 0.18 s time constant, e.g. from -10 toward -50
        // over 0.18 s gives -50 + 40 × e^-1 ≈ -35.3 dB; once within 0.025 dB the value snaps to
        // the target, so Advance stops requesting redraws.
        if (target >= current) return target;
        double moved = target + (current - target) * Math.Exp(-seconds / 0.18);
        return Math.Abs(moved - target) < 0.025 ? target : moved;
    }

    private void InvalidateIfChanged()
    {
        // Four pixels of padding at top and bottom, with at least 1 pixel usable; at height 108,
        // -30 dB maps to (30 / 60) × 100 × 4 = 200 quarter pixels.
        double usableHeight = Math.Max(1, ActualHeight - 8);
        int peak = (int)Math.Round((peakDecibels + 60) / 60 * usableHeight * 4);
        int rms = (int)Math.Round((rmsDecibels + 60) / 60 * usableHeight * 4);
        int original = (int)Math.Round((originalDecibels + 60) / 60 * usableHeight * 4);
        int preAec = (int)Math.Round((preAecDecibels + 60) / 60 * usableHeight * 4);
        // The suppression band counts only when it would be visible above the peak.
        bool suppression = showSuppression && original > peak;
        if (peak == drawnPeak && rms == drawnRms && original == drawnOriginal && preAec == drawnPreAec && suppression == drawnSuppression && level.Clipped == drawnClipped) return;
        drawnPeak = peak; drawnRms = rms; drawnOriginal = original; drawnPreAec = preAec; drawnClipped = level.Clipped; drawnSuppression = suppression;
        // Counts redraw requests; it and the Visual* values expose the meter's state without
        // rendering.
        VisualInvalidations++;
        InvalidateVisual();
    }

    /// <summary>
    /// Frozen brushes and pens are immutable and shared by every meter instance.
    /// </summary>
    private static readonly Brush BackgroundBrush = FrozenBrush(Color.FromRgb(27, 38, 51));
    private static readonly Brush AecBrush = FrozenBrush(Color.FromRgb(76, 145, 235));
    private static readonly Brush SuppressionBrush = FrozenBrush(Color.FromRgb(153, 132, 232));
    private static readonly Brush SegmentBrush = FrozenBrush(Color.FromRgb(33, 229, 146));
    private static readonly Brush UnlitSegmentBrush = FrozenBrush(Color.FromRgb(211, 222, 216));
    private static readonly Brush SegmentBackgroundBrush = FrozenBrush(Color.FromRgb(237, 242, 239));
    private static readonly Pen SegmentRmsPen = FrozenPen(FrozenBrush(Color.FromRgb(31, 78, 61)), 2);
    private static readonly Pen RmsPen = FrozenPen(Brushes.White, 2);
    private static readonly Pen TickPen = FrozenPen(FrozenBrush(Color.FromArgb(90, 128, 148, 169)), 1);

    private static Brush FrozenBrush(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    private static Pen FrozenPen(Brush brush, double width)
    {
        Pen pen = new(brush, width);
        pen.Freeze();
        return pen;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight;
        if (width <= 0 || height <= 0) return;
        dc.DrawRoundedRectangle(Segmented ? SegmentBackgroundBrush : BackgroundBrush, null, new DrawingRect(0, 0, width, height), 4, 4);
        // Unlit segments are 7 px tall every 10 px, and the last one is cut to the remaining
        // height.
        if (Segmented) for (double y = 4; y < height - 4; y += 10) dc.DrawRectangle(UnlitSegmentBrush, null, new DrawingRect(4, y, Math.Max(0, width - 8), Math.Min(7, height - 4 - y)));
        double peakHeight = (peakDecibels + 60) / 60 * Math.Max(0, height - 8);
        double originalHeight = (originalDecibels + 60) / 60 * Math.Max(0, height - 8);
        double preAecHeight = (preAecDecibels + 60) / 60 * Math.Max(0, height - 8);
        // The AEC band is drawn first, then the suppression band, then the peak bar, each band
        // starting where the level below it ends.
        if (preAecHeight > originalHeight) dc.DrawRectangle(AecBrush, null, new DrawingRect(4, height - 4 - preAecHeight, Math.Max(0, width - 8), preAecHeight - originalHeight));
        if (showSuppression && originalHeight > peakHeight) dc.DrawRectangle(SuppressionBrush, null, new DrawingRect(4, height - 4 - originalHeight, Math.Max(0, width - 8), originalHeight - peakHeight));
        // A clipped level turns the whole peak bar orange-red.
        if (peakHeight > 0) dc.DrawRectangle(level.Clipped ? Brushes.OrangeRed : Segmented ? SegmentBrush : Brushes.MediumSeaGreen, null, new DrawingRect(4, height - 4 - peakHeight, Math.Max(0, width - 8), peakHeight));
        // Strips of background colour drawn every 10 px over the bars split them into separate
        // segments.
        if (Segmented) for (double y = 11; y < height - 4; y += 10) dc.DrawRectangle(SegmentBackgroundBrush, null, new DrawingRect(3, y, Math.Max(0, width - 6), 3));
        // The RMS line is omitted at the floor, where it would lie on the bottom edge.
        if (rmsDecibels > -60)
        {
            double rmsY = height - 4 - (rmsDecibels + 60) / 60 * Math.Max(0, height - 8);
            dc.DrawLine(Segmented ? SegmentRmsPen : RmsPen, new Point(4, rmsY), new Point(width - 4, rmsY));
        }
        // Ticks mark -12, -24, -36 and -48 dB on the plain style only; at height 108, -12 dB lies
        // at y = 104 - 0.8 × 100 = 24.
        for (int decibel = -12; !Segmented && decibel > -60; decibel -= 12)
        {
            double y = height - 4 - (decibel + 60) / 60.0 * (height - 8);
            dc.DrawLine(TickPen, new Point(3, y), new Point(width - 3, y));
        }
    }
}

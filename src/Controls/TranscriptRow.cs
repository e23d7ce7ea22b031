/*
 * Measures a single child with unbounded height and, unless the owning controller is horizontal, a
 * width capped by ViewportWidth when fitting is on. Visible caption presenters that use a column
 * viewport get a shared height budget, renegotiated for up to three passes until it settles. If
 * the result is still taller than the viewport, a bisection picks a uniform shrink.
 * MeasureOverride stores it in contentScale, and ArrangeOverride applies it as a render transform,
 * so arrange depends on the latest measure. A TranscriptScrollController found through GetOwner
 * gets the row registered and decides the height reported.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZalreLia.Controls;

/// <summary>
/// A smooth-scroll row with two size modes, selected per element by
/// <c>FitToViewport</c>.
///  • false: the resize contract — measure the child unbounded along the scroll axis
///    and keep its actual size; the surrounding ScrollViewer clips/scrolls, so a long
///    row resizes the window without visual scaling.
///  • true: the projection contract — a row taller than the viewport is SCALED DOWN
///    uniformly so it appears complete and gains no scroll range; normal rows keep
///    their natural size. The viewport is this element's own (the window projection),
///    read from <see cref="ViewportHeight"/>.
/// </summary>
public sealed class TranscriptRow : Decorator
{
    /// <summary>
    /// Inherited, so a row picks up the flag set on any ancestor; changing it forces a remeasure.
    /// </summary>
    public static readonly DependencyProperty FitToViewportProperty = DependencyProperty.RegisterAttached(
        "FitToViewport", typeof(bool), typeof(TranscriptRow),
        new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetFitToViewport(DependencyObject target) => (bool)target.GetValue(FitToViewportProperty);

    public static void SetFitToViewport(DependencyObject target, bool value) => target.SetValue(FitToViewportProperty, value);

    /// <summary>The projection caption region height — the row's measure viewport.</summary>
    public double ViewportHeight { get => (double)GetValue(ViewportHeightProperty); set => SetValue(ViewportHeightProperty, value); }

    /// <summary>
    /// Default 0 turns off both slot negotiation and fitting, since each needs a positive height.
    /// </summary>
    public static readonly DependencyProperty ViewportHeightProperty = DependencyProperty.Register(
        nameof(ViewportHeight), typeof(double), typeof(TranscriptRow),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>The stage content-pane width — caps the row's measure width when
    /// FitToViewport is set (caption scaling stays bounded by ViewportHeight).</summary>
    public double ViewportWidth { get => (double)GetValue(ViewportWidthProperty); set => SetValue(ViewportWidthProperty, value); }

    /// <summary>
    /// Zero or a non-finite value leaves the measure width uncapped.
    /// </summary>
    public static readonly DependencyProperty ViewportWidthProperty = DependencyProperty.Register(
        nameof(ViewportWidth), typeof(double), typeof(TranscriptRow),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    // Height reserved below the viewport when fitting a row.
    private const double ArrangeSafety = 30;

    // Uniform shrink applied at arrange: 1 = full size, < 1 = shrunk to fit the viewport.
    private double contentScale = 1;

    // TRUE when this row's slots measure their manuscript against the row viewport.
    internal bool UsesManuscriptViewport { get; private set; }

    protected override Size MeasureOverride(Size constraint)
    {
        // Reset every pass, so a shrink from an earlier measure never reaches arrange once the row
        // fits again.
        contentScale = 1;
        TranscriptScrollController owner = TranscriptScrollController.GetOwner(this);
        // Example: constraint 800 and ViewportWidth 600 with fitting on gives 600; a horizontal
        // owner always gets infinite width.
        double measureWidth = owner?.IsHorizontal == true
            ? double.PositiveInfinity
            : GetFitToViewport(this) && double.IsFinite(ViewportWidth) && ViewportWidth > 0
                ? Math.Min(constraint.Width, ViewportWidth)
                : constraint.Width;
        // Infinite height makes DesiredSize report the natural, unscaled height.
        Child?.Measure(new Size(measureWidth, double.PositiveInfinity));
        Size size = Child?.DesiredSize ?? default;
        // Slot viewport negotiation: a two-column caption slot measures its text
        // against the row viewport minus everything else in the row, so the
        // column shrinks rather than the window. Repeated up to three times so a
        // column whose availability changed remeasures against the settled height.
        var negotiating = new List<CaptionTextPresenter>();
        foreach (DependencyObject node in TranscriptScrollController.Descendants(this))
        {
            // Presenters under a collapsed ancestor are left out, so hidden columns take no
            // budget.
            if (node is CaptionTextPresenter presenter && presenter.UsesColumnViewport && IsSlotParticipating(presenter))
            {
                negotiating.Add(presenter);
            }
        }
        UsesManuscriptViewport = negotiating.Count > 0;
        if (Child != null && negotiating.Count > 0 && double.IsFinite(ViewportHeight) && ViewportHeight > 0)
        {
            // Example: ViewportHeight 500 with margins 10 and 10 gives 500 - 30 - 20 = 450.
            double available = Math.Max(1, ViewportHeight - ArrangeSafety - Margin.Top - Margin.Bottom);
            for (int pass = 0; pass < 3; pass++)
            {
                // The taller negotiating column needs its own height; the rest
                // of the row's chrome takes the remainder. Both columns are
                // capped by the same availability.
                double maxColumn = 0;
                foreach (CaptionTextPresenter presenter in negotiating)
                {
                    maxColumn = Math.Max(maxColumn, presenter.DesiredSize.Height);
                }
                // Example: row 600 tall with tallest column 400 leaves chrome 200, so with 450
                // available each column gets 250.
                double chrome = Math.Max(0, size.Height - maxColumn);
                double columnBudget = Math.Max(1, available - chrome);
                bool changed = false;
                foreach (CaptionTextPresenter presenter in negotiating)
                {
                    // The 0.1 tolerance keeps floating-point jitter from forcing another pass.
                    if (Math.Abs(presenter.ViewportHeightLimit - columnBudget) > 0.1)
                    {
                        // SetCurrentValue changes the effective value without replacing a binding
                        // or local value on the presenter.
                        presenter.SetCurrentValue(CaptionTextPresenter.ViewportHeightLimitProperty, columnBudget);
                        // Descendants may already be measured; dirty every
                        // ancestor up to the row so the remeasure descends.
                        InvalidateSlotMeasurePath(presenter);
                        changed = true;
                    }
                }
                // A pass with no budget change means the heights have settled.
                if (!changed)
                {
                    break;
                }
                Child.Measure(new Size(measureWidth, double.PositiveInfinity));
                size = Child.DesiredSize;
            }
        }
        owner?.Register(this);
        // A FitToViewport row, or a viewport-negotiating row, is scaled down
        // uniformly when it would exceed the caption viewport, so it appears
        // fully without becoming a scroll range.
        if ((GetFitToViewport(this) || negotiating.Count > 0) && Child != null
            && (negotiating.Count > 0 || (double.IsFinite(measureWidth) && measureWidth > 0))
            && ViewportHeight > 0)
        {
            // Margins are subtracted only for negotiating rows. Example: a plain fitting row with
            // ViewportHeight 500 gets limit 470.
            double limit = Math.Max(1, ViewportHeight - ArrangeSafety - (negotiating.Count > 0 ? Margin.Top + Margin.Bottom : 0));
            if (size.Height > limit)
            {
                // The measured height is not strictly linear in the measure
                // width (text wrapping re-breaks lines when a container gets
                // narrower), so the fit width is found by bisection: the
                // LARGEST width whose shrunken height still fits the viewport.
                // Only the final probe's size is read — DesiredSize always
                // reports the last completed measure.
                double scale = Math.Min(1, limit / size.Height);
                // Example: height 940 against limit 470 gives a starting bracket of [0.5, 1].
                double low = scale;
                double high = 1;
                // Twelve halvings narrow the bracket to about 1/4096 of its starting width.
                for (int probe = 0; probe < 12; probe++)
                {
                    double mid = (low + high) / 2;
                    // Measuring at width divided by mid means the child, once scaled by mid, spans
                    // the original width.
                    Child.Measure(new Size(measureWidth / mid, double.PositiveInfinity));
                    if (Child.DesiredSize.Height * mid <= limit)
                    {
                        low = mid;
                    }
                    else
                    {
                        high = mid;
                    }
                }
                contentScale = low;
                // Measured again at the chosen scale because the last probe may have been a
                // rejected mid.
                Child.Measure(new Size(measureWidth / contentScale, double.PositiveInfinity));
                Size fit = Child.DesiredSize;
                // Reported size is the scaled footprint, not the child's own size.
                size = new Size(fit.Width * contentScale, fit.Height * contentScale);
            }
        }
        // The owning controller decides the reported height when present.
        return new Size(size.Width, owner?.Measure(this, size.Height) ?? size.Height);
    }

    /// <summary>
    /// Walks from the slot up to, but not including, this row; if the slot is not under the row, it
    /// stops at the tree root.
    /// </summary>
    private void InvalidateSlotMeasurePath(DependencyObject slot)
    {
        for (DependencyObject current = slot; current != null && current != this; current = VisualTreeHelper.GetParent(current))
        {
            if (current is UIElement element)
            {
                element.InvalidateMeasure();
            }
        }
    }

    /// <summary>
    /// Returns false when the slot or any ancestor below the row is collapsed.
    /// </summary>
    private bool IsSlotParticipating(DependencyObject slot)
    {
        for (DependencyObject current = slot; current != null && current != this; current = VisualTreeHelper.GetParent(current))
        {
            if (current is UIElement element && element.Visibility == Visibility.Collapsed)
            {
                return false;
            }
        }
        return true;
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (Child != null)
        {
            // Size was measured at a widened width (width/contentScale), so the
            // child still occupies the arranged width after the transform below.
            Child.RenderTransform = contentScale == 1
                ? Transform.Identity
                : new ScaleTransform(contentScale, contentScale);
            // Example: width 600 at scale 0.5 arranges the child 1200 wide, which renders 600
            // wide; height is the child's unscaled height from the final measure.
            Child.Arrange(new Rect(0, 0, arrangeSize.Width / contentScale, Child.DesiredSize.Height));
        }
        return arrangeSize;
    }
}

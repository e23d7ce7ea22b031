/*
 * A caption text slot inside a transcript row. A slot that uses the column viewport (a column of a
 * two-column row) is no taller than ViewportHeightLimit, the share of the caption viewport that
 * its TranscriptRow negotiates for it; the text beyond that height is clipped.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalreLia.Controls;

public sealed class CaptionTextPresenter : ContentPresenter
{
    public static readonly DependencyProperty UsesColumnViewportProperty = DependencyProperty.Register(
        nameof(UsesColumnViewport), typeof(bool), typeof(CaptionTextPresenter),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ViewportHeightLimitProperty = DependencyProperty.Register(
        nameof(ViewportHeightLimit), typeof(double), typeof(CaptionTextPresenter),
        new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public CaptionTextPresenter()
    {
        ClipToBounds = true;
    }

    public bool UsesColumnViewport
    {
        get => (bool)GetValue(UsesColumnViewportProperty);
        set => SetValue(UsesColumnViewportProperty, value);
    }

    public double ViewportHeightLimit
    {
        get => (double)GetValue(ViewportHeightLimitProperty);
        set => SetValue(ViewportHeightLimitProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var size = base.MeasureOverride(constraint);
        return UsesColumnViewport ? new Size(size.Width, Math.Min(size.Height, ViewportHeightLimit)) : size;
    }
}

/*
 * Draws a small response indicator in OnRender: four bars of rising height with a short text label
 * under them. Update sets the accent brush, how many bars are lit and the label, then forces a
 * redraw. A private WaveProgress value from 0 to 1 drives a green wave across the bars, and
 * UpdateInteraction starts or ends it from the NavigationIconMotion interaction flag. Loading and
 * visibility changes re-run UpdateInteraction, and unloading clears the animation.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZalreLia.UI.Shared.Controls;

/// <summary>
/// Draws four bars; active bars change color, and optional text is centered.
/// </summary>
/// <remarks>Initializes a service response icon.</remarks>
public sealed class ServiceResponseIcon : Wpf.Ui.Controls.IconElement
{
    /// <summary>
    /// Private and marked AffectsRender, so each animated frame re-runs OnRender; its base value
    /// stays 0, which draws the bars at rest.
    /// </summary>
    private static readonly DependencyProperty WaveProgressProperty =
        DependencyProperty.Register("WaveProgress",
            typeof(double),
            typeof(ServiceResponseIcon),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    
    private static readonly Brush WaveColor = Brushes.SeaGreen;
    /// <summary>
    /// Null when no bar is lit, so OnRender falls back to Foreground for the bars and the label.
    /// </summary>
    private Brush? color;
    private int bars;
    private string value = "—";

    /// <summary>
    /// Initializes a new Service Response Icon instance.
    /// </summary>
    public ServiceResponseIcon()
    {
        Width = 32;
        Height = 36;
        IsHitTestVisible = false;
        Focusable = false;
        Loaded += (_, _) => UpdateInteraction();
        Unloaded += (_, _) => BeginAnimation(WaveProgressProperty, null);
        IsVisibleChanged += (_, _) => UpdateInteraction();
    }

    /// <summary>
    /// Starts, finishes, or stops the wave animation for the current interaction state.
    /// </summary>
    internal void UpdateInteraction()
    {
        // With the control off screen or system animations turned off, clearing the animation
        // drops progress back to the base 0 and the bars stay still.
        if (!IsLoaded || !IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            BeginAnimation(WaveProgressProperty, null);
            return;
        }

        // When interaction ends partway through a wave, the wave finishes from its current
        // progress to 1 in 100 ms instead of stopping abruptly; at 0 there is nothing to finish.
        if (!NavigationIconMotion.GetIsInteractionActive(this))
        {
            var progress = (double)GetValue(WaveProgressProperty);
            BeginAnimation(WaveProgressProperty, progress > 0
                ? new DoubleAnimation(progress, 1, TimeSpan.FromMilliseconds(100)) { FillBehavior = FillBehavior.Stop }
                : null);
            return;
        }

        // A full wave takes 640 ms and always restarts from 0; FillBehavior.Stop returns the value
        // to 0 afterwards, so the resting bars come back.
        BeginAnimation(WaveProgressProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(640)) { FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// Updates the displayed color, active bar count, and value.
    /// </summary>
    internal void Update(Brush brush, int activeBars, string text)
    {
        color = activeBars > 0 ? brush : null;
        bars = activeBars;
        value = text;
        InvalidateVisual();
    }

    /// <summary>
    /// Draws bars and the numeric value.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var active = color ?? Foreground;
        var progress = (double)GetValue(WaveProgressProperty);
        // The envelope is 0 at progress 0 and 1 and peaks at 0.5, so the wave fades in and out.
        var envelope = Math.Sin(Math.PI * progress);
        for (var i = 0; i < 4; i++)
        {
            var phase = envelope * (0.5 + 0.5 * Math.Sin(progress * Math.PI * 3 - i * .8));
            // Bar i rests at (i+1)*4 units, so 4, 8, 12 and 16, each standing on the line at 17.
            // At progress 0.5, bar 0 has phase 0 and stays 4 high, while bar 1 has phase of about
            // 0.15 and shrinks to about 7.5.
            var height = (i + 1) * 4 * (1 - 0.4 * phase);
            var rect = new Rect(3 + i * 7, 17 - height, 5, height);
            // The wave brush overrides the lit state. At rest, bars == 0 lights all four; bars ==
            // 2 lights bars 0 and 1 and grays bars 2 and 3.
            var brush = progress > 0
                ? (SystemParameters.HighContrast
                    ? SystemColors.HighlightBrush
                    : WaveColor)
                : bars == 0 || i < bars ? active : Brushes.LightGray;
            drawingContext.DrawRoundedRectangle(brush, null, rect, 1, 1);
        }

        var formattedText = new FormattedText(value,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            9,
            active,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centers the label in the 32-unit width: text 20 wide starts at x 6, and text wider than
        // 32 starts at 0.
        drawingContext.DrawText(formattedText,
            new Point(Math.Max(0, (32 - formattedText.Width) / 2), 20));
    }

    /// <inheritdoc />
    protected override UIElement InitializeChildren()
    {
        // Drawing happens in OnRender, so the child is only an empty element.
        return new FrameworkElement();
    }
}

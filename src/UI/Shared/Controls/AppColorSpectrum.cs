/*
 * The colour picker's saturation/brightness square for one hue: saturation runs left to right and
 * brightness bottom to top. Clicking, dragging or the arrow keys (Shift for larger steps) move the
 * marker and write SelectedColor; Hue and Alpha are the picker's hue and opacity sliders, and a
 * change of either writes SelectedColor too. A SelectedColor set from outside moves the marker and
 * the opacity slider, and the hue slider too unless the colour is a grey, whose hue is undefined.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalreLia.UI.Shared.Controls;

/// <summary>
/// The marker position lives in the saturation and brightness fields, and the hue comes from the
/// Hue property. SelectedColor is rebuilt from these three values plus Alpha whenever the control
/// itself writes it.
/// </summary>
public sealed class AppColorSpectrum : FrameworkElement
{
    public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
        nameof(SelectedColor), typeof(Color), typeof(AppColorSpectrum),
        new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((AppColorSpectrum)d).OnSelectedColorChanged((Color)e.NewValue)));

    public static readonly DependencyProperty HueProperty = DependencyProperty.Register(
        nameof(Hue), typeof(double), typeof(AppColorSpectrum),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((AppColorSpectrum)d).OnChannelChanged()));

    public static readonly DependencyProperty AlphaProperty = DependencyProperty.Register(
        nameof(Alpha), typeof(double), typeof(AppColorSpectrum),
        new FrameworkPropertyMetadata(255d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((AppColorSpectrum)d).OnChannelChanged()));

    /// <summary>
    /// Both fields range from 0 to 1. The starting values (saturation 0, brightness 1) match the
    /// default SelectedColor of white.
    /// </summary>
    private double saturation;
    private double brightness = 1;
    /// <summary>
    /// This is set while the control writes SelectedColor, Hue or Alpha itself, so the change
    /// callbacks do not feed back. Without it, each write would re-derive the marker from rounded
    /// bytes and shift it slightly.
    /// </summary>
    private bool writing;

    public AppColorSpectrum()
    {
        Focusable = true;
        FocusVisualStyle = null;
    }

    public Color SelectedColor
    {
        get => (Color)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    public double Hue
    {
        get => (double)GetValue(HueProperty);
        set => SetValue(HueProperty, value);
    }

    public double Alpha
    {
        get => (double)GetValue(AlphaProperty);
        set => SetValue(AlphaProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var area = new Rect(RenderSize);
        var (r, g, b) = ToRgb(Hue, 1, 1);
        // Angle 0 runs left to right, from white to the pure hue, which gives the saturation axis.
        drawingContext.DrawRectangle(new LinearGradientBrush(Colors.White, Color.FromRgb(r, g, b), 0), null, area);
        // Angle 90 runs top to bottom, from transparent to black, which darkens the lower rows for
        // the brightness axis.
        drawingContext.DrawRectangle(new LinearGradientBrush(Colors.Transparent, Colors.Black, 90), null, area);
        // The y axis is inverted because brightness 1 is at the top. For example, saturation 0.5
        // and brightness 0.25 on a 200 x 100 square puts the marker at (100, 75).
        var marker = new Point(saturation * area.Width, (1 - brightness) * area.Height);
        drawingContext.DrawEllipse(null, new Pen(Brushes.Black, 3), marker, 6, 6);
        drawingContext.DrawEllipse(null, new Pen(Brushes.White, 1.5), marker, 6, 6);
        if (IsKeyboardFocused)
            drawingContext.DrawRectangle(null, new Pen(Brushes.DodgerBlue, 1), area);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        CaptureMouse();
        Pick(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) Pick(e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // With Shift a key press moves the marker 10 percent of the square; without it, 1 percent.
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.1 : 0.01;
        switch (e.Key)
        {
            case Key.Left: Move(-step, 0); break;
            case Key.Right: Move(step, 0); break;
            case Key.Up: Move(0, step); break;
            case Key.Down: Move(0, -step); break;
            // Other keys are left unhandled so they keep their normal routing.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnIsKeyboardFocusedChanged(DependencyPropertyChangedEventArgs e) => InvalidateVisual();

    private void Pick(Point point)
    {
        // Before layout the size is zero, and dividing by it would give NaN or infinity.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        saturation = Math.Clamp(point.X / ActualWidth, 0, 1);
        brightness = Math.Clamp(1 - point.Y / ActualHeight, 0, 1);
        WriteColor();
    }

    private void Move(double saturationStep, double brightnessStep)
    {
        saturation = Math.Clamp(saturation + saturationStep, 0, 1);
        brightness = Math.Clamp(brightness + brightnessStep, 0, 1);
        WriteColor();
    }

    private void OnChannelChanged()
    {
        // When the control sets Hue or Alpha from an incoming SelectedColor, the colour is not
        // written back; only the square repaints.
        if (!writing) WriteColor();
        InvalidateVisual();
    }

    private void WriteColor()
    {
        var (r, g, b) = ToRgb(Hue, saturation, brightness);
        writing = true;
        // The slider's double is rounded and clamped before the byte cast, so 255.6 becomes 255
        // instead of an out-of-range value.
        try { SelectedColor = Color.FromArgb((byte)Math.Clamp(Math.Round(Alpha), 0, 255), r, g, b); }
        finally { writing = false; }
        InvalidateVisual();
    }

    private void OnSelectedColorChanged(Color color)
    {
        if (writing) return;
        // Example: (255, 128, 0) gives max 1, min 0 and delta 1, so brightness is 1 and saturation
        // is 1. Red is the maximum, so hue = 60 × ((0.502 − 0) / 1 + 6) % 6 ≈ 30.1, which rounds
        // to 30.
        double max = Math.Max(color.R, Math.Max(color.G, color.B)) / 255d;
        double min = Math.Min(color.R, Math.Min(color.G, color.B)) / 255d;
        double delta = max - min;
        brightness = max;
        saturation = max == 0 ? 0 : delta / max;
        writing = true;
        try
        {
            Alpha = color.A;
            // A grey has delta 0, so Hue is not written and the square keeps the last hue.
            if (delta > 0)
            {
                double r = color.R / 255d, g = color.G / 255d, b = color.B / 255d;
                double hue = max == r ? 60 * (((g - b) / delta + 6) % 6)
                    : max == g ? 60 * ((b - r) / delta + 2)
                    : 60 * ((r - g) / delta + 4);
                // A hue just under 360 rounds to 360, and the modulo turns it into 0.
                Hue = Math.Round(hue) % 360;
            }
        }
        finally { writing = false; }
        InvalidateVisual();
    }

    private static (byte R, byte G, byte B) ToRgb(double hue, double saturation, double value)
    {
        double c = value * saturation;
        // The double modulo maps negative hues into the 0 to 360 range (−30 becomes 330) before
        // splitting the circle into six 60-degree sectors.
        double h = ((hue % 360) + 360) % 360 / 60;
        double x = c * (1 - Math.Abs(h % 2 - 1));
        var (r, g, b) = h switch
        {
            < 1 => (c, x, 0d),
            < 2 => (x, c, 0d),
            < 3 => (0d, c, x),
            < 4 => (0d, x, c),
            < 5 => (x, 0d, c),
            _ => (c, 0d, x)
        };
        // Example: hue 30, saturation 1, value 1 gives c 1, h 0.5, x 0.5 and m 0. That yields (1,
        // 0.5, 0), which becomes (255, 128, 0).
        double m = value - c;
        return ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}

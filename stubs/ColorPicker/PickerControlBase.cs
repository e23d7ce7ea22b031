/*
 * Stand-in for the ColorPicker package (assembly and namespace ColorPicker), which no registry
 * serves here: PickerControlBase holds SelectedColor and its channels in Color, keeps the two in
 * step and raises ColorChanged whenever the colour changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ColorPicker;

public class PickerControlBase : UserControl
{
    public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
        nameof(SelectedColor), typeof(Color), typeof(PickerControlBase),
        new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (picker, _) => ((PickerControlBase)picker).RaiseEvent(new RoutedEventArgs(ColorChangedEvent))));
    public static readonly RoutedEvent ColorChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(ColorChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PickerControlBase));

    public PickerControlBase() => Color = new PickerColor(this);

    public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }

    /// <summary>The channels of SelectedColor, each 0 to 255; setting one changes SelectedColor.</summary>
    public PickerColor Color { get; }

    public event RoutedEventHandler ColorChanged
    {
        add => AddHandler(ColorChangedEvent, value);
        remove => RemoveHandler(ColorChangedEvent, value);
    }
}

/// <summary>
/// This stub raises no PropertyChanged, unlike the package's colour class, which notifies when a
/// channel changes, so bindings to these channels do not refresh on their own.
/// </summary>
public sealed class PickerColor
{
    private readonly PickerControlBase owner;

    internal PickerColor(PickerControlBase owner) => this.owner = owner;

    public double A { get => owner.SelectedColor.A; set => Set(a: value); }
    public double RGB_R { get => owner.SelectedColor.R; set => Set(r: value); }
    public double RGB_G { get => owner.SelectedColor.G; set => Set(g: value); }
    public double RGB_B { get => owner.SelectedColor.B; set => Set(b: value); }

    private void Set(double? a = null, double? r = null, double? g = null, double? b = null)
    {
        var color = owner.SelectedColor;
        owner.SetCurrentValue(PickerControlBase.SelectedColorProperty,
            Color.FromArgb(Channel(a, color.A), Channel(r, color.R), Channel(g, color.G), Channel(b, color.B)));
    }

    private static byte Channel(double? value, byte current) =>
        value is { } given ? (byte)Math.Clamp(Math.Round(given), 0, 255) : current;
}

/*
 * Colours and styles shared by the mixer console and its dialogs: a light surface with dark text,
 * a teal accent and the green/grey recognition button. Brushes are frozen so they can be shared.
 * The two button styles draw a plain rounded border from the control's own Background, so the
 * colour the console sets on the recognition toggle is what shows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal static class MixerConsoleStyle
{
    internal static readonly Brush Foreground = Color("#111827");
    internal static readonly Brush Muted = Color("#5F6B73");
    internal static readonly Brush Surface = Color("#FFFFFF");
    internal static readonly Brush Border = Color("#C9D3D8");
    internal static readonly Brush Accent = Color("#1B7F6B");
    internal static readonly Brush RecognitionActive = Color("#1B7F6B");
    internal static readonly Brush RecognitionInactive = Color("#E6EBEE");

    internal static readonly Style RecognitionButton = RoundedStyle(typeof(ToggleButton), 8);
    internal static readonly Style AvatarButton = RoundedStyle(typeof(System.Windows.Controls.Button), 32);
    internal static readonly Style Fader = CreateFader();

    internal static Brush Color(string color)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }

    internal static void Button(System.Windows.Controls.Button button)
    {
        button.Background = Surface;
        button.Foreground = Foreground;
        button.BorderBrush = Border;
        button.BorderThickness = new Thickness(1);
        button.MinHeight = 30;
        button.Cursor = System.Windows.Input.Cursors.Hand;
    }

    /// <summary>Popups and menus: the console surface with its text colour.</summary>
    internal static void Apply(Control element)
    {
        element.Background = Surface;
        element.Foreground = Foreground;
        element.BorderBrush = Border;
    }

    internal static void Apply(System.Windows.Controls.Border element)
    {
        element.Background = Surface;
        element.BorderBrush = Border;
        TextElement.SetForeground(element, Foreground);
    }

    private static Style RoundedStyle(Type target, double radius)
    {
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(System.Windows.Controls.Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var style = new Style(target);
        style.Setters.Add(new Setter(Control.BackgroundProperty, RecognitionInactive));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Border));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(target) { VisualTree = border }));
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        style.Triggers.Add(disabled);
        style.Seal();
        return style;
    }

    private static Style CreateFader()
    {
        var style = new Style(typeof(Slider));
        style.Setters.Add(new Setter(Slider.TickPlacementProperty, TickPlacement.None));
        style.Setters.Add(new Setter(Slider.IsSnapToTickEnabledProperty, false));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Seal();
        return style;
    }
}

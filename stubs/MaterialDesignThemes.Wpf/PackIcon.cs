/*
 * Stand-in for MaterialDesignThemes.Wpf (PackIcon and PackIconKind), which no registry serves here:
 * PackIcon draws the icon named by Kind, in Foreground, as a glyph of the Windows icon font scaled
 * to the control's size.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    Account, AccountEdit, AlertCircleOutline, ArrowDown, ChartBox, Check, CheckCircle, CheckCircleOutline,
    ChevronDoubleDown, ChevronDoubleLeft, ChevronDoubleRight, ChevronDown, ChevronDownCircle, ChevronLeft,
    ChevronRight, ChevronUp, Close, CodeTags, Cog, CogsOutline, ContentCopy, ContentSave, Delete, DragVertical,
    Eye, EyeOff, FileExport, FilterVariant, Fullscreen, FullscreenExit, Lightbulb, LoaderSpinner, Microphone,
    MicrophoneOff, Monitor, Pencil, Pin, PinOff, Play, Plus, PushPin, PushPinOutline, Refresh, Settings,
    SettingsOutline, Star, Stop, TextBoxOutline, TuneVariant, WindowClose, WindowMinimize, WindowRestore
}

/// <summary>
/// Unlike the package's PackIcon, which draws a vector path for each kind, this stub draws a glyph
/// of a Windows icon font, so several kinds share one glyph and a kind with no glyph draws nothing.
/// </summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(PackIconKind.Account, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Icons show as intended only where one of these fonts is installed, while the package's icons
    /// need no font.
    /// </summary>
    private static readonly Typeface IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    static PackIcon()
    {
        WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
        HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16d));
    }

    public PackIconKind Kind { get => (PackIconKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ForegroundProperty) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        var glyph = new FormattedText(GlyphOf(Kind), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            IconFont, size, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawingContext.DrawText(glyph, new Point((ActualWidth - glyph.Width) / 2, (ActualHeight - glyph.Height) / 2));
    }

    // Code points in Segoe MDL2 Assets / Segoe Fluent Icons.
    private static string GlyphOf(PackIconKind kind) => kind switch
    {
        PackIconKind.Account => "\uE77B",
        PackIconKind.AccountEdit => "\uE779",
        PackIconKind.AlertCircleOutline => "\uE7BA",
        PackIconKind.ArrowDown => "\uE74B",
        PackIconKind.ChartBox => "\uE9D2",
        PackIconKind.Check => "\uE73E",
        PackIconKind.CheckCircle or PackIconKind.CheckCircleOutline => "\uE930",
        PackIconKind.ChevronDoubleDown or PackIconKind.ChevronDown or PackIconKind.ChevronDownCircle => "\uE70D",
        PackIconKind.ChevronDoubleLeft => "\uE892",
        PackIconKind.ChevronDoubleRight => "\uE893",
        PackIconKind.ChevronLeft => "\uE76B",
        PackIconKind.ChevronRight => "\uE76C",
        PackIconKind.ChevronUp => "\uE70E",
        PackIconKind.Close => "\uE711",
        PackIconKind.CodeTags => "\uE943",
        PackIconKind.Cog or PackIconKind.CogsOutline or PackIconKind.Settings or PackIconKind.SettingsOutline => "\uE713",
        PackIconKind.ContentCopy => "\uE8C8",
        PackIconKind.ContentSave => "\uE74E",
        PackIconKind.Delete => "\uE74D",
        PackIconKind.DragVertical => "\uE76F",
        PackIconKind.Eye => "\uE890",
        PackIconKind.EyeOff => "\uED1A",
        PackIconKind.FileExport => "\uEDE1",
        PackIconKind.FilterVariant => "\uE71C",
        PackIconKind.Fullscreen => "\uE740",
        PackIconKind.FullscreenExit => "\uE73F",
        PackIconKind.Lightbulb => "\uEA80",
        PackIconKind.LoaderSpinner => "\uE895",
        PackIconKind.Microphone => "\uE720",
        PackIconKind.MicrophoneOff => "\uEC54",
        PackIconKind.Monitor => "\uE7F4",
        PackIconKind.Pencil => "\uE70F",
        PackIconKind.Pin or PackIconKind.PushPinOutline => "\uE718",
        PackIconKind.PinOff => "\uE77A",
        PackIconKind.PushPin => "\uE840",
        PackIconKind.Play => "\uE768",
        PackIconKind.Plus => "\uE710",
        PackIconKind.Refresh => "\uE72C",
        PackIconKind.Star => "\uE734",
        PackIconKind.Stop => "\uE71A",
        PackIconKind.TextBoxOutline => "\uE8D2",
        PackIconKind.TuneVariant => "\uE9E9",
        PackIconKind.WindowClose => "\uE8BB",
        PackIconKind.WindowMinimize => "\uE921",
        PackIconKind.WindowRestore => "\uE923",
        _ => string.Empty
    };
}

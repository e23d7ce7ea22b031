/*
 * Stand-in for WPF-UI's icons (Wpf.Ui.Controls): IconElement hosts the visual its subclass builds,
 * FontIcon draws a font glyph and SymbolIcon draws the named symbol with the Windows icon font.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// WPF-UI's SymbolRegular lists thousands of symbols, and each value is that symbol's code point.
/// The stub has only these 21, numbered from zero, so their values mean nothing as characters.
/// </summary>
public enum SymbolRegular
{
    AddCircle24, Bookmark24, Cart24, Chat24, ChevronDown24, ChevronUp24, Delete24, Eye24, EyeOff24, Home24,
    MailInbox24, MailMultiple24, MailRead24, Notebook24, ReadingList24, Save24, Send24, SlideText24, Stack24,
    TextFont24, VideoClip24
}

/// <summary>An icon: hosts the one visual InitializeChildren builds, drawn in Foreground.</summary>
public abstract class IconElement : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(IconElement),
        new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    private UIElement? child;

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected abstract UIElement InitializeChildren();

    private UIElement Child
    {
        get
        {
            if (child is null)
            {
                child = InitializeChildren();
                AddVisualChild(child);
            }
            return child;
        }
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 ? Child : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size availableSize)
    {
        Child.Measure(availableSize);
        return Child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Child.Arrange(new Rect(finalSize));
        return finalSize;
    }
}

/// <summary>Draws Glyph in FontFamily (the Windows icon fonts unless set) at FontSize.</summary>
public class FontIcon : IconElement
{
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(FontIcon), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty FontFamilyProperty = DependencyProperty.Register(
        nameof(FontFamily), typeof(FontFamily), typeof(FontIcon), new PropertyMetadata(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")));
    public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(
        nameof(FontSize), typeof(double), typeof(FontIcon), new PropertyMetadata(16d));

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    protected override UIElement InitializeChildren()
    {
        // One line exactly FontSize high, so the glyph fits a box of that size.
        var text = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Glyph)) { Source = this });
        text.SetBinding(TextBlock.FontFamilyProperty, new Binding(nameof(FontFamily)) { Source = this });
        text.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(FontSize)) { Source = this });
        text.SetBinding(TextBlock.LineHeightProperty, new Binding(nameof(FontSize)) { Source = this });
        text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        return text;
    }
}

/// <summary>Draws Symbol as its glyph in the Windows icon font.</summary>
public class SymbolIcon : FontIcon
{
    /// <summary>
    /// WPF-UI's SymbolIcon draws from its bundled Fluent System Icons font. The stub instead maps
    /// each symbol to a Segoe icon-font glyph, so icons look different, and MailInbox24 and
    /// MailMultiple24 share one glyph.
    /// </summary>
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.AddCircle24, (icon, e) => ((SymbolIcon)icon).Glyph = GlyphOf((SymbolRegular)e.NewValue)));

    public SymbolIcon() => Glyph = GlyphOf(Symbol);

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    // Code points in Segoe MDL2 Assets / Segoe Fluent Icons.
    private static string GlyphOf(SymbolRegular symbol) => symbol switch
    {
        SymbolRegular.AddCircle24 => "\uE710",
        SymbolRegular.Bookmark24 => "\uE8A4",
        SymbolRegular.Cart24 => "\uE7BF",
        SymbolRegular.Chat24 => "\uE8BD",
        SymbolRegular.ChevronDown24 => "\uE70D",
        SymbolRegular.ChevronUp24 => "\uE70E",
        SymbolRegular.Delete24 => "\uE74D",
        SymbolRegular.Eye24 => "\uE890",
        SymbolRegular.EyeOff24 => "\uED1A",
        SymbolRegular.Home24 => "\uE80F",
        SymbolRegular.MailInbox24 => "\uE715",
        SymbolRegular.MailMultiple24 => "\uE715",
        SymbolRegular.MailRead24 => "\uE8C3",
        SymbolRegular.Notebook24 => "\uE70B",
        SymbolRegular.ReadingList24 => "\uE7BC",
        SymbolRegular.Save24 => "\uE74E",
        SymbolRegular.Send24 => "\uE724",
        SymbolRegular.SlideText24 => "\uE786",
        SymbolRegular.Stack24 => "\uE8F1",
        SymbolRegular.TextFont24 => "\uE8D2",
        SymbolRegular.VideoClip24 => "\uE714",
        _ => string.Empty
    };
}

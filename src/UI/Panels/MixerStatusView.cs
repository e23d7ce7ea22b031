/*
 * Builds, in code, a bordered status strip bound to a MixerStatusModel. It shows a wrapped
 * overview line, a general error line, and one row per mixer input, each made from a DataTemplate
 * assembled with FrameworkElementFactory. Each row shows the input's heading with its summary as a
 * tooltip, its state text on the right, and an error line beneath. The whole stack sits in a
 * scroll viewer capped at 190 pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using ZalreLia.Audio.Mixer;

namespace ZalreLia.UI.Panels;

internal sealed class MixerStatusView : Border
{
    public MixerStatusView(MixerStatusModel model)
    {
        // Every binding below uses a relative path, so it resolves against this model, while the
        // per-input template binds against each item of Inputs.
        DataContext = model;
        Padding = new(12, 8, 12, 8);
        BorderThickness = new(0, 0, 0, 1);
        SetResourceReference(BorderBrushProperty, "AppBorderBrush");
        // This is set as the inherited TextElement font size, so every text element inside,
        // template rows included, defaults to 12.
        SetValue(TextElement.FontSizeProperty, 12.0);

        var panel = new StackPanel();
        var overview = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 0, 0, 4)
        };
        overview.SetBinding(TextBlock.TextProperty, new Binding(nameof(MixerStatusModel.Overview)));
        panel.Children.Add(overview);

        var generalError = new TextBlock();
        generalError.SetResourceReference(StyleProperty, "AppValidationErrorTextStyle");
        generalError.SetBinding(TextBlock.TextProperty, new Binding(nameof(MixerStatusModel.GeneralError)));
        panel.Children.Add(new Border
        {
            Child = generalError,
            Style = ErrorVisibilityStyle(nameof(MixerStatusModel.GeneralError))
        });

        DataTemplate template = new(typeof(MixerInputStatus));
        FrameworkElementFactory root = new(typeof(StackPanel));
        root.SetValue(MarginProperty, new Thickness(0, 2, 0, 4));

        FrameworkElementFactory header = new(typeof(DockPanel));
        FrameworkElementFactory state = new(typeof(TextBlock));
        state.SetBinding(TextBlock.TextProperty, new Binding(nameof(MixerInputStatus.StateText)));
        // The state is docked right and added first, so the heading, as the DockPanel's last
        // child, fills the remaining width and is trimmed with an ellipsis instead of pushing the
        // state out.
        state.SetValue(DockPanel.DockProperty, Dock.Right);
        state.SetValue(MarginProperty, new Thickness(12, 0, 0, 0));
        header.AppendChild(state);
        FrameworkElementFactory stream = new(typeof(TextBlock));
        stream.SetBinding(TextBlock.TextProperty, new Binding(nameof(MixerInputStatus.Heading)));
        stream.SetBinding(ToolTipProperty, new Binding(nameof(MixerInputStatus.Summary)));
        stream.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        header.AppendChild(stream);
        root.AppendChild(header);

        FrameworkElementFactory itemError = new(typeof(TextBlock));
        itemError.SetBinding(TextBlock.TextProperty, new Binding(nameof(MixerInputStatus.ErrorText)));
        itemError.SetResourceReference(StyleProperty, "AppValidationErrorTextStyle");
        FrameworkElementFactory errorBorder = new(typeof(Border));
        // The row's error border shows or hides according to LastError, while its text shows
        // ErrorText.
        errorBorder.SetValue(StyleProperty, ErrorVisibilityStyle(nameof(MixerInputStatus.LastError)));
        errorBorder.AppendChild(itemError);
        root.AppendChild(errorBorder);
        template.VisualTree = root;

        ItemsControl inputs = new() { ItemTemplate = template };
        inputs.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MixerStatusModel.Inputs)));
        panel.Children.Add(inputs);

        // Horizontal scrolling is disabled so the wrapping overview and error lines get a bounded
        // width.
        Child = new ScrollViewer
        {
            Content = panel,
            MaxHeight = 190,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Creates a Border style whose DataTrigger collapses the border while the named property, read
    /// from the border's DataContext, equals the empty string; any other value leaves it visible.
    /// </summary>
    private static Style ErrorVisibilityStyle(string property)
    {
        Style style = new(typeof(Border));
        DataTrigger trigger = new() { Binding = new Binding(property), Value = "" };
        trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        style.Triggers.Add(trigger);
        return style;
    }
}

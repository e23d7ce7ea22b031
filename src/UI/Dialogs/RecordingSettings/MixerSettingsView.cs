/*
 * The frame around a mixer console: a draggable header with the title and a close button, the
 * console, and an error line under it for messages the console's settings produce.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal sealed class MixerSettingsView : Border
{
    internal Button CaptionClose { get; }
    internal TextBlock Error { get; }

    internal MixerSettingsView(MixerConsoleView console)
    {
        MixerDialogPresentation.Surface(this);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(MixerDialogPresentation.Header("ミキサー", out var close));
        CaptionClose = close;
        CaptionClose.IsCancel = true;
        Grid.SetRow(console, 1);
        root.Children.Add(console);
        Error = new TextBlock { Margin = new Thickness(12, 4, 12, 8), TextWrapping = TextWrapping.Wrap, Foreground = MixerConsoleStyle.Color("#B42318") };
        Grid.SetRow(Error, 2);
        root.Children.Add(Error);
        Child = root;
    }
}

/*
 * Base of the tool windows opened beside a caption board (graphic recording preview, subtitle
 * editor). HeaderTitle and HeaderSubtitle make up the window title as "title — subtitle".
 * SetInitialLocation places a window that is about to open to the right of the window it was opened
 * from, or to its left when the right side leaves the screen, or centred on it when neither fits.
 */
using System.Windows;

namespace ZalreLia.UI.Shared.Controls;

public class ToolWindow : Window
{
    public static readonly DependencyProperty HeaderTitleProperty =
        DependencyProperty.Register(nameof(HeaderTitle), typeof(string), typeof(ToolWindow),
            new PropertyMetadata(string.Empty, (d, _) => ((ToolWindow)d).UpdateTitle()));

    public static readonly DependencyProperty HeaderSubtitleProperty =
        DependencyProperty.Register(nameof(HeaderSubtitle), typeof(string), typeof(ToolWindow),
            new PropertyMetadata(string.Empty, (d, _) => ((ToolWindow)d).UpdateTitle()));

    public string HeaderTitle
    {
        get => (string)GetValue(HeaderTitleProperty);
        set => SetValue(HeaderTitleProperty, value);
    }

    public string HeaderSubtitle
    {
        get => (string)GetValue(HeaderSubtitleProperty);
        set => SetValue(HeaderSubtitleProperty, value);
    }

    public void SetInitialLocation(Window? reference)
    {
        if (reference is null || !reference.IsLoaded)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return;
        }

        WindowStartupLocation = WindowStartupLocation.Manual;
        double referenceLeft = reference is CWindowBase windowBase ? windowBase.RealLeft : reference.Left;
        double referenceTop = reference is CWindowBase windowBaseTop ? windowBaseTop.RealTop : reference.Top;
        double width = double.IsNaN(Width) ? ActualWidth : Width;
        double height = double.IsNaN(Height) ? ActualHeight : Height;
        double screenLeft = SystemParameters.VirtualScreenLeft;
        double screenTop = SystemParameters.VirtualScreenTop;
        double screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
        double screenBottom = screenTop + SystemParameters.VirtualScreenHeight;

        double left = referenceLeft + reference.ActualWidth;
        if (left + width > screenRight)
        {
            left = referenceLeft - width;
        }
        if (left < screenLeft)
        {
            left = referenceLeft + (reference.ActualWidth - width) / 2;
        }

        Left = Math.Max(screenLeft, Math.Min(left, screenRight - width));
        Top = Math.Max(screenTop, Math.Min(referenceTop, screenBottom - height));
    }

    private void UpdateTitle()
    {
        Title = string.IsNullOrEmpty(HeaderSubtitle) ? HeaderTitle : HeaderTitle + " — " + HeaderSubtitle;
    }
}

/*
 * A see-through (layered) WPF window keeps the last frame it drew while it was hidden or
 * minimized, and can show that stale frame for a moment when it comes back. ClearRetainedFrame
 * makes such a window draw itself again before it is brought to the front.
 */
using System.Windows;

namespace ZalreLia.UI.Shared;

internal static class LayeredWindowPresentation
{
    public static void ClearRetainedFrame(Window window)
    {
        if (!window.AllowsTransparency)
        {
            return;
        }

        (window.Content as UIElement)?.InvalidateVisual();
        window.InvalidateVisual();
        window.UpdateLayout();
    }
}

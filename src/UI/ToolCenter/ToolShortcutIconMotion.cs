/*
 * Plays the navigation icon hover motion for one sidebar shortcut while the pointer is over it.
 * Suspend(true) settles the icon and ignores hover (used while the shortcut is dragged).
 */
using System.Windows;
using System.Windows.Input;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia.UI.ToolCenter;

internal sealed class ToolShortcutIconMotion : IDisposable
{
    private readonly FrameworkElement element;
    private bool suspended, disposed;

    internal ToolShortcutIconMotion(FrameworkElement element)
    {
        this.element = element;
        element.MouseEnter += Update;
        element.MouseLeave += Update;
    }

    internal void Suspend(bool value)
    {
        suspended = value;
        Update(null, null);
    }

    private void Update(object? sender, MouseEventArgs? e)
    {
        if (disposed) return;
        NavigationIconMotion.SetIsInteractionActive(ToolShortcutDragController.GetDragIcon(element), !suspended && element.IsMouseOver);
    }

    public void Dispose()
    {
        if (disposed) return;
        NavigationIconMotion.SetIsInteractionActive(ToolShortcutDragController.GetDragIcon(element), false);
        disposed = true;
        element.MouseEnter -= Update;
        element.MouseLeave -= Update;
    }
}

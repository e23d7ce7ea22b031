/*
 * Finds the remark behind a caption row's context menu: the menu takes its placement target's
 * data context, so the clicked item (or the menu above it) carries the row's DisplayMessage.
 */
using System.Windows;
using System.Windows.Controls;
using ZalreLia.Models;

namespace ZalreLia.UI.Shared;

internal static class MessageContextMenuHelper
{
    public static DisplayMessage? GetMessage(RoutedEventArgs e)
    {
        for (var element = e.Source as FrameworkElement; element is not null; element = element.Parent as FrameworkElement)
        {
            if (element.DataContext is DisplayMessage message)
                return message;
            if (element is ContextMenu menu)
                return (menu.PlacementTarget as FrameworkElement)?.DataContext as DisplayMessage;
        }
        return null;
    }
}

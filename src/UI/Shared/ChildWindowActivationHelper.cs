/*
 * Brings one companion child window forward for an owner window. The first child whose Visibility
 * matches the owner's is made topmost or activated, and failures are logged instead of thrown.
 */
using System.Windows;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.UI.Shared;

internal static class ChildWindowActivationHelper
{
    public static void RestoreTopmost(Window owner, bool isTopmost, params Window?[] childWindows)
    {
        if (owner is null) return;

        // The owner is set first and then the child, so the child ends up above an owner that has
        // just become topmost.
        owner.Topmost = isTopmost;
        WithFirstVisibleChild(owner, childWindows, childWindow => childWindow.Topmost = true);
    }

    public static void ActivateFirstVisible(Window owner, params Window?[] childWindows) =>
        WithFirstVisibleChild(owner, childWindows, childWindow => childWindow.Activate());

    private static void WithFirstVisibleChild(Window owner, Window?[] childWindows, Action<Window> action)
    {
        try
        {
            // The match is on equal Visibility, not on being visible. A null array, or one holding
            // only nulls, does nothing.
            var childWindow = childWindows?.FirstOrDefault(window => window is not null && window.Visibility == owner.Visibility);
            if (childWindow is not null) action(childWindow);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }
}

/*
 * Shows short toast messages in the window the user is working in, keeping one WPF UI snackbar
 * service and presenter per window in Hosts. ShowAsync runs on the dispatcher and picks an active
 * form window or a resolved owner. A CWindowBase may show the toast itself; otherwise a presenter
 * is registered on the window's first Grid on demand. Without a suitable window or grid, the
 * message falls back to a modal dialog through AppDialogService.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ZalreLia.UI.Shared;

/// <summary>Displays short success/failure messages with each window's own centered snackbar service.</summary>
public static class AppSnackbarService
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Keyed by window, and each entry is removed when its window closes, so closed windows are not
    /// kept referenced.
    /// </summary>
    private static readonly Dictionary<Window, WindowHost> Hosts = new();

    /// <summary>
    /// Form windows register up front; Dictionary.Add throws if the same window registers twice.
    /// </summary>
    internal static void RegisterForm(Window window, Grid surface) => Register(window, surface, true);

    private static WindowHost Register(Window window, Grid surface, bool form)
    {
        var host = new WindowHost { IsForm = form };
        // Forms get an 8 px margin on every side; overlays added on demand get 16 px at the sides
        // and bottom and 48 px at the top.
        host.Presenter.Margin = form ? new Thickness(8) : new Thickness(16, 48, 16, 16);
        // Spans every row and column, at least one of each, with the highest z-index, so the toast
        // floats over the whole grid.
        Grid.SetRowSpan(host.Presenter, Math.Max(1, surface.RowDefinitions.Count));
        Grid.SetColumnSpan(host.Presenter, Math.Max(1, surface.ColumnDefinitions.Count));
        Panel.SetZIndex(host.Presenter, int.MaxValue);
        surface.Children.Add(host.Presenter);
        host.Service.SetSnackbarPresenter(host.Presenter);
        Hosts.Add(window, host);
        window.Closed += (_, _) => Hosts.Remove(window);
        return host;
    }
    public static void Show(string message, Window? owner = null, ControlAppearance appearance = ControlAppearance.Light) =>
        _ = ShowAsync(message, owner, appearance);

    public static async Task ShowAsync(string message, Window? owner = null, ControlAppearance appearance = ControlAppearance.Light)
    {
        // Blank messages are ignored.
        if (string.IsNullOrWhiteSpace(message) || Application.Current?.Dispatcher is null) return;
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            await Application.Current.Dispatcher.InvokeAsync(() => ShowAsync(message, owner, appearance)).Task.Unwrap();
            return;
        }

        // An active visible form window wins over the given owner. With no match, the default pair
        // has a null Key, which falls through to ResolveOwner.
        var targetWindow = Hosts.FirstOrDefault(pair => pair.Value.IsForm && pair.Key.IsActive && pair.Key.IsVisible).Key
            ?? ResolveOwner(owner);

        // Windows deriving from CWindowBase can show the toast themselves; false continues to the
        // local host.
        if (targetWindow is CWindowBase managedWindow &&
            managedWindow.TryShowSnackbar(message, appearance, DefaultTimeout)) return;

        if (targetWindow is not null)
        {
            Hosts.TryGetValue(targetWindow, out var localHost);
            if (localHost is null)
            {
                // On first use in a non-form window, the first Grid found in its content becomes
                // the overlay host.
                var overlay = FindOverlayGrid(targetWindow.Content as DependencyObject);
                if (overlay is not null) localHost = Register(targetWindow, overlay, false);
            }
            if (localHost is not null)
            {
                // Skips a message identical to the one the presenter currently holds, so repeated
                // calls don't stack the same toast.
                if (Equals(localHost.Presenter.Content?.Content, message)) return;
                // Each toast closes after DefaultTimeout, five seconds.
                localHost.Service.Show(null, message, appearance, null, DefaultTimeout);
                // The window must define AppSnackbarMessageTemplate, because FindResource throws
                // when it is missing.
                if (localHost.Presenter.Content is not null)
                {
                    // Keep a compatible message presenter; the window can restyle it without changing this service.
                    localHost.Presenter.Content.ContentTemplate =
                        (DataTemplate)targetWindow.FindResource("AppSnackbarMessageTemplate");
                }
                return;
            }
        }

        // With no window or no Grid, the message is shown as a modal dialog instead of being
        // dropped.
        await AppDialogService.ShowMessageAsync(message, owner);
    }

    /// <summary>
    /// Unlike the dialog resolver, this prefers Application.Current.MainWindow before any other
    /// visible window.
    /// </summary>
    private static Window? ResolveOwner(Window? owner)
    {
        if (owner?.IsVisible == true) return owner;
        var activeWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive && window.IsVisible);
        if (activeWindow is not null) return activeWindow;
        if (Application.Current.MainWindow is { IsVisible: true } mainWindow) return mainWindow;
        return Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsVisible);
    }

    /// <summary>
    /// Depth-first, pre-order: returns the element itself if it is a Grid, else the first Grid
    /// among its descendants in child order.
    /// </summary>
    private static Grid? FindOverlayGrid(DependencyObject? element)
    {
        if (element is Grid grid) return grid;
        if (element is null) return null;
        var childCount = VisualTreeHelper.GetChildrenCount(element);
        for (var index = 0; index < childCount; index++)
        {
            var match = FindOverlayGrid(VisualTreeHelper.GetChild(element, index));
            if (match is not null) return match;
        }
        return null;
    }

    private sealed class WindowHost
    {
        /// <summary>
        /// Set only by RegisterForm; these are the only windows ShowAsync prefers over the given
        /// owner.
        /// </summary>
        internal bool IsForm;
        internal readonly SnackbarService Service = new();
        internal readonly SnackbarPresenter Presenter = new()
        { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, MaxWidth = 600 };
    }
}

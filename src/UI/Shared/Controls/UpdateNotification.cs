/*
 * The notice that a newer package of the app is being prepared or is ready. It follows the package
 * update monitor while it is loaded: nothing shows while the status is Hidden, a line of text while
 * Preparing, and the text with a restart button once Ready; the button restarts the app through
 * App.RequestRestart. Surface names the screen the notice stands on (the main view or the login
 * window). Texts come from the resources, with built-in English text when a key is missing.
 */
using System.Windows;
using System.Windows.Controls;
using ZalreLia.Services.Updates;

namespace ZalreLia.UI.Shared.Controls;

public sealed class UpdateNotification : UserControl
{
    private readonly IPackageUpdateStatusSource source;
    private readonly TextBlock message = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button restart = new() { Margin = new Thickness(8, 0, 0, 0) };

    public UpdateNotification() : this(PackageUpdateMonitor.Instance)
    {
    }

    internal UpdateNotification(IPackageUpdateStatusSource source)
    {
        this.source = source;
        message.SetResourceReference(TextBlock.ForegroundProperty, "AppForegroundBrush");
        restart.Content = Text("UpdateNotificationRestart", "Restart");
        restart.Click += (_, _) => App.RequestRestart();
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 4) };
        panel.Children.Add(message);
        panel.Children.Add(restart);
        Content = panel;
        Visibility = Visibility.Collapsed;
        Loaded += (_, _) => { source.Changed += OnChanged; Refresh(); };
        Unloaded += (_, _) => source.Changed -= OnChanged;
    }

    public UpdateNotificationSurface Surface { get; set; }

    // The monitor raises Changed on its own thread.
    private void OnChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(Refresh);

    private void Refresh()
    {
        var status = source.Status;
        Visibility = status == PackageUpdateStatus.Hidden ? Visibility.Collapsed : Visibility.Visible;
        message.Text = status == PackageUpdateStatus.Ready
            ? Text("UpdateNotificationReady", "A new version is ready. Restart to use it.")
            : Text("UpdateNotificationPreparing", "Preparing a new version...");
        restart.Visibility = status == PackageUpdateStatus.Ready ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string Text(string key, string fallback) =>
        Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture) ?? fallback;
}

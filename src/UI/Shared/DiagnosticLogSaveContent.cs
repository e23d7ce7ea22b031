/*
 * Error dialog content with a "save log" action: the given message, a button that writes the
 * stored diagnostic log to a file the user picks, and a line telling how the save went. Text looks
 * the action's strings up in the app resources and shows the key when one is missing.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.UI.Shared;

internal static class DiagnosticLogSaveContent
{
    private static int saving;

    internal static FrameworkElement Create(FrameworkElement message, Func<Window?> owner)
    {
        var status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var button = new Button { Content = Text("DiagnosticLogSave"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        button.Click += (_, _) =>
        {
            var result = Save(owner());
            if (result == DiagnosticSaveResult.Canceled || result == DiagnosticSaveResult.Busy) return;
            status.Text = Text(result switch
            {
                DiagnosticSaveResult.Saved => "DiagnosticLogSaved",
                DiagnosticSaveResult.Empty => "DiagnosticLogEmpty",
                _ => "DiagnosticLogSaveFailed",
            });
            status.Visibility = Visibility.Visible;
        };
        var panel = new StackPanel();
        panel.Children.Add(message);
        panel.Children.Add(button);
        panel.Children.Add(status);
        return panel;
    }

    internal static string Text(string key) =>
        Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture) ?? key;

    /// <summary>
    /// One save at a time; a second click while the file dialog is open does nothing.
    /// </summary>
    private static DiagnosticSaveResult Save(Window? owner)
    {
        if (Interlocked.Exchange(ref saving, 1) != 0) return DiagnosticSaveResult.Busy;
        try
        {
            var snapshot = DiagnosticLogStore.Capture();
            if (!snapshot.HasEntries) return DiagnosticSaveResult.Empty;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                DefaultExt = "log",
                Filter = "Log files (*.log)|*.log|All files (*.*)|*.*",
                FileName = $"Diagnostic_{DateTime.Now:yyyyMMdd_HHmmss}.log",
                OverwritePrompt = false,
            };
            if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != true) return DiagnosticSaveResult.Canceled;
            DiagnosticLogStore.SaveNew(dialog.FileName, snapshot);
            return DiagnosticSaveResult.Saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return DiagnosticSaveResult.Failed;
        }
        finally
        {
            Interlocked.Exchange(ref saving, 0);
        }
    }
}

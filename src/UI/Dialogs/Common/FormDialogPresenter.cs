/*
 * Shows a form dialog in its host window. Like the app's message dialogs, it lowers the primary
 * caption board while the dialog is open, unless the dialog sits in that board, so a topmost board
 * cannot cover it, and restores the board's topmost state afterwards.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace ZalreLia.UI.Dialogs.Common;

public static class FormDialogPresenter
{
    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        var panel = MainWindow.Instance?.GetPrimaryBoardDialogOwner() as PanelStream;
        if (panel is not null && dialog.DialogHostEx is not null && ReferenceEquals(Window.GetWindow(dialog.DialogHostEx), panel))
        {
            panel = null;
        }

        if (panel is not null && panel.IsVisible) panel.Topmost = false;
        try
        {
            return await dialog.ShowAsync();
        }
        finally
        {
            if (panel is not null && panel.IsVisible) panel.Topmost = panel.CurrentTopMostState;
        }
    }
}

/*
 * A form dialog whose primary button runs SubmitAsync instead of closing at once. While it runs
 * the primary button is disabled, so a second press cannot start it again; true closes the dialog
 * with Primary, false keeps it open for corrections, and an exception is logged and reported
 * through ShowUnexpectedError. Notifications go to the window holding the dialog host.
 */
using System.Windows;
using Wpf.Ui.Controls;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.UI.Shared;

namespace ZalreLia.UI.Dialogs.Common;

public class AsyncFormContentDialog : FormContentDialog
{
    private bool isSubmitting;

    public AsyncFormContentDialog(ContentDialogHost dialogHost)
    {
        DialogHostEx = dialogHost;
    }

    /// <summary>The window that holds the dialog host, or null before it is in a window.</summary>
    protected Window? NotificationOwner => DialogHostEx is null ? Window.GetWindow(this) : Window.GetWindow(DialogHostEx);

    /// <summary>Runs the form's work; true closes the dialog with Primary.</summary>
    protected virtual Task<bool> SubmitAsync() => Task.FromResult(true);

    protected virtual void ShowUnexpectedError()
    {
        ShowNotification(MessageDefault.CommonMessage);
    }

    protected void ShowNotification(string message)
    {
        AppSnackbarService.Show(message, NotificationOwner);
    }

    protected override async void OnButtonClick(ContentDialogButton button)
    {
        if (button != ContentDialogButton.Primary)
        {
            base.OnButtonClick(button);
            return;
        }

        if (isSubmitting)
        {
            return;
        }

        isSubmitting = true;
        IsPrimaryButtonEnabled = false;
        try
        {
            if (await SubmitAsync())
            {
                Hide(ContentDialogResult.Primary);
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            ShowUnexpectedError();
        }
        finally
        {
            IsPrimaryButtonEnabled = true;
            isSubmitting = false;
        }
    }
}

/*
 * The caption-log viewer's notices. A notice given a display time appears as a toast, which closes
 * by itself; one without as the app's message dialog. The yes/no
 * question blocks until answered, keeps the answer in Results, and holds IsThreadLocked while it is
 * open so a second question cannot open on top of it.
 */
using System.Windows;
using ZalreLia.UI.Shared;

namespace ZalreLia.Controls
{
    internal static class CPanelAlertMsgWindow
    {
        public static MessageBoxResult Results { get; private set; }

        public static bool IsThreadLocked { get; private set; }

        public static void ShowModalDialogOK(string title, string message) =>
            _ = AppDialogService.ShowMessageAsync(message, null, null, title);

        public static void ShowModalDialogOK(string title, string message, int position, int timeoutMilliseconds) =>
            AppSnackbarService.Show(message);

        public static void ShowModalDialogNG(Window owner, string message, string title) =>
            _ = AppDialogService.ShowErrorAsync(message, owner, title);

        public static void ShowModalDialogNG(string title, string message, int position, int timeoutMilliseconds) =>
            AppSnackbarService.Show(message, null, Wpf.Ui.Controls.ControlAppearance.Secondary);

        public static MessageBoxResult ShowModalDialogYesNo(string title, string message)
        {
            IsThreadLocked = true;
            try
            {
                Results = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                return Results;
            }
            finally
            {
                IsThreadLocked = false;
            }
        }
    }
}

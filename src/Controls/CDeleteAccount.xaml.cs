/*
 * Asks for the current password and sends it to the account-deletion endpoint; on success
 * ShowSettingAsync hands off to the main window's deleted-account message. SubmitAsync checks in a
 * fixed order and stops at the first failure: blank input, network, session token, then the
 * request. Server error texts get the ※ prefix and appear inline for 400 and 401, or as a
 * notification otherwise.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Wpf.Ui.Controls;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Dialogs.Common;

namespace ZalreLia.Controls
{
    /// <summary>
    /// CDeleteAccount.xaml の相互作用ロジック
    /// </summary>
    public partial class CDeleteAccount : AsyncFormContentDialog
    {
        private readonly MainWindow mainWindow; //mainWindow


        /// <summary>
        /// 退会 の初期化
        /// </summary>
        public CDeleteAccount(ContentDialogHost dialogHost, MainWindow mainWindow) : base(dialogHost)
        {
            this.mainWindow = mainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// パスワード入力画面を初期化して表示する。
        /// </summary>
        /// <returns>ダイアログ表示の完了。</returns>
        public async Task ShowSettingAsync()
        {
            // Clears the password and the error line, so nothing from an earlier showing remains.
            CurPwInput.Clear();
            Error.Visibility = System.Windows.Visibility.Collapsed;
            if (await ShowAsync() == ContentDialogResult.Primary)
            {
                mainWindow.OpenDeletedAcoountMessage();
            }
        }

        protected override async Task<bool> SubmitAsync()
        {
            Error.Visibility = System.Windows.Visibility.Collapsed;
            string currentPassword = CurPwInput.Password;
            // Blank or whitespace-only input is reported with the incorrect-password text and
            // never sent. No local comparison is made, so the server alone decides whether the
            // password is correct.
            if (string.IsNullOrWhiteSpace(currentPassword))
            {
                ShowError(Properties.Resources.IncorrectPassword);
                return false;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ShowNotification(MessageDefault.NetworkDisconnect);
                return false;
            }

            // Without a session token the dialog closes with None, so the deleted-account message
            // is not shown.
            if (!TokenEx.HasSessionToken())
            {
                Hide(ContentDialogResult.None);
                mainWindow.OpenAlertTimeout();
                return false;
            }

            // The password was read on the UI thread above; only the request runs on the worker.
            var result = await Task.Run(() =>
            {
                var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                return mainWindow.ApiContext.DeleteAccount.PostWithHeaderCall(
                    headers,
                    "\"password\":\"{0}\"",
                    currentPassword);
            });

            if (result.StatusCode == HttpStatusCode.OK)
            {
                return true;
            }

            if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                ZalreLia.UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage(
                    NotificationOwner ?? (System.Windows.Window)mainWindow);
                return false;
            }

            string message = MessageDefault.CommonMessage;
            try
            {
                // Keeps the generic message when the body has no error_discription; a body that is
                // not JSON is logged as a warning.
                message = JsonConvert.DeserializeObject<APIErrResponse>(result.Message)?.error_discription ?? message;
            }
            catch (JsonException ex)
            {
                ClsLog.Warn("Delete account error response was not JSON: " + ex.Message);
            }

            // Statuses 400 and 401 are shown under the password box; every other status becomes a
            // notification.
            if (result.StatusCode == HttpStatusCode.BadRequest ||
                result.StatusCode == HttpStatusCode.Unauthorized)
            {
                ShowError(NormalizeError(message));
            }
            else
            {
                ShowNotification(NormalizeError(message));
            }
            return false;
        }

        protected override void ShowUnexpectedError()
        {
            ShowNotification(MessageDefault.CommonMessage);
        }

        private void ShowError(string message)
        {
            Error.Text = message;
            Error.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Strips the double quotes at both ends and adds ※ only when it is missing; for example,
        /// Wrong in quotes becomes ※Wrong.
        /// </summary>
        private static string NormalizeError(string message)
        {
            string normalized = (message ?? string.Empty).Trim('"');
            return normalized.StartsWith("※", StringComparison.Ordinal) ? normalized : "※" + normalized;
        }
    }
}

/*
 * Edits the user name, sends it with the user's code to the server, and returns the resulting name
 * to the caller. ShowSettingAsync stores the given name in a field that SubmitAsync overwrites
 * only after a successful response, so a cancelled or failed dialog returns the original value.
 * The input is trimmed and checked for emptiness before the network and session checks. Server
 * errors appear inline for 400 and 422, or as a notification otherwise.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Wpf.Ui.Controls;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Dialogs.Common;

namespace ZalreLia.Controls
{
    /// <summary>
    /// CChangeUserName.xaml の相互作用ロジック
    /// </summary>
    public partial class CChangeUserName : AsyncFormContentDialog
    {
        private readonly MainWindow mainWindow; //mainWindow
        /// <summary>
        /// Holds the value ShowSettingAsync returns; it is replaced only when the server accepts
        /// the change.
        /// </summary>
        private string name; //名称


        /// <summary>
        /// CChangeUserの初期化
        /// </summary>
        public CChangeUserName(ContentDialogHost dialogHost, MainWindow mainWindow)
            : base(dialogHost)
        {
            this.mainWindow = mainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// ユーザー情報を初期化して表示する
        /// </summary>
        /// <param name="userName">ユーザー名</param>
        /// <returns>更新後のユーザー名。キャンセル時は元の値</returns>
        public async Task<string> ShowSettingAsync(string userName)
        {
            name = userName;
            UserNameInput.Text = userName;
            Error.Visibility = System.Windows.Visibility.Collapsed;

            if (await ShowAsync() == ContentDialogResult.Primary)
            {
                new CAlertMsg(mainWindow, true)
                {
                    msgLogo = { Glyph = "\uE73E" },
                    txtMessage = { Text = Properties.Resources.UserNameChanged }
                }.Show();
            }
            return name;
        }

        protected override async Task<bool> SubmitAsync()
        {
            Error.Visibility = System.Windows.Visibility.Collapsed;
            // The same trimmed value is validated and sent, so surrounding spaces never reach the
            // server, and whitespace-only input counts as empty.
            string input = UserNameInput.Text.Trim();

            if (string.IsNullOrEmpty(input))
            {
                ShowError(Properties.Resources.EnterUserName);
                return false;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ShowNotification(MessageDefault.NetworkDisconnect);
                return false;
            }

            // With no session token the dialog closes with None, so ShowSettingAsync shows no
            // success alert and returns the original name.
            if (!TokenEx.HasSessionToken())
            {
                Hide(ContentDialogResult.None);
                mainWindow.OpenAlertTimeout();
                return false;
            }

            var result = await Task.Run(() =>
            {
                var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                // Both values are escaped before they go between the template's quotes, so quotes
                // in the name cannot alter the JSON body.
                return mainWindow.ApiContext.ChangeUserNameCommonVersion.PostWithHeaderCall(
                    headers,
                    "\"user_code\":\"{0}\",\"name\":\"{1}\"",
                    AppContext.User.UserCode,
                    input);
            });

            if (result.StatusCode == HttpStatusCode.OK)
            {
                // Updates the returned field and the shared user; the password rules compare new
                // passwords against this user name.
                name = input;
                AppContext.User.UserName = input;
                return true;
            }

            if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                ZalreLia.UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage(
                    NotificationOwner ?? (System.Windows.Window)mainWindow);
                return false;
            }

            string message = Properties.Resources.UserNameChangeFailed;
            try
            {
                message = JsonConvert.DeserializeObject<APIErrResponse>(result.Message)?.error_discription ?? message;
            }
            catch (JsonException)
            {
            }

            if (result.StatusCode == HttpStatusCode.BadRequest ||
                result.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                // No ※ prefix is added here; only the double quotes at both ends are removed.
                ShowError(message.Trim('"'));
            }
            else
            {
                ShowNotification(message.Trim('"'));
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
    }
}

/*
 * Collects the current password and a new password twice, checks them against local character,
 * length and content rules, and sends the change to the server as a PATCH. SubmitAsync checks in a
 * fixed order and stops at the first failure: network, session token, the per-box rules, the
 * relationship between the boxes, then the request. A successful change is written both to the
 * stored user info and to AppContext.User, which the later current-password check compares
 * against. Server error texts get the ※ prefix and appear inline for 400 and 422, or as a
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
using ZalreLia.Infrastructure.Validation;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Dialogs.Common;

namespace ZalreLia.Controls
{
    /// <summary>
    /// CChangePassword.xaml の相互作用ロジック
    /// </summary>
    public partial class CChangePassword : AsyncFormContentDialog
    {
        private readonly MainWindow mainWindow; //mainWindow

        /// <summary>
        /// CChangePasswordの初期化
        /// </summary>
        public CChangePassword(ContentDialogHost dialogHost, MainWindow mainWindow) : base(dialogHost)
        {
            this.mainWindow = mainWindow;

            InitializeComponent();
        }

        /// <summary>
        /// パスワード変更画面を初期化して表示する。
        /// </summary>
        /// <returns>ダイアログ表示の完了。</returns>
        public async Task ShowSettingAsync()
        {
            // Clears all three boxes and every error line, so nothing from an earlier showing
            // remains.
            ResetUi();
            // The success alert appears only for a Primary result; the session-timeout path hides
            // with None, so it never shows success.
            if (await ShowAsync() == ContentDialogResult.Primary)
            {
                new CAlertMsg(mainWindow, true)
                {
                    msgLogo = { Glyph = "\uE73E" },
                    txtMessage = { Text = Properties.Resources.PasswordSetSuccessfully }
                }.Show();
            }
        }

        protected override async Task<bool> SubmitAsync()
        {
            ResetErrors();

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ShowApiError(MessageDefault.NetworkDisconnect);
                return false;
            }

            // Without a session token no request is made; the dialog is hidden and the timeout
            // alert is shown instead.
            if (!TokenEx.HasSessionToken())
            {
                Hide(ContentDialogResult.None);
                mainWindow.OpenAlertTimeout();
                return false;
            }

            // The || chain stops at the first failing box, so only one error line shows at a time,
            // and the relationship checks run only after all three boxes pass the individual
            // rules.
            if (!ValidatePassword(CurPwInput, CurPwError) ||
                !ValidatePassword(NewPwInput, NewPwError) ||
                !ValidatePassword(NewPwConfirmInput, NewPwConfirmError) ||
                !ValidatePasswordRelationship())
            {
                return false;
            }

            // The passwords are read here on the UI thread because WPF controls cannot be read
            // from the Task.Run worker below.
            string currentPassword = CurPwInput.Password;
            string newPassword = NewPwInput.Password;
            var result = await Task.Run(() =>
            {
                var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                // The values are escaped before filling the template, so a quote or backslash in a
                // password cannot alter the JSON body.
                return mainWindow.ApiContext.PasswordResetModelCommonVersion.PatchWithHeaderCall(
                    headers,
                    "\"password\":\"{0}\",\"new_password\":\"{1}\"",
                    currentPassword,
                    newPassword);
            });

            if (result.StatusCode == HttpStatusCode.OK)
            {
                // Both stores are updated, so the next current-password check compares against the
                // new value.
                var userInfo = ConfigurationManagerEx.GetUserInfoDecryption();
                userInfo.Password = newPassword;
                ConfigurationManagerEx.SaveUserInfo(userInfo);
                AppContext.User.Password = newPassword;
                return true;
            }

            if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                ZalreLia.UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage(
                    NotificationOwner ?? (System.Windows.Window)mainWindow);
                return false;
            }

            string message = Properties.Resources.PasswordChangeFailed;
            try
            {
                message = JsonConvert.DeserializeObject<APIErrResponse>(result.Message)?.error_discription ?? message;
            }
            catch (JsonException)
            {
            }

            // Statuses 400 and 422 go to the inline line under the form; every other status
            // becomes a notification.
            if (result.StatusCode == HttpStatusCode.BadRequest ||
                result.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                ApiReqError.Text = NormalizeError(message);
                ApiReqError.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ShowApiError(NormalizeError(message));
            }

            return false;
        }

        protected override void ShowUnexpectedError()
        {
            ShowApiError(Properties.Resources.PasswordChangeFailed);
        }

        /// <summary>
        /// Returns true when every rule passes; otherwise it writes the first failing rule's
        /// message into the given error line. The rules run in order: not blank, only allowed
        /// characters, at least 8 characters, not containing the email's local part or the user
        /// name, then at least one letter and one digit. For example, "abcdefgh" fails only the
        /// last rule because it has no digit, provided the user's email and name do not appear in
        /// it.
        /// </summary>
        private bool ValidatePassword(System.Windows.Controls.PasswordBox input, System.Windows.Controls.TextBlock error)
        {
            string password = input.Password;
            string? message = null;

            if (string.IsNullOrWhiteSpace(password))
            {
                message = MessageDefault.EmptyValue;
            }
            else if (!RegexPolicy.IsMatch(password, "^[a-zA-Z0-9!-/:-@¥[-`{-~]+$"))
            {
                message = Properties.Resources.PasswordCharacterRestriction;
            }
            else if (password.Length < 8)
            {
                message = Properties.Resources.PasswordMinLength;
            }
            else if (password.Contains(AppContext.User.Email.Split('@')[0]))
            {
                message = Properties.Resources.PasswordContainsEmail;
            }
            else if (password.Contains(AppContext.User.UserName))
            {
                message = Properties.Resources.PasswordContainsUserName;
            }
            else if (!RegexPolicy.IsMatch(password, "[a-zA-Z]") || !RegexPolicy.IsMatch(password, "[0-9]"))
            {
                message = Properties.Resources.PasswordAlphaNumericRequirement;
            }

            if (message is null)
            {
                return true;
            }

            error.Text = message;
            error.Visibility = System.Windows.Visibility.Visible;
            return false;
        }

        /// <summary>
        /// Compares trimmed values in three steps: the current password must equal the one held in
        /// AppContext.User, it must differ from the new password, and the new password must equal
        /// its confirmation.
        /// </summary>
        private bool ValidatePasswordRelationship()
        {
            string currentPassword = CurPwInput.Password.Trim();
            string newPassword = NewPwInput.Password.Trim();

            if (!currentPassword.Equals(AppContext.User.Password))
            {
                CurPwError.Text = Properties.Resources.CurrentPasswordIncorrect;
                CurPwError.Visibility = System.Windows.Visibility.Visible;
                return false;
            }

            if (currentPassword.Equals(newPassword))
            {
                NewPwError.Text = Properties.Resources.NewPasswordSameAsCurrentPassword;
                NewPwError.Visibility = System.Windows.Visibility.Visible;
                return false;
            }

            if (!newPassword.Equals(NewPwConfirmInput.Password.Trim()))
            {
                NewPwConfirmError.Text = Properties.Resources.NewPasswordMismatchConfirmationPassword;
                NewPwConfirmError.Visibility = System.Windows.Visibility.Visible;
                return false;
            }

            return true;
        }

        private void ResetUi()
        {
            CurPwInput.Clear();
            NewPwInput.Clear();
            NewPwConfirmInput.Clear();
            ResetErrors();
        }

        private void ResetErrors()
        {
            ApiReqError.Visibility = System.Windows.Visibility.Collapsed;
            CurPwError.Visibility = System.Windows.Visibility.Collapsed;
            NewPwError.Visibility = System.Windows.Visibility.Collapsed;
            NewPwConfirmError.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void ShowApiError(string message)
        {
            ShowNotification(message);
        }

        /// <summary>
        /// Strips the double quotes at both ends and adds ※ only when it is missing; for example,
        /// "Invalid" in quotes becomes ※Invalid, and ※Invalid stays unchanged.
        /// </summary>
        private static string NormalizeError(string message)
        {
            string normalized = (message ?? string.Empty).Trim('"');
            return normalized.StartsWith("※", StringComparison.Ordinal) ? normalized : "※" + normalized;
        }
    }
}

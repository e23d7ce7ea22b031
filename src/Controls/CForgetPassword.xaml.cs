/*
 * Collects a password-reset request (an optional lite mode, a group code and an e-mail address),
 * checks it locally, then posts it on a worker thread and turns the HTTP status into success or an
 * error shown to the user. ShowSettingAsync clears the form before every showing and waits for the
 * dialog. When the dialog ends with the primary result, it shows a confirmation alert over the
 * login window. SubmitAsync returns true only for a 200 response. Every other outcome shows its
 * reason, either inline or as a notification, and returns false.
 */
using Newtonsoft.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using Wpf.Ui.Controls;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.UI.Dialogs.Common;
using ZalreLia.UI.Shared;
using ZalreLia.Infrastructure.Logging;
using Wpf.Ui;

namespace ZalreLia.Controls
{
    public partial class CForgetPassword : AsyncFormContentDialog
    {
        private readonly Login loginWindow;

        public CForgetPassword(ContentDialogHost dialogHost, Login loginWindow)
            : base(dialogHost)
        {
            this.loginWindow = loginWindow;
            InitializeComponent();
        }

        public async Task ShowSettingAsync()
        {
            ResetUi();

            // The sent-mail alert appears only when the dialog closes through its primary action.
            // Cancelling shows nothing.
            if (await ShowAsync() == ContentDialogResult.Primary)
            {
                new CAlertMsg(loginWindow, true)
                {
                    msgLogo = { Glyph = "\uE73E" },
                    txtMessage = { Text = Properties.Resources.EmailSent }
                }.Show();
            }
        }

        protected override async Task<bool> SubmitAsync()
        {
            // Clears messages left from an earlier attempt, so only the result of this attempt is
            // visible.
            ResetErrors();

            bool liteRequest = CheckLite.IsChecked == true;
            string groupId = GroupIdInput.Text.Trim();
            string email = MailAddressInput.Text.Trim();

            // The checks stop at the first failure in a fixed order: network, group code, empty
            // e-mail, then e-mail format. Only one error is shown at a time.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ShowApiError(MessageDefault.NetworkDisconnect);
                return false;
            }

            // In lite mode the group code is not required, because a fixed code replaces whatever
            // was typed.
            if (!liteRequest && string.IsNullOrEmpty(groupId))
            {
                GroupIdError.Text = Properties.Resources.EnterGroupID;
                GroupIdError.Visibility = Visibility.Visible;
                return false;
            }

            if (string.IsNullOrEmpty(email))
            {
                MailAddressError.Text = Properties.Resources.EnterEmail;
                MailAddressError.Visibility = Visibility.Visible;
                return false;
            }

            if (!new com.dominicsayers.isemail.IsEMail().IsEmailValid(email))
            {
                MailAddressError.Text = Properties.Resources.InvalidEmailFormat;
                MailAddressError.Visibility = Visibility.Visible;
                return false;
            }

            if (liteRequest)
            {
                groupId = "deh_12345";
            }

            // Lite requests always use V1. One specific group code selects V2, and every other
            // code selects V0.
            SchemaVersionEnum version = liteRequest
                ? SchemaVersionEnum.V1
                : groupId == "EQU_75167"
                    ? SchemaVersionEnum.V2
                    : SchemaVersionEnum.V0;

            // The request runs off the UI thread. The arguments follow the placeholder order of
            // the template: the e-mail fills {0} and the group code fills {1}.
            Result<ReissuePasswordModel>? result = await Task.Run(() =>
            {
                ApiContext apiContext = new ApiContext(version);
                return apiContext.ReissuePasswordModelCommonVersion.PostCall(
                    "\"to\":\"{0}\",\"group_code\":\"{1}\"",
                    email,
                    groupId);
            });

            if (result.StatusCode == HttpStatusCode.OK)
            {
                return true;
            }

            if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                PopupHelper.ShowProxyAuthenticationRequiredMessage(NotificationOwner ?? loginWindow);
                return false;
            }

            string error = Properties.Resources.PasswordResetFailed;
            try
            {
                // The response body is read as an error object. If it parses to null or has no
                // description, the generic reset-failure text stays.
                error = JsonConvert.DeserializeObject<APIErrResponse>(result.Message)?.error_discription
                    ?? error;
            }
            catch (JsonException ex)
            {
                // A body that is not JSON is logged, and the fallback text is kept.
                ClsLog.Warn("Password reset error response was not JSON: " + ex.Message);
            }

            // Validation-style statuses (400 and 422) show inline above the form. All other
            // failures go to a notification. Trim removes surrounding quote characters, so "\"Bad
            // code\"" displays as Bad code.
            if (result.StatusCode == HttpStatusCode.BadRequest ||
                result.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                ApiError.Text = error.Trim('"');
                ApiError.Visibility = Visibility.Visible;
            }
            else
            {
                ShowApiError(error.Trim('"'));
            }

            return false;
        }

        protected override void ShowUnexpectedError()
        {
            ShowApiError(Properties.Resources.PasswordResetFailed);
        }

        /// <summary>
        /// Hides the group-code field while lite mode is checked, because that input is ignored
        /// then.
        /// </summary>
        private void CheckLiteChanged(object sender, RoutedEventArgs e)
        {
            GroupSection.Visibility = CheckLite.IsChecked == true
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Setting the visibility explicitly covers the case where the box was already unchecked,
        /// since no Unchecked event would fire to restore the section.
        /// </summary>
        private void ResetUi()
        {
            CheckLite.IsChecked = false;
            GroupIdInput.Clear();
            MailAddressInput.Clear();
            GroupSection.Visibility = Visibility.Visible;
            ResetErrors();
        }

        private void ResetErrors()
        {
            ApiError.Visibility = Visibility.Collapsed;
            GroupIdError.Visibility = Visibility.Collapsed;
            MailAddressError.Visibility = Visibility.Collapsed;
        }

        private void ShowApiError(string message)
        {
            ShowNotification(message);
        }
    }
}

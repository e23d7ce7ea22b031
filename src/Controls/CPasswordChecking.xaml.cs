/*
 * Asks for a meeting password in a content dialog, checks it with the server and keeps accepted
 * passwords in MeetingPasswordService. The key is the user code, a pipe, then the meeting id.
 * ShowSettingAsync first tries the saved password silently and shows the dialog only if that
 * fails; SubmitAsync then checks each password the user submits. Outcomes reach the caller through
 * the five handlers passed to the constructor, and the static members expose the saved-password
 * store to other code.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.Dialogs.Common;
using ZalreLia.UI.Shared;
using Window = System.Windows.Window;

namespace ZalreLia.Controls
{
    /// <summary>
    /// CPasswordChecking.xaml の相互作用ロジック
    /// </summary>
    public partial class CPasswordChecking : AsyncFormContentDialog
    {
        /// <summary>
        /// Handlers get this dialog as sender. Success events carry the checked password, while
        /// failure and cancel events pass null arguments.
        /// </summary>
        public delegate void PasswordEventHandler(object sender, PasswordEventArgs e);
        public class PasswordEventArgs : EventArgs
        {
            public string password;
        }
        private readonly string meetingId;
        private readonly PasswordEventHandler checkingRequestSuccess;
        private readonly PasswordEventHandler checkingRequestFailure;
        private readonly PasswordEventHandler cancelTrigger;
        private readonly PasswordEventHandler autoCheckingRequestSuccess;
        private readonly PasswordEventHandler autoCheckingRequestFailure;
        /// <summary>
        /// Set when SubmitAsync hides the dialog for an expired token, so ShowSettingAsync does not
        /// also raise cancelTrigger.
        /// </summary>
        private bool suppressCancelTrigger;

        public CPasswordChecking(Wpf.Ui.Controls.ContentDialogHost dialogHost, string meetingId, PasswordEventHandler checkingRequestSuccess, PasswordEventHandler checkingRequestFailure, PasswordEventHandler cancelTrigger, PasswordEventHandler autoCheckingRequestSuccess, PasswordEventHandler autoCheckingRequestFailure) : base(dialogHost)
        {
            this.meetingId = meetingId;
            this.checkingRequestSuccess = checkingRequestSuccess;
            this.checkingRequestFailure = checkingRequestFailure;
            this.cancelTrigger = cancelTrigger;
            this.autoCheckingRequestSuccess = autoCheckingRequestSuccess;
            this.autoCheckingRequestFailure = autoCheckingRequestFailure;

            InitializeComponent();
        }

        /// <summary>
        /// Resets the flag, the input and the error text on every call, so the same instance can be
        /// shown again. Returns right away when the saved password is accepted, and the dialog is
        /// then never opened.
        /// </summary>
        public async Task ShowSettingAsync()
        {
            suppressCancelTrigger = false;

            PassBoxInput.Clear();
            TxtBError.Visibility = Visibility.Collapsed;

            if (await AutoCheckingRequestWithLogAsync())
            {
                return;
            }

            // Any result other than Primary raises cancelTrigger, unless suppressCancelTrigger was
            // set during this showing.
            var result = await ShowAsync();
            if (result != Wpf.Ui.Controls.ContentDialogResult.Primary && !suppressCancelTrigger)
            {
                cancelTrigger?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Returns true only when the server confirms the password. The token check comes first, so
        /// an expired session hides the dialog and opens the timeout alert instead of sending a
        /// request.
        /// </summary>
        protected override async Task<bool> SubmitAsync()
        {
            TxtBError.Visibility = Visibility.Collapsed;

            if (!ZalreLia.Extensions.TokenEx.CheckToken(MainWindow.Instance.ApiContext))
            {
                suppressCancelTrigger = true;
                Hide(Wpf.Ui.Controls.ContentDialogResult.None);
                MainWindow.Instance.OpenAlertTimeout();
                return false;
            }

            var s = PassBoxInput.Password;
            if (s.Length == 0)
            {
                ShowError(ZalreLia.Contanst.MessageDefault.EmptyValue);
                return false;
            }

            // Task.Run keeps the blocking call off the UI thread, and the await resumes on the
            // captured context for the control updates below.
            var result = await Task.Run(() => MainWindow.Instance.ApiContext.PasswordCheckingRequestFullVersion.PostCall(
                @"""user_code"":""{0}"",""meeting_id"":""{1}"",""password"":""{2}""",
                AppContext.User.UserCode, meetingId, s));

            // Acceptance needs transport success, HTTP 200 and a true result flag. A 200 with a
            // false flag means a wrong password, and a proxy authentication reply returns without
            // clearing anything. Every other outcome shows the server message, or the common one
            // when that message is blank.
            if (result.Success && result.StatusCode == System.Net.HttpStatusCode.OK && result.Data.result)
            {
                // Only a server-accepted password is stored, so the next ShowSettingAsync for this
                // user and meeting can skip the dialog.
                MeetingPasswordService.StorePassword(AppContext.User.UserCode + "|" + meetingId, s);
                checkingRequestSuccess?.Invoke(this, new PasswordEventArgs { password = s });
                return true;
            }
            else if (result.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
            {
                PopupHelper.ShowProxyAuthenticationRequiredMessage(NotificationOwner ?? MainWindow.Instance);
                return false;
            }
            else if (result.Success && result.StatusCode == System.Net.HttpStatusCode.OK)
            {
                ShowError(ZalreLia.Contanst.MessageDefault.WrongPassword);
            }
            else
            {
                ShowNotification(string.IsNullOrWhiteSpace(result.Message)
                    ? ZalreLia.Contanst.MessageDefault.CommonMessage
                    : result.Message);
            }
            // After a wrong password or an error, the box is cleared and any saved password for
            // this meeting is dropped before failure is reported.
            PassBoxInput.Clear();
            MeetingPasswordService.RemovePassword(AppContext.User.UserCode + "|" + meetingId);
            checkingRequestFailure?.Invoke(this, null);

            return false;
        }

        protected override void ShowUnexpectedError()
        {
            ShowNotification(ZalreLia.Contanst.MessageDefault.CommonMessage);
        }

        /// <summary>
        /// Tries the stored password for this user and meeting against the same endpoint and body
        /// template that SubmitAsync uses.
        /// </summary>
        private async Task<bool> AutoCheckingRequestWithLogAsync()
        {
            var password = MeetingPasswordService.GetSavedPassword(AppContext.User.UserCode + "|" + meetingId);
            if (string.IsNullOrEmpty(password))
            {
                return false;
            }

            var result = await Task.Run(() => MainWindow.Instance.ApiContext.PasswordCheckingRequestFullVersion.PostCall(
                @"""user_code"":""{0}"",""meeting_id"":""{1}"",""password"":""{2}""",
                AppContext.User.UserCode, meetingId, password));

            if (result.Success && result.StatusCode == System.Net.HttpStatusCode.OK && result.Data.result)
            {
                autoCheckingRequestSuccess?.Invoke(this, new PasswordEventArgs { password = password });
                return true;
            }
            else if (result.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
            {
                PopupHelper.ShowProxyAuthenticationRequiredMessage(MainWindow.Instance);
            }
            // Any outcome other than acceptance, proxy authentication included, drops the stored
            // password and fires autoCheckingRequestFailure before the dialog is shown.
            MeetingPasswordService.RemovePassword(AppContext.User.UserCode + "|" + meetingId);
            autoCheckingRequestFailure?.Invoke(this, null);

            return false;
        }

        private void ShowError(string message)
        {
            TxtBError.Text = message;
            TxtBError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Callers must build the key the same way as the instance methods (user code, pipe,
        /// meeting id) to match stored entries.
        /// </summary>
        public static bool IsInLog(string key)
        {
            return MeetingPasswordService.ContainsSavedPassword(key);
        }

        /// <summary>
        /// The signature matches EventHandler, so this can be subscribed to an event directly.
        /// </summary>
        public static void ClearChannelPasswordLog(object sender, EventArgs e)
        {
            MeetingPasswordService.ClearSavedPasswords();
        }

        /// <summary>
        /// Persists the stored passwords under the current user's code; like the clear handler, it
        /// fits an event subscription.
        /// </summary>
        public static void SaveToLocalStore(object sender, EventArgs e)
        {
            MeetingPasswordService.SaveToLocalStore(AppContext.User.UserCode);
        }

        /// <summary>
        /// Takes the user code as an argument, unlike SaveToLocalStore, which reads it from
        /// AppContext.User.
        /// </summary>
        public static void ReadFromLocalStore(string userCode)
        {
            MeetingPasswordService.ReadFromLocalStore(userCode);
        }
    }
}

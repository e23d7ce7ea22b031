/*
 * Validates a new meeting password, saves it on the server, and then keeps an encrypted copy on
 * the local machine. ShowSettingAsync stores the meeting id, pre-fills the input and shows the
 * dialog. The base form calls SubmitAsync when the user confirms. SubmitAsync checks the network,
 * the session token and the input, posts the change off the UI thread, and shows server errors
 * inline or as a notification. Only after the server returns OK does it update panelStream and
 * rewrite the local password file. The shared meetingId field ties ShowSettingAsync to the later
 * submit and local-store steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Wpf.Ui.Controls;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.Authentication;

namespace ZalreLia.Controls
{
    /// <summary>
    /// CPasswordSetting.xaml の相互作用ロジック
    /// </summary>
    public partial class CPasswordSetting : ZalreLia.UI.Dialogs.Common.AsyncFormContentDialog
    {
        // 変数
        private readonly PanelStream panelStream;
        /// <summary>
        /// Set by ShowSettingAsync and read by SubmitAsync and SavePasswordToLocalStore, so the
        /// dialog must be opened through ShowSettingAsync before any submit.
        /// </summary>
        private string meetingId;

        /// <summary>
        /// 画面初期化
        /// </summary>
        /// <param name="dialogHost"></param>
        /// <param name="panelStream"></param>
        public CPasswordSetting(ContentDialogHost dialogHost, PanelStream panelStream) : base(dialogHost)
        {
            // panelStream is the owner of the success alert, the fallback owner for the proxy
            // message, and the holder of the accepted password.
            this.panelStream = panelStream;
            InitializeComponent();
        }

        // ------------------------------------------------------------------
        /// <summary>
        /// 表示
        /// </summary>
        public async Task<bool> ShowSettingAsync(string password, string id)
        {
            meetingId = id;
            // The same instance can be shown again, so the old input is replaced and any error
            // text from a previous attempt is hidden.
            PassBoxInput.Text = password;
            TxtBError.Visibility = Visibility.Collapsed;

            var result = await ZalreLia.UI.Dialogs.Common.FormDialogPresenter.ShowAsync(this);

            // A Primary result counts as a successful save and is confirmed with an alert owned by
            // panelStream.
            if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                // 成功メッセージを表示する
                new CAlertMsg(panelStream, true)
                {
                    msgLogo = { Glyph = "\ue73e" },
                    txtMessage = { Text = Properties.Resources.PasswordChanged },
                }.Show();
            }

            return result == Wpf.Ui.Controls.ContentDialogResult.Primary;
        }

        protected override async Task<bool> SubmitAsync()
        {
            // The inline error is cleared on every attempt, so a stale message never stays next to
            // a new result.
            TxtBError.Visibility = Visibility.Collapsed; // エラーメッセージ初期化

            // ネットワークチェック
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ShowNotification(MessageDefault.NetworkDisconnect);
                return false;
            }

            // セッショントークン存在ない場合 強制的にログアウト
            if (!TokenEx.HasSessionToken())
            {
                // Closing with None makes ShowSettingAsync return false, so no success alert
                // follows the timeout alert.
                Hide(Wpf.Ui.Controls.ContentDialogResult.None);
                MainWindow.Instance.OpenAlertTimeout();
                return false;
            }

            string inputPassword = PassBoxInput.Text.Trim();
            // Surrounding spaces were trimmed, so a password of only spaces ends up here as empty.
            if (inputPassword.Length == 0)
            {
                ShowError(MessageDefault.EmptyValue);
                return false;
            }

            // Only letters and digits up to U+00FF pass. "abc123" and "é1" are accepted; "ab c"
            // fails on the space, and "パス" fails because its code points are above 255. Rejecting
            // non-alphanumerics also keeps quotes and backslashes out of the hand-built JSON
            // fragment below.
            if (inputPassword.Any(ch => !char.IsLetterOrDigit(ch)) || inputPassword.Any(ch => ch > 255))
            {
                ShowError(Properties.Resources.PasswordInputError);
                return false;
            }

            // The HTTP call blocks, so it runs on the thread pool and the dialog stays responsive
            // while awaiting it.
            Result<SaveMeetingPassword> res = await Task.Run(() =>
            {
                var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                var httpCodes = new List<HttpStatusCode> {
                    HttpStatusCode.OK,
                    HttpStatusCode.BadRequest,
                    HttpStatusCode.Unauthorized
                };
                // API
                string postParamString = MainWindow.Instance.ApiContext.SaveMeetingPasswordFullVersion.CreateHttpPostParamString("\"meeting_id\":\"{0}\",\"password\":\"{1}\"", meetingId, inputPassword);
                return MainWindow.Instance.ApiContext.SaveMeetingPasswordFullVersion.PostWithHeaderCall(headers, httpCodes, postParamString);
            });

            if (res.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                // A proxy-authentication reply gets its own message and never reaches the generic
                // error handling.
                ZalreLia.UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage(NotificationOwner ?? panelStream);
                return false;
            }

            if (res.StatusCode != HttpStatusCode.OK)
            {
                string errorMsg = MessageDefault.CommonMessage;
                try
                {
                    // If the body is not valid JSON or has no error_discription, errorMsg keeps
                    // the common message.
                    errorMsg = JsonConvert.DeserializeObject<APIErrResponse>(res.Message)?.error_discription ?? errorMsg;
                }
                catch (JsonException)
                {
                }

                // Validation-type replies (400, 422) are shown inline under the input; every other
                // non-OK status, such as 401 or 500, becomes a notification.
                if (res.StatusCode == HttpStatusCode.BadRequest
                    || res.StatusCode == HttpStatusCode.UnprocessableEntity)
                {
                    ShowError(NormalizeError(errorMsg));
                }
                else
                {
                    ShowNotification(NormalizeError(errorMsg));
                }
                return false;
            }

            // パスワードを反映する
            panelStream.password = inputPassword;
            // This runs after the password is assigned so the menu visibility reflects the new
            // value.
            panelStream.RefreshMeetingPasswordMenuVisibility();
            // The local store is written only after the server has accepted the password, and off
            // the UI thread because it does file I/O and decryption.
            await Task.Run(() => {
                SavePasswordToLocalStore(inputPassword);
            });
            return true;
        }

        /// <summary>
        /// Routes the base form's unexpected-error case to a notification with the common message
        /// instead of the inline error text.
        /// </summary>
        protected override void ShowUnexpectedError()
        {
            ShowNotification(MessageDefault.CommonMessage);
        }

        /// <summary>
        /// パスワードをローカルストレージに保存
        /// </summary>
        /// <param name="password"></param>
        private void SavePasswordToLocalStore(string password)
        {
            string path = AppConfig.MeetingPasswordPath;

            // An empty file is created so ReadAllText cannot fail. The using statement releases
            // the handle before the file is read and written.
            if (!File.Exists(path))
            {
                using (File.Create(path)) { }
            }

            string readText = File.ReadAllText(path);
            List<MeetingPasswordInfo> meetingPasswordInfos = new List<MeetingPasswordInfo>();

            // An empty file leaves the list empty, so the first save just appends one entry.
            if (!string.IsNullOrEmpty(readText))
            {
                try
                {
                    meetingPasswordInfos = JsonConvert.DeserializeObject<List<MeetingPasswordInfo>>(readText);
                    if (meetingPasswordInfos == null)
                    {
                        // A file holding the JSON literal null stops the save without writing
                        // anything.
                        return;
                    }
                }
                catch (JsonException)
                {
                    // Unreadable content is left untouched rather than replaced by a list holding
                    // only the new entry.
                    ClsLog.Warn("保存済みの会議パスワードを読み込めないため、上書きを中止しました。");
                    return;
                }
            }

            // Stored fields are encrypted, so each entry is decrypted before comparing. Both the
            // user code and the meeting id must match, so different users on this machine keep
            // separate entries; only the first match is updated.
            MeetingPasswordInfo matchPasswordInfo = meetingPasswordInfos.FirstOrDefault(
                info => EncryptionHelper.Decrypt(info.UserCode) == AppContext.User.UserCode && EncryptionHelper.Decrypt(info.MeetingId) == meetingId);

            if (matchPasswordInfo == null)
            {
                meetingPasswordInfos.Add(new MeetingPasswordInfo
                {
                    UserCode = EncryptionHelper.Encrypt(AppContext.User.UserCode),
                    MeetingId = EncryptionHelper.Encrypt(meetingId),
                    Password = EncryptionHelper.Encrypt(password)
                });
            }
            else
            {
                matchPasswordInfo.Password = EncryptionHelper.Encrypt(password);
            }

            // The whole list is written back. Entries that did not match are re-serialized with
            // their stored encrypted strings unchanged.
            File.WriteAllText(path, JsonConvert.SerializeObject(meetingPasswordInfos));
        }

        /// <summary>
        /// エラーメッセージを表示する
        /// </summary>
        /// <param name="message"></param>
        private void ShowError(string message)
        {
            // Inline errors appear in the dialog itself, unlike ShowNotification, which is used
            // for network and server-side failures.
            TxtBError.Text = message;
            TxtBError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Strips surrounding quotes and ensures a leading ※: "\"Invalid\"" becomes "※Invalid",
        /// "※Bad" stays as is, and null becomes "※".
        /// </summary>
        private static string NormalizeError(string message)
        {
            var normalized = (message ?? string.Empty).Trim('"');
            return normalized.StartsWith("※")
                ? normalized
                : $"※{normalized}";
        }
    }
}

/*
 * Links a pronunciation-analysis device to the signed-in account. It checks the entered device ID,
 * the network and the session token, then posts an authenticated request on a worker thread. On
 * success it rebuilds the user's list of speech models from two built-in modes plus the models the
 * server returns. A missing session token hides the dialog and opens the main window's timeout
 * alert instead of sending anything. Failures appear inline for 400 and 422 and as notifications
 * otherwise, and every failure returns false.
 */
using Newtonsoft.Json;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using Wpf.Ui.Controls;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Models;
using static ZalreLia.Models.LoginModel;
using ZalreLia.Properties;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Dialogs.Common;
using ZalreLia.UI.Shared;

namespace ZalreLia.Controls
{
    public partial class CRegistMyEngine : AsyncFormContentDialog
    {
        private readonly MainWindow mainWindow;

        public CRegistMyEngine(ContentDialogHost dialogHost, MainWindow mainWindow)
            : base(dialogHost)
        {
            this.mainWindow = mainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// Clears the previous device ID and error before showing, so a reopened dialog starts
        /// empty.
        /// </summary>
        public Task<ContentDialogResult> ShowSettingAsync()
        {
            DeviceIdInput.Clear();
            Error.Visibility = Visibility.Collapsed;
            return ShowAsync();
        }

        protected override async Task<bool> SubmitAsync()
        {
            Error.Visibility = Visibility.Collapsed;

            string deviceId = DeviceIdInput.Text.Trim();
            // An empty or whitespace-only ID is reported with the general registration-failure
            // text. There is no separate message for it.
            if (string.IsNullOrEmpty(deviceId))
            {
                ShowError(Properties.Resources.FailedToRegist);
                return false;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ShowNotification(MessageDefault.NetworkDisconnect);
                return false;
            }

            // Without a session token, the dialog is hidden with a None result before the timeout
            // alert opens, so the two do not overlap.
            if (!TokenEx.HasSessionToken())
            {
                Hide(ContentDialogResult.None);
                mainWindow.OpenAlertTimeout();
                return false;
            }

            string stringBody = "\"pronunciation_analysis_device_id\":\"{0}\"";
            Result<ConnectMyEngineModel> result = await Task.Run(() =>
            {
                // The headers are built inside the worker task from the current user, together
                // with the request they authenticate.
                Dictionary<string, string> requestHeaders = AuthenticatedRequestHeaders.Create(AppContext.User);

                return mainWindow.ApiContext.ConnectMyEngine.PostWithHeaderCall(
                    requestHeaders,
                    stringBody,
                    deviceId);
            });

            if (result.StatusCode == HttpStatusCode.OK)
            {
                // The list always starts with entries "0" and "1". For example, two server models
                // give four entries in total. An absent list leaves just the built-in two.
                List<EngineInfo> models = new List<EngineInfo>
                {
                    new EngineInfo("0", Properties.Resources.Standard),
                    new EngineInfo("1", Properties.Resources.AnnouncementMode),
                };
                if (result.Data?.speech_models != null)
                {
                    models.AddRange(result.Data.speech_models);
                }
                // This replaces the user's whole model list. It does not merge with the previous
                // one.
                AppContext.User.Models = models;
                return true;
            }

            if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                PopupHelper.ShowProxyAuthenticationRequiredMessage(NotificationOwner ?? mainWindow);
                return false;
            }

            string error = Properties.Resources.FailedToRegist;
            try
            {
                // A body that cannot be parsed, or that has no description, leaves the generic
                // registration-failure text.
                error = JsonConvert.DeserializeObject<APIErrResponse>(result.Message)?.error_discription
                    ?? error;
            }
            catch (JsonException)
            {
            }

            // Trim strips surrounding quote characters from the server text before it is
            // displayed.
            if (result.StatusCode == HttpStatusCode.BadRequest ||
                result.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                ShowError(error.Trim('"'));
            }
            else
            {
                ShowNotification(error.Trim('"'));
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
            Error.Visibility = Visibility.Visible;
        }
    }
}

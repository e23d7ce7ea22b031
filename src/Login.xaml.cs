/*
 * Runs the sign-in window: it collects group ID, email, password and an optional Lite mode, and it
 * either logs in or creates an account. The blocking API calls run on the thread pool, and UI work
 * is sent back through the Dispatcher. A successful LoginProcessing stores the new user in
 * AppContext and in authenticatedLoginUser. LoginAfterProcessingAsync then works through the
 * post-login steps: session token, availability check, group settings, reception config, domain
 * confirmation and saving. Each of those steps first checks with ReferenceEquals that
 * AppContext.User is still the same object, so a logout, a second login or an exit stops older
 * work. Before each request the proxy choice shown in the UI is written to settings, and Lite mode
 * forces its own proxy handling.
 */
using com.dominicsayers.isemail;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZalreLia.Enumes;
using ZalreLia.Network;
using ZalreLia.Network.Proxy;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using static ZalreLia.Controls.CLoading;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Policies;
using ZalreLia.Properties;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Settings;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Infrastructure.Validation;
using ZalreLia.UI.Shared;
using static System.Math;
using static ZalreLia.Infrastructure.Windows.NativeMethods;

namespace ZalreLia
{
    public partial class Login : CWindowBase
    {
        /// <summary>
        /// Email suggestions loaded from the recommendation file by RecommendationLoadHandle; key
        /// and value are the same address.
        /// </summary>
        private readonly ObservableCollection<KeyValuePair<string, string>> emails = new ObservableCollection<KeyValuePair<string, string>>();
        /// <summary>
        /// Stored group codes paired with a masked display form; the masked values fill the
        /// suggestion lists, and this collection is passed to ResolveGroupId together with the
        /// typed text.
        /// </summary>
        private readonly ObservableCollection<KeyValuePair<string, string>> groupIds = new ObservableCollection<KeyValuePair<string, string>>();

        /// <summary>
        /// Raised after a login has fully completed, and also from the closing path, so listeners
        /// must check IsLoginSuccess or IsExit to tell the two apart.
        /// </summary>
        public event EventHandler? LoginWindowCompleted;

        /// <summary>
        /// Set only inside LoginProcessing's UI-thread commit; LoginAfterProcessingAsync reads it
        /// and continues only while it is still the object held by AppContext.User.
        /// </summary>
        private UserInfo? authenticatedLoginUser;
        /// <summary>
        /// True while the required-update panel is shown; manual login, automatic login and the
        /// Enter shortcut all return early while it is set.
        /// </summary>
        private bool isUpdateRequired;
        /// <summary>
        /// Set once the user has confirmed exit, so the deferred Close call passes through
        /// CWindowBase_Closing without asking a second time.
        /// </summary>
        private bool isCloseConfirmed;
        /// <summary>
        /// Replaced before each request with a context for the schema version chosen at that
        /// moment; post-login work builds its own context instead of using this field.
        /// </summary>
        private ApiContext mApiContext = new ApiContext(SchemaVersionEnum.Full);

        public Login()
        {
            // A failure anywhere during construction is logged, and the network handler subscribed
            // below is removed again.
            try
            {
                // Must run first because every following line touches named XAML controls.
                InitializeComponent();
                version.Text = AppConfig.GetVersionStr();
                // Runs while the boxes are still empty, so Filter receives empty text and the
                // suggestion lists are built from the stored files.
                RecommendationLoadHandle();
                mApiContext = new ApiContext(SchemaVersionEnum.Full);
                IsExit = false;
                // Applies the rule that registration needs both agreement checkboxes, using their
                // initial states.
                RegisterButtonChangeState();
                // The handler is removed again in the catch below and in the closing path of
                // CWindowBase_Closing.
                NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(LoginNetworkAvailabilityChanged);

                // This flag is written after login from the group's prohibit_use_lite_setting, so
                // a group that forbade Lite hides both Lite checkboxes on the next start.
                if (AppContext.Settings.StreammingPanelProperties.IsDisableLite)
                {
                    checkLite.Visibility = Visibility.Hidden;
                    checkLiteRegister.Visibility = Visibility.Hidden;
                }

                // Lite is forced when either the login or the register Lite checkbox is checked.
                ProxyManager.ApplyGlobalProxySettings(null, checkLite.IsChecked.GetValueOrDefault() || checkLiteRegister.IsChecked.GetValueOrDefault());

            }
            catch (Exception ex)
            {
                // Unsubscribes so that a window that failed to construct does not keep receiving
                // network events.
                NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(LoginNetworkAvailabilityChanged);
                ClsLog.Error(ex);
            }
        }

        protected virtual void OnLoginWindowCompleted(EventArgs e)
        {
            LoginWindowCompleted?.Invoke(this, e);
        }

        /// <summary>
        /// ネットワーク切断の通知機能
        /// </summary>
        private void LoginNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs eventArgs)
        {
            try
            {
                // Network events arrive on a non-UI thread, so the handler works through the
                // application Dispatcher and skips the event once shutdown has begun.
                System.Windows.Threading.Dispatcher? dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted) return;

                dispatcher.Invoke(() =>
                {
                    if (!eventArgs.IsAvailable)
                    {
                        errorMsg.Text = Properties.Resources.NetworkNotConnected;
                        ClsLog.Warn("ネットワークが切断されました。");
                    }
                    else
                    {
                        // The first character of the resource text is ignored in the match, and
                        // only a message that contains the rest of it is cleared on recovery.
                        if (errorMsg.Text.Contains(Properties.Resources.NetworkNotConnected.Substring(1)))
                        {
                            errorMsg.Text = string.Empty;
                        }
                        // The recovery popup is shown on every recovery event, whether or not a
                        // message was cleared.
                        PopupHelper.ShowMessage(MessageDefault.DetectNetworkRecovery, this);
                        ClsLog.Info("ネットワークが復旧しました。");
                    }
                });
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        bool isLoginProcessing;

        async private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Rejects re-entry while a login is running (isLoginProcessing is set by
            // SetLoginBusy), while the required-update panel is up, and after the window has
            // started exiting.
            if (isLoginProcessing || isUpdateRequired || IsExit)
            {
                return;
            }

            // Uses the native connected-state check; moving focus to MainGrid takes it off the
            // input boxes before the popup appears.
            if (!IsConnectedToInternet())
            {
                MainGrid.Focus();
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            var groupId = "";
            bool isCheckLite = false;
            bool useInAppProxy = false;
            var email = "";
            var password = "";

            // Clears the red borders and messages left by the previous attempt before validating
            // again.
            ResetInputBorder(GroupIDBox);
            ResetInputBorder(EmailBox);
            ResetInputBorder(PwBox);
            errorMsg.Text = "";
            GroupErrMsg.Text = "";
            EmailErrMsg.Text = "";
            PwErrMsg.Text = "";

            var input = GroupIDBox.Text.Trim();
            // ResolveGroupId yields null when the text cannot be mapped to a single group; that
            // case is an error only outside Lite mode, while an empty result is left to
            // ValidateLoginInput.
            groupId = LoginIdentityPolicy.ResolveGroupId(input, groupIds);
            if (groupId == null && checkLite.IsChecked != true)
            {
                GroupErrMsg.Text = LoginIdentityPolicy.Message("AmbiguousGroupId");
                GroupIDBox.Focus();
                return;
            }
            isCheckLite = checkLite.IsChecked == true;
            email = EmailBox.Text.Trim();
            password = PwBox.Password;

            // Validation stops at the first failing field and focuses it.
            if (!ValidateLoginInput(groupId, isCheckLite, email, password))
            {
                return;
            }

            // The busy flag is set before the first await, so a second click or Enter press during
            // the request is rejected by the guard at the top.
            SetLoginBusy(true);
            ShowSimpleLoading();
            try
            {
                // The stored login confirmation is revoked before any request; if that fails the
                // attempt stops, and the finally block still clears the busy state.
                if (!RecommendationHelper.RevokeLoginConfirmation(AppConfig.LoginInfoPath))
                {
                    SetErrorMsg(LoginIdentityPolicy.Message("LoginConfirmationSaveFailed"));
                    return;
                }
                // Writes the current proxy selection back into settings and saves it, so the value
                // read on the next line is the persisted one.
                SyncProxySelectionFromUi(saveSettings: true);
                useInAppProxy = AppContext.Settings?.RecordingSetting?.IsProxyEnable == true;
                // Schema choice: a checked Lite box wins; otherwise the group code "EQU_75167"
                // selects ObnoZa2019; any other group uses Full. For example, Lite unchecked with
                // group "EQU_75167" gives ObnoZa2019.
                var versionEnum = SchemaVersionEnum.Full;
                if (isCheckLite)
                {
                    versionEnum = SchemaVersionEnum.Lite;
                }
                else if (groupId == "EQU_75167")
                {
                    versionEnum = SchemaVersionEnum.ObnoZa2019;
                }

                (HttpStatusCode statusCode, string errMessage) = await Task.Run(() =>
                {
                    // LoginProcessing blocks on HTTP calls, so it runs on the thread pool; an out
                    // parameter cannot leave the lambda, so the status and message are returned as
                    // a tuple.
                    var status = LoginProcessing(versionEnum, groupId, email, password, useInAppProxy, out string errMessage);
                    return (status, errMessage);
                });

                // Only OK marks success here; LoginProcessing reset IsLoginSuccess at its start,
                // and LoginAfterProcessingAsync may set it back to false.
                switch (statusCode)
                {
                    case HttpStatusCode.OK:
                        IsLoginSuccess = true;
                        break;
                    case HttpStatusCode.ProxyAuthenticationRequired:
                        PopupHelper.ShowProxyAuthenticationRequiredMessage();
                        break;
                    default:
                        SetErrorMsg(errMessage);
                        break;
                }

                // On any failure the password box is cleared and the other fields are kept.
                if (!IsLoginSuccess)
                {
                    PwBox.Password = "";
                }
                else
                {
                    // Post-login work is started on the thread pool; it sends its UI steps through
                    // the Dispatcher itself.
                    await Task.Run(() => LoginAfterProcessingAsync());
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            finally
            {
                // Runs on every path, including the early return after the revoke failure, so the
                // overlay and busy state never stay on.
                CloseSimpleLoading();
                SetLoginBusy(false);
            }
        }

        /// <summary>
        /// Checks fields in on-screen order: group (skipped in Lite), email present, email format,
        /// password present. The first failure gets a red border, a message and focus.
        /// </summary>
        private bool ValidateLoginInput(string groupId, bool isLiteMode, string email, string password)
        {
            if (string.IsNullOrEmpty(groupId) && !isLiteMode)
            {
                GroupErrMsg.Text = Properties.Resources.EnterGroupID;
                GroupIDBox.BorderBrush = Brushes.Red;
                GroupIDBox.Focus();
                return false;
            }

            if (string.IsNullOrEmpty(email))
            {
                EmailErrMsg.Text = Properties.Resources.EnterEmail;
                EmailBox.BorderBrush = Brushes.Red;
                EmailBox.Focus();
                return false;
            }

            // An address is rejected if IsEmailValid refuses it or if it contains no dot at all,
            // whatever the validator decided.
            if (!new IsEMail().IsEmailValid(email) || !email.Contains("."))
            {
                EmailErrMsg.Text = Properties.Resources.InvalidEmailFormat;
                EmailBox.BorderBrush = Brushes.Red;
                EmailBox.Focus();
                return false;
            }

            if (string.IsNullOrEmpty(password))
            {
                PwErrMsg.Text = Properties.Resources.EnterPassword;
                PwBox.BorderBrush = Brushes.Red;
                FocusLoginPasswordInput();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the server accepts the stored credentials and every post-login
        /// step leaves IsLoginSuccess set; otherwise the window is left filled in so the user can
        /// retry by hand.
        /// </summary>
        public async Task<bool> TryAutomaticLoginAsync(LoginInfo loginInfo)
        {
            // CanAutomaticallyLogin checks the stored login against the current scope; returning
            // false here lets the caller fall back to the manual form.
            if (isLoginProcessing || isUpdateRequired || IsExit
                || !LoginIdentityPolicy.CanAutomaticallyLogin(loginInfo, LoginIdentityPolicy.CurrentScope()))
            {
                return false;
            }

            // The stored values are copied into the controls so a failed attempt leaves the form
            // ready for a manual retry.
            checkLite.IsChecked = loginInfo.Version == SchemaVersionEnum.Lite;
            GroupIDBox.Text = loginInfo.GroupCode ?? string.Empty;
            EmailBox.Text = loginInfo.Email ?? string.Empty;
            PwBox.Password = loginInfo.Password ?? string.Empty;

            SetLoginBusy(true);
            ShowSimpleLoading();
            try
            {
                ClsLog.Info("ユーザー情報が見つかったため、自動ログインします");
                (HttpStatusCode statusCode, string errMessage) = await Task.Run(() =>
                {
                    // This overload derives in-app proxy use from settings, and the confirmed user
                    // code is passed as expectedUserCode so the response must match the saved
                    // identity.
                    var status = LoginProcessing(
                        loginInfo.Version, loginInfo.GroupCode, loginInfo.Email,
                        loginInfo.Password, out string loginMessage, loginInfo.ConfirmedIdentity.UserCode);
                    return (status, loginMessage);
                });
                // The window or the app may have been closed during the background call; the
                // result is then dropped without touching the UI.
                if (IsExit || App.IsAppExitRequested)
                {
                    return false;
                }
                if (statusCode == HttpStatusCode.OK)
                {
                    IsLoginSuccess = true;
                    // Passing loginInfo makes the final step compare the logged-in user with the
                    // stored confirmed identity before anything is saved.
                    await Task.Run(() => LoginAfterProcessingAsync(loginInfo));
                    if (IsLoginSuccess)
                    {
                        ClsLog.Info("自動ログインに成功しました");
                    }
                    return IsLoginSuccess;
                }
                if (statusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    // During automatic login the window may still be hidden, so it is shown before
                    // the proxy popup that uses it as owner.
                    Show();
                    PopupHelper.ShowProxyAuthenticationRequiredMessage(this);
                }
                else
                {
                    SetErrorMsg(errMessage);
                }
                return false;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                // Any exception is reported as a generic login failure combined with the
                // network-check hint.
                SetErrorMsg(Properties.Resources.LoginFailed + Properties.Resources.CheckNetwork);
                return false;
            }
            finally
            {
                CloseSimpleLoading();
                SetLoginBusy(false);
            }
        }

        /// <summary>
        /// Convenience overload: the in-app proxy is used only outside Lite mode and only when the
        /// saved recording setting enables a proxy.
        /// </summary>
        public HttpStatusCode LoginProcessing(SchemaVersionEnum versionEnum, string groupId, string email, string password, out string errMessage, string expectedUserCode = null)
        {
            return LoginProcessing(
                versionEnum,
                groupId,
                email,
                password,
                versionEnum != SchemaVersionEnum.Lite && AppContext.Settings?.RecordingSetting?.IsProxyEnable == true,
                out errMessage,
                expectedUserCode);
        }

        /// <summary>
        /// Runs on a worker thread and returns the HTTP status the caller acts on; UI changes go
        /// through the Dispatcher, and the user is committed to AppContext only if nothing changed
        /// meanwhile.
        /// </summary>
        public HttpStatusCode LoginProcessing(SchemaVersionEnum versionEnum, string groupId, string email, string password, bool useInAppProxy, out string errMessage, string expectedUserCode = null)
        {
            // Clears the result of any previous attempt, so a failure here can never leave an
            // older user in authenticatedLoginUser.
            IsLoginSuccess = false;
            authenticatedLoginUser = null;
            // The user present at the start; if another login or logout replaces AppContext.User
            // during the requests, the commit below is refused.
            var previousUser = AppContext.User;
            bool isCheckLite = versionEnum == SchemaVersionEnum.Lite;
            bool useEnvironmentProxy = !isCheckLite && useInAppProxy;

            // The disposable override is released when the using block ends, which includes every
            // early return below.
            using (ProxyManager.PushInAppProxyOverride(useEnvironmentProxy))
            {
                // Lite applies proxy settings in forced-Lite form; otherwise setEnvProxy writes
                // the chosen flag into settings and reapplies the global proxy.
                if (isCheckLite)
                {
                    ProxyManager.ApplyGlobalProxySettings(forceLite: true);
                }
                else
                {
                    setEnvProxy(useEnvironmentProxy);
                }

                mApiContext = new ApiContext(versionEnum);
                LoginModel userRes;
                HttpStatusCode statusCode;
                bool isSuccess;

                if (versionEnum == SchemaVersionEnum.Lite)
                {
                    // The Lite login sends only email and password; afterwards groupId is replaced
                    // by the fixed code "deh_12345", which ends up in UserInfo.GroupCode.
                    var response = mApiContext.UserLoginLiteVersion.PostCall("\"email\":\"{0}\",\"password\":\"{1}\"", email, password);
                    statusCode = response.StatusCode;
                    isSuccess = response.Success;
                    userRes = response.Data;
                    errMessage = response.Message;
                    groupId = "deh_12345";
                }
                else
                {
                    // The IP check runs first. An OK response whose ipaddress_accept is false ends
                    // the login with BadRequest; any other status only shows a popup, and the
                    // login call is still made.
                    var ipCheckRes = mApiContext.CheckIPAddress.PostCall("\"group_code\":\"{0}\"", groupId);
                    if (ipCheckRes.StatusCode == HttpStatusCode.OK)
                    {
                        if (!ipCheckRes.Data.ipaddress_accept)
                        {
                            statusCode = HttpStatusCode.BadRequest;
                            errMessage = Properties.Resources.IPAddressNotAllowed;
                            return statusCode;
                        }
                    }
                    else if (ipCheckRes.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        // Dispatcher.Invoke blocks this worker until the popup call returns on the
                        // UI thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Show();
                            PopupHelper.ShowProxyAuthenticationRequiredMessage(this);
                        });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Show();
                            PopupHelper.ShowMessage(Properties.Resources.CheckNetwork, this);
                        });
                    }

                    var fullRes = mApiContext.UserLoginFullVersion.PostCall("\"email\":\"{0}\",\"password\":\"{1}\",\"group_code\":\"{2}\"", email, password, groupId);
                    statusCode = fullRes.StatusCode;
                    isSuccess = fullRes.Success;
                    userRes = fullRes.Data;
                    errMessage = fullRes.Message;
                }

                // Outcomes: OK with success goes on to the identity check; OK without success is
                // turned into BadRequest with the server message; any other status with an empty
                // message gets the generic failure text.
                if (statusCode == HttpStatusCode.OK)
                {
                    if (isSuccess)
                    {
                        // The response must belong to the requested email and, when given, to the
                        // expected user code; otherwise Unauthorized is returned before anything
                        // is stored.
                        if (!LoginIdentityPolicy.MatchesResponse(email, userRes, expectedUserCode))
                        {
                            errMessage = LoginIdentityPolicy.Message("LoginIdentityMismatch");
                            ClsLog.Warn("Login response identity did not match the requested account.");
                            return HttpStatusCode.Unauthorized;
                        }
                        var authenticatedUser = new UserInfo
                        {
                            UserName = userRes.name,
                            UserCode = userRes.code,
                            Token = userRes.token ?? string.Empty,
                            CodeColor = userRes.code_color,
                            Email = userRes.email,
                            GroupCode = groupId,
                            Password = password,
                            Version = versionEnum
                        };

                        // The avatar comes as base64; invalid text makes FromBase64String throw,
                        // and the exception reaches the caller's catch block.
                        if (!string.IsNullOrEmpty(userRes.face_image))
                        {
                            authenticatedUser.Avatar = Convert.FromBase64String(userRes.face_image);
                        }

                        // The engine list always starts with the two fixed entries "0" and "1";
                        // outside Lite the server's speech_models are appended, and a null list
                        // adds nothing.
                        var engines = new List<LoginModel.EngineInfo>
                        {
                            new LoginModel.EngineInfo("0", Properties.Resources.Standard),
                            new LoginModel.EngineInfo("1", Properties.Resources.AnnouncementMode)
                        };
                        if (versionEnum != SchemaVersionEnum.Lite)
                        {
                            foreach (var model in userRes.speech_models ?? new List<LoginModel.EngineInfo>())
                            {
                                engines.Add(model);
                            }
                        }

                        authenticatedUser.Models = engines;
                        // The commit runs on the UI thread and is refused if the window is
                        // exiting, the app is quitting, or AppContext.User is no longer
                        // previousUser; a refusal returns Unauthorized with AuthenticationFailed.
                        if (!Dispatcher.Invoke(() =>
                        {
                            if (IsExit || App.IsAppExitRequested || !ReferenceEquals(previousUser, AppContext.User))
                            {
                                return false;
                            }

                            AppContext.SetUserInfo(authenticatedUser);
                            authenticatedLoginUser = authenticatedUser;
                            // Language settings are taken from the response only when the user is
                            // actually committed.
                            UpdateLanguageConfig(userRes.language);
                            UpdateSubLanguageConfig(userRes.second_language);
                            return true;
                        }))
                        {
                            errMessage = Properties.Resources.AuthenticationFailed;
                            return HttpStatusCode.Unauthorized;
                        }
                        errMessage = string.Empty;
                        ClsLog.Info("ログインしました。");
                    }
                    else
                    {
                        statusCode = HttpStatusCode.BadRequest;
                    }
                }
                else if (string.IsNullOrEmpty(errMessage))
                {
                    errMessage = Properties.Resources.LoginFailed + Properties.Resources.CheckNetwork;
                }

                return statusCode;
            }
        }

        /// <summary>
        /// Creates an account and reports the HTTP status; success is Created, not OK. On failure
        /// failedRequestUrl names the request that failed, so the caller can show it in a
        /// proxy-authentication prompt.
        /// </summary>
        public HttpStatusCode RegisterProcessing(SchemaVersionEnum versionEnum, string groupCode, string email, string password, string passwordConfirm, string username, out string errMessage, out string failedRequestUrl)
        {
            mApiContext = new ApiContext(versionEnum);
            failedRequestUrl = null;

            HttpStatusCode statusCode;

            if (versionEnum == SchemaVersionEnum.Lite)
            {
                // Lite accounts are created under the same fixed group code that Lite login uses,
                // without an IP check.
                var res = mApiContext.CreateAccountCommonVersion.PostCall("\"name\":\"{0}\",\"email\":\"{1}\",\"password\":\"{2}\",\"password_confirmation\":\"{3}\",\"group_code\":\"{4}\"", username, email, password, passwordConfirm, "deh_12345");
                statusCode = res.StatusCode;
                errMessage = res.Message;
                if (statusCode != HttpStatusCode.Created)
                {
                    failedRequestUrl = mApiContext.CreateAccountCommonVersion.RequestUrl;
                }
            }
            else
            {
                var ipCheckRes = mApiContext.CheckIPAddress.PostCall("\"group_code\":\"{0}\"", groupCode);
                // Any non-OK IP check stops registration right away with that status, its message
                // and its URL.
                if (ipCheckRes.StatusCode != HttpStatusCode.OK)
                {
                    statusCode = ipCheckRes.StatusCode;
                    errMessage = ipCheckRes.Message;
                    failedRequestUrl = mApiContext.CheckIPAddress.RequestUrl;
                    return statusCode;
                }

                // A missing Data object counts as accepted; only an explicit ipaddress_accept of
                // false blocks registration.
                if (ipCheckRes.Data != null && !ipCheckRes.Data.ipaddress_accept)
                {
                    statusCode = HttpStatusCode.BadRequest;
                    errMessage = Properties.Resources.IPAddressNotAllowed;
                    return statusCode;
                }

                var res = mApiContext.CreateAccountCommonVersion.PostCall("\"name\":\"{0}\",\"email\":\"{1}\",\"password\":\"{2}\",\"password_confirmation\":\"{3}\",\"group_code\":\"{4}\"", username, email, password, passwordConfirm, groupCode);
                statusCode = res.StatusCode;
                errMessage = res.Message;
                if (statusCode != HttpStatusCode.Created)
                {
                    failedRequestUrl = mApiContext.CreateAccountCommonVersion.RequestUrl;
                }
            }

            // Failures other than 407 get their message parsed as an APIErrResponse, and
            // error_discription is shown if present. For example, a body of
            // {"error_discription":"X"} becomes "X". A null field keeps the raw text, and text
            // that is not JSON is logged and kept as it is.
            if (statusCode == HttpStatusCode.Created)
            {
                errMessage = string.Empty;
            }
            else if (statusCode != HttpStatusCode.ProxyAuthenticationRequired && !string.IsNullOrEmpty(errMessage))
            {
                try
                {
                    var errorResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<APIErrResponse>(errMessage);
                    errMessage = errorResponse?.error_discription ?? errMessage;
                }
                catch (Newtonsoft.Json.JsonException jsonException)
                {
                    ClsLog.Warn("Account creation error response was not JSON. " + $"status={statusCode} message={jsonException.Message}");
                }
            }

            return statusCode;
        }


        /// <summary>
        /// Runs the post-login steps in order: token, availability, suggestions, group settings,
        /// mode policy, startup registration, reception config, local folders, domain confirmation,
        /// then saving and completion. Any failed check or change of user stops the chain and
        /// leaves IsLoginSuccess false.
        /// </summary>
        public async Task LoginAfterProcessingAsync(LoginInfo automaticLogin = null)
        {
            // Snapshot of the committed user; every later stage compares it with AppContext.User,
            // so a logout or another login in between stops this chain.
            var loginUser = authenticatedLoginUser;
            if (IsExit || App.IsAppExitRequested || loginUser == null || !ReferenceEquals(loginUser, AppContext.User))
            {
                IsLoginSuccess = false;
                return;
            }

            // Builds its own ApiContext instead of using mApiContext, which the register-tab
            // handlers may replace while this runs.
            var loginApiContext = new ApiContext(loginUser.Version);
            ProxyManager.ApplyGlobalProxySettings(forceLite: loginUser.Version == SchemaVersionEnum.Lite);
            // If the session token cannot be set up, the failure message comes from TokenEx or
            // falls back to AuthenticationFailed, and the user is cleared only if it is still this
            // one.
            if (!TokenEx.InitializeSessionToken(loginApiContext, true))
            {
                IsLoginSuccess = false;
                var tokenMessage = TokenEx.ConsumeLastFailureMessage() ?? Properties.Resources.AuthenticationFailed;
                await Dispatcher.InvokeAsync(() =>
                {
                    if (ReferenceEquals(loginUser, AppContext.User))
                    {
                        AppContext.ClearUserInfo();
                    }
                    SetErrorMsg(tokenMessage);
                });
                return;
            }

            var availabilityUser = loginUser;
            // Stays false while the availability check runs and becomes true only when the result
            // allows use.
            IsLoginSuccess = false;
            var availability = await PostLoginInitializationService
                .CheckApplicationAvailabilityAsync(availabilityUser);
            // Returning false from this UI lambda ends the chain. Maintenance shows a fixed
            // message; any other refusal shows the required-update panel after cancelling
            // post-login work and clearing the user.
            if (!await Dispatcher.InvokeAsync(() =>
            {
                if (IsExit || App.IsAppExitRequested || !ReferenceEquals(availabilityUser, AppContext.User))
                {
                    return false;
                }
                if (availability == null || !availability.IsCurrent)
                {
                    // A newer logout/login invalidated this stale availability result.
                    return false;
                }
                if (availability.IsAllowed)
                {
                    IsLoginSuccess = true;
                    return true;
                }

                IsLoginSuccess = false;
                // Cancels background work that may already be running for this user, then clears
                // the user, so the refused login leaves nothing behind.
                PostLoginInitializationService.Cancel();
                AppContext.ClearUserInfo();
                CloseSimpleLoading();
                if (availability.Status == ApplicationAvailabilityStatus.Maintenance)
                {
                    SetErrorMsg("ただいまメンテナンス中のため、ElvaTix字幕をご利用いただけません。しばらくしてから再度ログインしてください。");
                }
                else
                {
                    ShowRequiredUpdate(availability);
                }
                Show();
                Activate();
                return false;
            }))
            {
                return;
            }

            // The email and the upper-cased group code are added to the suggestion files only when
            // not already present.
            RecommendationStoreHandle(loginUser.Email, AppConfig.RecommendationEmailPath);
            if (!string.IsNullOrEmpty(loginUser.GroupCode))
            {
                RecommendationStoreHandle(loginUser.GroupCode.ToUpper(), AppConfig.RecommendationGroupIdPath);
            }

            // Removes stored channel data that belongs to other user codes, then loads this user's
            // local password data.
            ChannelSessionStore.RemoveUnmatchedUserData(loginUser.UserCode);
            CPasswordChecking.ReadFromLocalStore(loginUser.UserCode);
            // Outside Lite the group settings are fetched with authenticated headers; Lite skips
            // the request and applies fixed defaults.
            if (loginUser.Version != SchemaVersionEnum.Lite)
            {
                var getGroupSettingHeaders = AuthenticatedRequestHeaders.Create(loginUser);
                var res = loginApiContext.GetGroupSettingCommonVersion
                    .PostWithHeaderCall(getGroupSettingHeaders, "\"group_code\":\"{0}\"", loginUser.GroupCode);
                if (res.StatusCode == HttpStatusCode.OK && res.Data != null)
                {
                    // Copies the group's feature flags onto the user; a feature the group turns
                    // off also forces the matching recording setting off.
                    loginUser.isListView = res.Data.meeting_list_setting;
                    loginUser.isLimitParticipant = res.Data.limit_participant_setting;
                    loginUser.isUseWSHttps = res.Data.ws_use_https;
                    loginUser.isAutoPassword = res.Data.auto_password_meeting_setting;
                    loginUser.isNameShow = res.Data.display_username_setting;
                    loginUser.isUseChatGPT = res.Data.use_ai_summary_setting;
                    loginUser.isUseAutoCorrect = res.Data.use_autocorrect_setting;
                    loginUser.isTransparentConversationEnabled = ReceptionModeGroupPolicy.IsEnabled(
                        loginUser.GroupCode, AppContext.Settings.TransparentConversation.IsReceptionModeEnabled);
                    loginUser.GroupName = res.Data.group_name;

                    // Persisted so that the next Login constructor can hide the Lite checkboxes
                    // for a group that forbids Lite.
                    AppContext.Settings.StreammingPanelProperties.IsDisableLite = res.Data.prohibit_use_lite_setting;
                    if (!loginUser.isUseChatGPT)
                    {
                        AppContext.Settings.RecordingSetting.IsChatGPTSummarize = false;
                    }

                    if (!loginUser.isUseAutoCorrect)
                    {
                        AppContext.Settings.RecordingSetting.IsAutoCorrect = false;
                    }
                }
                else
                {
                    // A failed or empty group-settings response falls back to list view only, with
                    // AI summary, auto-correct and Lite prohibition all off.
                    loginUser.isListView = true;
                    loginUser.isLimitParticipant = false;
                    loginUser.isUseWSHttps = false;
                    loginUser.isAutoPassword = false;
                    loginUser.isNameShow = false;
                    loginUser.isUseChatGPT = false;
                    loginUser.isUseAutoCorrect = false;
                    loginUser.isTransparentConversationEnabled = ReceptionModeGroupPolicy.IsEnabled(
                        loginUser.GroupCode, AppContext.Settings.TransparentConversation.IsReceptionModeEnabled);
                    AppContext.Settings.RecordingSetting.IsChatGPTSummarize = false;
                    AppContext.Settings.RecordingSetting.IsAutoCorrect = false;
                    AppContext.Settings.StreammingPanelProperties.IsDisableLite = false;
                }
            }
            else
            {
                loginUser.isListView = true;
                loginUser.isLimitParticipant = false;
                loginUser.isUseWSHttps = false;
                loginUser.isAutoPassword = false;
                loginUser.isNameShow = false;
                // Lite users get AI summary and auto-correct enabled without any group setting.
                loginUser.isUseChatGPT = true;
                loginUser.isUseAutoCorrect = true;
                loginUser.isTransparentConversationEnabled = ReceptionModeGroupPolicy.IsEnabled(
                    loginUser.GroupCode, AppContext.Settings.TransparentConversation.IsReceptionModeEnabled);
                AppContext.Settings.StreammingPanelProperties.IsDisableLite = false;
            }

            // Re-checked because the group-settings request may have taken long enough for another
            // login or logout to happen.
            if (!ReferenceEquals(loginUser, AppContext.User))
            {
                IsLoginSuccess = false;
                return;
            }
            ApplicationModePolicy.ApplyForLogin(loginUser, AppContext.Settings);
            // Only forced reception groups try to enable Windows startup, and a failure there is
            // logged without stopping the login.
            await EnsureWindowsStartupForReceptionGroupAsync(loginUser);
            if (!ReferenceEquals(loginUser, AppContext.User))
            {
                IsLoginSuccess = false;
                return;
            }
            // Saves the settings changed by the group flags and the mode policy before reception
            // config is loaded.
            AppContext.SaveSettings();

            // These values are captured so the UI lambda below can detect that the user, the
            // settings object or the group changed while the config was loading.
            var receptionUser = loginUser;
            var receptionSettings = AppContext.Settings;
            var receptionGroup = receptionUser.GroupCode;
            var receptionVersion = receptionUser.Version;
            // The reception config is loaded on the thread pool only for users allowed corporate
            // modes; it yields an action that is applied later on the UI thread, or null.
            Action<SettingsRoot> applyReceptionConfig = ApplicationModePolicy.CanUseCorporateModes(receptionUser)
                ? await Task.Run(() => ReceptionConfigStore
                    .Load(receptionGroup, receptionVersion))
                : null;
            if (!await Dispatcher.InvokeAsync(() =>
            {
                // Aborts if the user or the settings instance has been replaced, or if the group
                // code changed, ignoring case.
                if (!ReferenceEquals(receptionUser, AppContext.User)
                    || !ReferenceEquals(receptionSettings, AppContext.Settings)
                    || !string.Equals(receptionGroup, loginUser?.GroupCode, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                applyReceptionConfig?.Invoke(receptionSettings);
                // Transparent conversation turns multi-color off; settings are saved again only if
                // the config or this change modified them.
                bool disableMultiColor = loginUser.isTransparentConversationEnabled
                    && receptionSettings.StreammingPanelProperties.AllowMultiColor;
                if (disableMultiColor)
                {
                    receptionSettings.StreammingPanelProperties.AllowMultiColor = false;
                }
                if (applyReceptionConfig != null || disableMultiColor)
                {
                    AppContext.SaveSettings();
                }
                return true;
            }))
            {
                return;
            }

            // Prepares local storage folders and the common dictionary before the final UI stage.
            AudioStoreHelper.Create();
            EncryptedObnoZaDataManager.CreateSystemHiddenFolder();
            DictionaryStore.CopyCommonDictionary();

            // Runs the last stage on the UI thread. InvokeAsync with an async lambda yields a task
            // of a task, and Unwrap makes the outer await wait until the lambda has finished.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                if (IsExit || App.IsAppExitRequested || !ReferenceEquals(loginUser, AppContext.User))
                {
                    IsLoginSuccess = false;
                    return;
                }

                // Declining the domain confirmation clears the user and ends the login.
                if (!await CheckMelvotecDomainAsync(loginUser.Email))
                {
                    IsLoginSuccess = false;
                    if (ReferenceEquals(loginUser, AppContext.User))
                    {
                        AppContext.ClearUserInfo();
                    }
                    return;
                }
                if (IsExit || App.IsAppExitRequested || !ReferenceEquals(loginUser, AppContext.User))
                {
                    IsLoginSuccess = false;
                    return;
                }
                if (IsLoginSuccess)
                {
                    // For automatic login the logged-in user must match the stored confirmed
                    // identity; a mismatch clears the user and shows a message.
                    if (automaticLogin != null && !LoginIdentityPolicy.MatchesConfirmedUser(
                        automaticLogin, loginUser, LoginIdentityPolicy.CurrentScope()))
                    {
                        IsLoginSuccess = false;
                        AppContext.ClearUserInfo();
                        SetErrorMsg(LoginIdentityPolicy.Message("LoginIdentityMismatch"));
                        return;
                    }
                    // Login info and user info are saved and background tasks started before
                    // LoginWindowCompleted is raised, so listeners see the finished state.
                    RecommendationHelper.WriteLoginInfo(AppConfig.LoginInfoPath, loginUser, true);
                    loginUser.SaveUserInfo();
                    StartPostLoginTasks(loginUser, loginApiContext);
                    OnLoginWindowCompleted(EventArgs.Empty);
                }
            }).Task.Unwrap();
        }

        /// <summary>
        /// Does nothing unless the user is still current, may use corporate modes, and belongs to a
        /// group for which reception mode is forced.
        /// </summary>
        private async Task EnsureWindowsStartupForReceptionGroupAsync(UserInfo loginUser)
        {
            if (!ReferenceEquals(loginUser, AppContext.User)
                || !ApplicationModePolicy.CanUseCorporateModes(loginUser)
                || !ReceptionModeGroupPolicy.IsForced(loginUser?.GroupCode))
            {
                return;
            }

            // The result is only logged; the login continues whether or not startup registration
            // worked.
            var startupResult = await WindowsStartupRegistrationService.TrySetEnabledAsync(enabled: true);
            if (startupResult.Succeeded)
            {
                ClsLog.Info("Windows startup enabled for reception group. group=" + loginUser.GroupCode);
            }
            else
            {
                ClsLog.Warn(
                    "Windows startup could not be enabled for reception group. " +
                    $"group={loginUser.GroupCode}, reason={startupResult.ErrorMessage}");
            }
        }

        /// <summary>
        /// Starts the post-login background service with three callbacks: notification count,
        /// message or proxy popup, and dictionary reload. Each callback goes through
        /// QueuePostLoginUiUpdate so that stale sessions are ignored.
        /// </summary>
        private void StartPostLoginTasks(UserInfo user, ApiContext apiContext)
        {
            if (user == null || !ReferenceEquals(user, AppContext.User))
            {
                return;
            }

            PostLoginInitializationService.Start(
                user,
                apiContext,
                session => QueuePostLoginUiUpdate(session, () => MainWindow.Instance?.NotificationCount()),
                (session, message, proxyAuthenticationRequired) => QueuePostLoginUiUpdate(
                    session,
                    () =>
                    {
                        if (proxyAuthenticationRequired)
                        {
                            PopupHelper.ShowProxyAuthenticationRequiredMessage();
                        }
                        else
                        {
                            PopupHelper.ShowMessage(message);
                        }
                    }),
                session => QueuePostLoginUiUpdate(
                    session,
                    () => MainWindow.Instance?.ReloadPrimaryBoardDictionary()));
        }

        private void QueuePostLoginUiUpdate(
            LoginBackgroundTaskRunner.Session session,
            Action update)
        {
            // Checked before queuing to avoid posting to a dispatcher that is shutting down or to
            // a session that was replaced.
            if (!session.IsCurrent
                || Dispatcher.HasShutdownStarted
                || Dispatcher.HasShutdownFinished)
            {
                return;
            }

            // BeginInvoke keeps the background runner from blocking; the session and exit state
            // are checked again because they can change before the queued item runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (session.IsCurrent && !IsExit && !Dispatcher.HasShutdownStarted)
                {
                    update();
                }
            }));
        }

        private void CheckLiteChanged(object sender, RoutedEventArgs e)
        {
            // Lite needs no group ID and no proxy editing, so both controls are hidden; leaving
            // Lite clears the group text so an old value is not reused.
            BrushConverter brushConverter = new BrushConverter();
            if (checkLite.IsChecked.GetValueOrDefault())
            {
                ProxyEditButton.Visibility = Visibility.Hidden;
                GroupIDBox.IsEnabled = false;
                GroupIDBox.Background = (Brush)brushConverter.ConvertFrom("#b7b7b7");
                GroupIDBox.Visibility = Visibility.Hidden;

            }
            else
            {
                ProxyEditButton.Visibility = Visibility.Visible;
                GroupIDBox.IsEnabled = true;
                GroupIDBox.Background = (Brush)brushConverter.ConvertFrom("#FFFFFF");
                GroupIDBox.Visibility = Visibility.Visible;
                GroupIDBox.Text = string.Empty;
            }
            ProxyManager.ApplyGlobalProxySettings(forceLite: checkLite.IsChecked == true);
        }
        private void CheckLiteRegisterChanged(object sender, RoutedEventArgs e)
        {
            BrushConverter brushConverter = new BrushConverter();
            // On the register tab Lite enables the account fields at once, because no group check
            // is needed; outside Lite they stay disabled until a group is confirmed.
            if (checkLiteRegister.IsChecked.GetValueOrDefault())
            {
                ProxyEditButton.Visibility = Visibility.Hidden;
                ShowItemsTabRegister();
                GroupIDBoxRegister.IsEnabled = false;
                GroupIDBoxRegister.Background = (Brush)brushConverter.ConvertFrom("#b7b7b7");
                GroupIDBoxRegister.Visibility = Visibility.Hidden;
            }
            else
            {
                ProxyEditButton.Visibility = Visibility.Visible;
                HideItemsTabRegister();
                GroupIDBoxRegister.IsEnabled = true;
                GroupIDBoxRegister.Background = (Brush)brushConverter.ConvertFrom("#FFFFFF");
                GroupIDBoxRegister.Visibility = Visibility.Visible;
                GroupIDBoxRegister.Focus();
                // Existing group text is checked again right away, so the fields unlock if it is
                // still valid.
                if (!string.IsNullOrEmpty(GroupIDBoxRegister.Text))
                {
                    GroupIdBoxRegisterLostFocusHandle(sender, null);
                }
            }

            // Agreements are reset and disabled on each switch, because the terms link differs
            // between modes and a checkbox is enabled again only once its link has been opened.
            CheckBoxTerms.IsChecked = false;
            CheckBoxTerms.IsEnabled = false;
            CheckBoxPolicy.IsChecked = false;
            CheckBoxPolicy.IsEnabled = false;

            RegisterButtonChangeState();
            ProxyManager.ApplyGlobalProxySettings(forceLite: checkLiteRegister.IsChecked == true);
        }

        /// <summary>
        /// バリデーション警告の赤枠を解除する
        /// </summary>
        private void ResetInputBorder(Control control)
        {
            // ClearValue drops the local red brush so the border brush from the style applies
            // again.
            control.ClearValue(Control.BorderBrushProperty);
        }

        //エラーメッセージ表示
        public void OpenErrorDialog(string msg)
        {
            // Invoke makes the dialog safe to request from worker threads; the dialog is kept in
            // cWarningMsg.
            Application.Current.Dispatcher.Invoke(() =>
            {
                cWarningMsg = new CWarningMsg(this, true);
                cWarningMsg.txtMessage.Text = msg;
                cWarningMsg.Show();
            });
        }

        public static bool IsConnectedToInternet()
        {
            // Any exception from the native connectivity check is logged and treated as offline.
            try { return InternetGetConnectedState(out _, 0); }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                return false;
            }
        }

        private void WindowStateHandle(object sender, RoutedEventArgs e)
        {
            // Handles only the button named MinimizeButton; any other sender does nothing.
            if ((sender as Button)?.Name == "MinimizeButton")
            {
                WindowState = WindowState.Minimized;
            }
        }

        //ProxyEditButton
        async private void ProxyEditClick(object sender, RoutedEventArgs e)
        {
            try
            {
                CManualProxySettings settings = new CManualProxySettings(RootContentDialogHost);
                // Changes are applied only if the dialog is confirmed.
                if (await settings.ShowSettingAsync())
                {
                    bool isProxyEnable, isLiteMode;

                    isLiteMode = checkLite.IsChecked == true || checkLiteRegister.IsChecked == true;
                    isProxyEnable = AppContext.Settings?.RecordingSetting?.IsProxyEnable == true;

                    // A runtime override would mask the new choice, so it is cleared first;
                    // disabling the proxy also drops all stored proxy session states.
                    ProxyManager.ClearRuntimeProxyOverride();
                    if (!isProxyEnable)
                    {
                        ProxyManager.ClearAllSessionStates();
                    }
                    setEnvProxy(isProxyEnable, isLiteMode);
                    AppContext.SaveSettings();
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        public bool IsLoginSuccess { get; private set; }
        public bool IsExit { get; private set; }

        /// <summary>
        /// The flag is saved into settings before the global proxy is applied, so
        /// ApplyGlobalProxySettings sees the new value.
        /// </summary>
        private void setEnvProxy(bool flag, bool forceLite = false)
        {
            AppContext.Settings.RecordingSetting.IsProxyEnable = flag;
            ProxyManager.ApplyGlobalProxySettings(forceLite: forceLite);
        }

        /// <summary>
        /// Leaves the stored proxy flag unchanged but reapplies it with the Lite state from either
        /// tab's checkbox, optionally saving settings.
        /// </summary>
        private void SyncProxySelectionFromUi(bool saveSettings)
        {
            bool currentProxyState = AppContext.Settings?.RecordingSetting?.IsProxyEnable == true;
            bool isLiteMode = checkLite.IsChecked == true || checkLiteRegister.IsChecked == true;

            setEnvProxy(currentProxyState, isLiteMode);
            if (saveSettings)
            {
                AppContext.SaveSettings();
            }
        }

        #region PasswordFIx
        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The red border goes away as soon as the user edits the field.
            ResetInputBorder(PwBox);
        }
        private void FocusLoginPasswordInput()
        {
            PwBox.Focus();
        }
        private void PwdBoxRegister_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ResetInputBorder(PwBoxRegister);
        }
        private void FocusRegisterPasswordInput()
        {
            PwBoxRegister.Focus();
        }
        private void PwdBoxRegisterConfirm_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ResetInputBorder(PwBoxRegisterConfirm);
        }
        private void FocusRegisterPasswordConfirmInput()
        {
            PwBoxRegisterConfirm.Focus();
        }
        #endregion

        #region tabEvents

        private void TabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Acts only while Init is running, because IsInit is true only between its two
            // assignments; tab changes at other times return here.
            if (!IsInit) return;
            checkLite.IsChecked = false;
            checkLiteRegister.IsChecked = false;
            // Unchecks both Lite boxes and reapplies the saved proxy flag without forced Lite.
            setEnvProxy(AppContext.Settings.RecordingSetting.IsProxyEnable);
        }

        #endregion

        #region Register

        private void CheckBoxTerms_Click(object sender, RoutedEventArgs e)
        {
            RegisterButtonChangeState();
        }

        private void CheckBoxPolicy_Click(object sender, RoutedEventArgs e)
        {
            RegisterButtonChangeState();
        }

        private void RegisterButtonChangeState()
        {
            bool groupTerms = CheckBoxTerms.IsChecked.GetValueOrDefault();
            bool privatePolicy = CheckBoxPolicy.IsChecked.GetValueOrDefault();
            // The register button needs both agreement checkboxes; the reminder text is shown
            // exactly while the button is disabled.
            btnRegister.IsEnabled = groupTerms && privatePolicy;
            ReviewTermsPrivacyMessage.Visibility = btnRegister.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowItemsTabRegister()
        {
            SetRegisterItemsState(true, "#FFFFFF");
        }

        private void HideItemsTabRegister()
        {
            SetRegisterItemsState(false, "#b7b7b7");
        }

        /// <summary>
        /// Register fields stay visible in both states; only the enabled state and the background
        /// colour change (white when enabled, grey when disabled).
        /// </summary>
        private void SetRegisterItemsState(bool isEnabled, string background)
        {
            BrushConverter brushConverter = new BrushConverter();
            foreach (Control item in new Control[] { UsernameBoxRegister, EmailBoxRegister, PwBoxRegister, PwBoxRegisterConfirm })
            {
                item.IsEnabled = isEnabled;
                item.Background = (Brush)brushConverter.ConvertFrom(background);
                item.Visibility = Visibility.Visible;
            }
        }

        private async void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            // The spinner is hidden in the finally block on every path, including validation
            // failures.
            Spinner.ShowLoading(Instance);
            try
            {
                // The proxy choice is saved before validation, so it persists even if registration
                // stops early.
                SyncProxySelectionFromUi(saveSettings: true);
                var groupId = "";
                var isCheckLite = false;
                var username = "";
                var email = "";
                var password = "";
                var passwordConfirm = "";
                // Reads and clears all fields in one Dispatcher call, so the validation below
                // works on plain copied values.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ResetInputBorder(GroupIDBoxRegister);
                    ResetInputBorder(UsernameBoxRegister);
                    ResetInputBorder(EmailBoxRegister);
                    ResetInputBorder(PwBoxRegister);
                    ResetInputBorder(PwBoxRegisterConfirm);
                    errorMsg.Text = "";
                    GroupErrMsgRegister.Text = "";
                    UsernameErrMsgRegister.Text = "";
                    EmailErrMsgRegister.Text = "";
                    PwErrMsgRegister.Text = "";
                    PwErrMsgRegisterConfirm.Text = "";
                    var input = GroupIDBoxRegister.Text.Trim();
                    groupId = LoginIdentityPolicy.ResolveGroupId(input, groupIds);
                    isCheckLite = checkLiteRegister.IsChecked.GetValueOrDefault();
                    username = UsernameBoxRegister.Text.Trim();
                    email = EmailBoxRegister.Text.Trim();
                    password = PwBoxRegister.Password;
                    passwordConfirm = PwBoxRegisterConfirm.Password;
                });
                IsEMail contact = new IsEMail();

                // A null group means the text could not be resolved to a single group, and an
                // empty one means nothing was entered; both block registration outside Lite.
                if (string.IsNullOrEmpty(groupId) && !isCheckLite)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        GroupErrMsgRegister.Text = groupId == null
                            ? LoginIdentityPolicy.Message("AmbiguousGroupId")
                            : Properties.Resources.EnterGroupID;
                        GroupIDBoxRegister.BorderBrush = Brushes.Red;
                        GroupIDBoxRegister.Focus();
                    });
                    return;
                }

                if (username == "")
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        UsernameErrMsgRegister.Text = Properties.Resources.EnterUserName;
                        UsernameBoxRegister.BorderBrush = Brushes.Red;
                        UsernameBoxRegister.Focus();
                    });
                    return;
                }

                if (email == "")
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        EmailErrMsgRegister.Text = Properties.Resources.EnterEmail;
                        EmailBoxRegister.BorderBrush = Brushes.Red;
                        EmailBoxRegister.Focus();
                    });
                    return;
                }
                else if (!contact.IsEmailValid(email) || !email.Contains("."))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        EmailErrMsgRegister.Text = Properties.Resources.InvalidEmailFormat;
                        EmailBoxRegister.BorderBrush = Brushes.Red;
                        EmailBoxRegister.Focus();
                    });
                    return;
                }

                if (password == "")
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PwErrMsgRegister.Text = Properties.Resources.EnterPassword;
                        PwBoxRegister.BorderBrush = Brushes.Red;
                        FocusRegisterPasswordInput();
                    });
                    return;
                }

                if (passwordConfirm == "")
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PwErrMsgRegisterConfirm.Text = Properties.Resources.EnterPasswordConfirmation;
                        PwBoxRegisterConfirm.BorderBrush = Brushes.Red;
                        FocusRegisterPasswordConfirmInput();
                    });
                    return;
                }

                // 半角英数記号チェック
                if (!RegexPolicy.IsMatch(password, "^[a-zA-Z0-9!-/:-@¥[-`{-~]+$"))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PwErrMsgRegister.Text = Properties.Resources.PasswordCharacterRestriction;
                        PwBoxRegister.BorderBrush = Brushes.Red;
                        FocusRegisterPasswordInput();
                    });
                    return;
                }

                // Fewer than eight characters is rejected; for example, "abc1234" has seven.
                if (password.Length < 8)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PwErrMsgRegister.Text = Properties.Resources.PasswordMinLength;
                        PwBoxRegister.BorderBrush = Brushes.Red;
                        FocusRegisterPasswordInput();
                    });
                    return;
                }

                // Compared ordinally, so case and exact characters must match.
                if (!string.Equals(password, passwordConfirm, StringComparison.Ordinal))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PwErrMsgRegister.Text = Properties.Resources.PasswordMismatch;
                        PwBoxRegister.BorderBrush = Brushes.Red;
                        FocusRegisterPasswordInput();
                    });
                    return;
                }

                if (password.Contains(email.Split('@')[0], StringComparison.OrdinalIgnoreCase))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PwErrMsgRegister.Text = Properties.Resources.PasswordContainsEmail;
                        PwBoxRegister.BorderBrush = Brushes.Red;
                        FocusRegisterPasswordInput();
                    });
                    return;
                }

                // The same case-insensitive containment test is applied to the user name.
                if (password.Contains(username, StringComparison.OrdinalIgnoreCase))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PwErrMsgRegister.Text = Properties.Resources.PasswordContainsUserName;
                        PwBoxRegister.BorderBrush = Brushes.Red;
                        FocusRegisterPasswordInput();
                    });
                    return;
                }

                // 英数字混合チェック
                if (!RegexPolicy.IsMatch(password, "[a-zA-Z]") || !RegexPolicy.IsMatch(password, "[0-9]"))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PwErrMsgRegister.Text = Properties.Resources.PasswordAlphaNumericRequirement;
                        PwBoxRegister.BorderBrush = Brushes.Red;
                        FocusRegisterPasswordInput();
                    });
                    return;
                }

                // The same schema choice as in login: Lite, the special group for ObnoZa2019, or
                // Full.
                var versionEnum = SchemaVersionEnum.Full;
                if (isCheckLite)
                {
                    versionEnum = SchemaVersionEnum.Lite;
                }
                else if (groupId == "EQU_75167")
                {
                    versionEnum = SchemaVersionEnum.ObnoZa2019;
                }

                var registrationResult = await ExecuteRegistrationRequestAsync(
                    versionEnum,
                    groupId,
                    email,
                    password,
                    passwordConfirm,
                    username);

                // On 407 the user is asked to authenticate to the proxy; a refusal ends the
                // attempt, and acceptance retries the request exactly once.
                if (registrationResult.statusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    ClsLog.Info("Account registration requires proxy authentication. " +
                        $"requestUrl={registrationResult.failedRequestUrl ?? "-"}");
                    if (!PopupHelper.ShowProxyAuthenticationRequiredMessage(this, registrationResult.failedRequestUrl))
                    {
                        return;
                    }

                    registrationResult = await ExecuteRegistrationRequestAsync(
                        versionEnum,
                        groupId,
                        email,
                        password,
                        passwordConfirm,
                        username);
                }

                var (statusCode, errMessage, retryFailedRequestUrl) = registrationResult;
                switch (statusCode)
                {
                    case HttpStatusCode.Created:
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Acts only if no general error is shown. It records consent to the
                            // corporate or personal terms plus the privacy policy, moves the
                            // credentials to the login tab, clears the register form and switches
                            // tabs.
                            if (errorMsg.Text == "")
                            {
                                if (versionEnum != SchemaVersionEnum.Lite)
                                {
                                    GroupIDBox.Text = groupId;
                                    PolicyConsentService.Accept(AppContext.Settings,
                                        PolicyDocumentType.TermsCorporate, "ja-JP", "app",
                                        AppConfig.Version, AppContext.User?.UserCode);
                                }
                                else
                                {
                                    checkLite.IsChecked = true;
                                    PolicyConsentService.Accept(AppContext.Settings,
                                        PolicyDocumentType.TermsPersonal, "ja-JP", "app",
                                        AppConfig.Version, AppContext.User?.UserCode);
                                }
                                PolicyConsentService.Accept(AppContext.Settings,
                                    PolicyDocumentType.PrivacyPolicy, "ja-JP", "app",
                                    AppConfig.Version, AppContext.User?.UserCode);
                                AppContext.SaveSettings();
                                EmailBox.Text = email;
                                PwBox.Password = password;
                                GroupIDBoxRegister.Text = "";
                                UsernameBoxRegister.Text = "";
                                EmailBoxRegister.Text = "";
                                PwBoxRegister.Password = "";
                                PwBoxRegisterConfirm.Password = "";
                                checkLiteRegister.IsChecked = false;
                                TabLogin.IsSelected = true;
                                TabRegister.IsSelected = false;
                            }
                        });
                        // Logs in at once with the new credentials; the null event args are not
                        // read by btnLogin_Click.
                        btnLogin_Click(sender, null);
                        break;
                    case HttpStatusCode.ProxyAuthenticationRequired:
                        // A second 407 after the retry is logged and shown, with no further retry.
                        ClsLog.Warn("Account registration proxy authentication retry failed. " +
                            $"requestUrl={retryFailedRequestUrl ?? "-"}");
                        PopupHelper.ShowProxyAuthenticationRequiredMessage(this, retryFailedRequestUrl);
                        break;
                    default:
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            SetErrorMsg(errMessage);
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            finally
            {
                Application.Current.Dispatcher.Invoke(() => Spinner.HideImmediately());
            }
        }

        private Task<(HttpStatusCode statusCode, string errMessage, string failedRequestUrl)> ExecuteRegistrationRequestAsync(
            SchemaVersionEnum versionEnum, string groupId,
            string email, string password, string passwordConfirm, string username)
        {
            // Moves the synchronous RegisterProcessing onto the thread pool and packs its out
            // parameters into a tuple.
            return Task.Run(() =>
            {
                var statusCode = RegisterProcessing(versionEnum, groupId, email, password,
                    passwordConfirm, username, out string errMessage, out string failedRequestUrl);
                return (statusCode, errMessage, failedRequestUrl);
            });
        }

        private void SetErrorMsg(string errorResponseMsg)
        {
            // Strips one pair of surrounding quotes, so a server message like "\"abc\"" becomes
            // "abc".
            if (errorResponseMsg.StartsWith("\"") && errorResponseMsg.EndsWith("\""))
            {
                errorResponseMsg = errorResponseMsg.Substring(1, errorResponseMsg.Length - 2);
            }

            // Adds the "※" marker once, so "abc" becomes "※abc" while "※abc" stays as it is.
            if (!errorResponseMsg.StartsWith("※"))
            {
                errorResponseMsg = "※" + errorResponseMsg;
            }

            //Login
            if (errorResponseMsg.Contains("グループIDが存在しません。再度ご確認ください") || errorResponseMsg.Contains("入力されたグループIDが存在しません"))
            {
                if (TabLogin.IsSelected)
                {
                    GroupIDBox.BorderBrush = Brushes.Red;
                    GroupIDBox.Focus();
                    GroupErrMsg.Text = errorResponseMsg;
                }
                else if (TabRegister.IsSelected)
                {
                    GroupIDBoxRegister.BorderBrush = Brushes.Red;
                    GroupIDBoxRegister.Focus();
                    GroupErrMsgRegister.Text = errorResponseMsg;
                }

            }
            else if (errorResponseMsg.Contains("入力したメールアドレスもしくはパスワードが正しくありません。再度ご確認ください") ||
            errorResponseMsg.Contains("入力したアカウントは存在しません。再度ご確認ください") ||
            errorResponseMsg.Contains("5回続けてログインに失敗したため、アカウントがロックされました。管理者にご連絡ください") ||
            errorResponseMsg.Contains("アカウントがロックされています。管理者にご連絡ください"))
            {
                EmailBox.BorderBrush = Brushes.Red;
                EmailBox.Focus();
                PwBox.BorderBrush = Brushes.Red;
                PwErrMsg.Text = errorResponseMsg;
            }
            // CreateAccount
            else if (errorResponseMsg.Contains("入力されたメールアドレスは、既にアカウントが登録されています"))
            {
                EmailBoxRegister.BorderBrush = Brushes.Red;
                EmailBoxRegister.Focus();
                EmailErrMsgRegister.Text = errorResponseMsg;
            }
            else if (errorResponseMsg.Contains("パスワードと確認用パスワードが異なります"))
            {
                PwBoxRegister.BorderBrush = Brushes.Red;
                FocusRegisterPasswordInput();
                PwErrMsgRegister.Text = errorResponseMsg;
            }
            else
            {
                errorMsg.Text = errorResponseMsg;
            }
        }
        private void UpdateLanguageConfig(string language)
        {
            // An unknown language code falls back to jp through GetLangEnumFromSTTLang.
            AppContext.Settings.RecordingSetting.Lang = (int)GetLangEnumFromSTTLang(language);
        }

        private void UpdateSubLanguageConfig(string subLanguage)
        {
            AppContext.Settings.RecordingSetting.TranslationLang = (int)GetLangEnumFromSTTLang(subLanguage);
            // The value "non" turns translation off; the translation language is still set,
            // falling back to jp.
            AppContext.Settings.RecordingSetting.IsTranslationEnable = subLanguage != "non";
        }

        public static LangEnumes GetLangEnumFromSTTLang(string lang)
        {
            // Returns the first enum value whose socket code equals the string; a string with no
            // match gives jp.
            foreach (LangEnumes l in Enum.GetValues(typeof(LangEnumes)))
            {
                if (lang == l.GetSocketLang())
                {
                    return l;
                }
            }
            return LangEnumes.jp;
        }

        #region Melvotec
        private async Task<bool> ShowMelvotecRequirementPopupAsync()
        {
            // Shows the login window if neither window is visible, so the dialog has an owner; the
            // main window is preferred as owner when it is visible.
            if (!IsVisible && MainWindow.Instance?.IsVisible != true)
            {
                Show();
            }
            CWindowBase ownerWindow = MainWindow.Instance?.IsVisible == true
                ? MainWindow.Instance : Instance;
            var contentPanel = new StackPanel();
            contentPanel.Children.Add(new TextBlock
            {
                Text = Properties.Resources.RequestEveryoneAtMelvotec,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            contentPanel.Children.Add(new TextBlock
            {
                Text = string.Join(Environment.NewLine,
                    Properties.Resources.FollowOperationalRules,
                    Properties.Resources.ConfidentialInfoRestriction,
                    Properties.Resources.InformParticipantsBeforeRecording,
                    Properties.Resources.ProhibitUseOutsideBusinessHours),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 520
            });
            bool accepted = await AppDialogService.ConfirmAsync(
                ownerWindow,
                contentPanel,
                MelvotecDomainConfig.AcceptText,
                MelvotecDomainConfig.DeclineText,
                null);
            // Declining destroys the main window if one exists, and the result is passed back to
            // the login chain.
            if (!accepted && MainWindow.Instance != null)
            {
                MainWindow.Instance.Destroy();
            }
            return accepted;
        }

        private async Task<bool> CheckMelvotecDomainAsync(string email)
        {
            // With the popup disabled, every email passes.
            if (!MelvotecDomainConfig.IsRequirementPopupEnabled)
            {
                return true;
            }

            bool result = true;
            // The popup appears only for an email that contains no acceptance domain but contains
            // a refusal domain, and only while no previous showing is stored. The checks are plain
            // substring tests on the whole address.
            if (!MelvotecDomainConfig.AcceptanceDomain.Any(x => email.Contains(x))
                && MelvotecDomainConfig.RefusalDomain.Any(x => email.Contains(x))
                && string.IsNullOrEmpty(ConfigurationManagerEx.GetStrValue("MelvotecLastShowing")))
            {
                // The showing date is stored before the popup opens, so the popup is not shown
                // again while that value exists.
                ConfigurationManagerEx.SaveMelvotecLastShowing(DateTime.Now.ToString("dd/MM/yyyy"));
                result = await ShowMelvotecRequirementPopupAsync();
            }
            return result;
        }

        #endregion

        private async void ForgetPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks connectivity before opening the dialog, because the dialog needs the
                // network.
                if (!IsConnectedToInternet())
                {
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }
                CForgetPassword settings = new CForgetPassword(RootContentDialogHost, this);
                await settings.ShowSettingAsync();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // The link is chosen by the Hyperlink's element Name, not by its NavigateUri.
                var url = (sender as Hyperlink)?.Name;
                if (url == "LinkTerms")
                {
                    if (checkLiteRegister.IsChecked == true)
                    {
                        Process.Start(new ProcessStartInfo("https://vendor.example/terms-f") { UseShellExecute = true });
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo("https://vendor.example/terms-p") { UseShellExecute = true });
                    }
                    // Opening a link is what enables its agreement checkbox, so the user must open
                    // the terms before they can agree.
                    CheckBoxTerms.IsEnabled = true;
                }
                else if (url == "LinkPolicy")
                {
                    Process.Start(new ProcessStartInfo("https://vendor.example/policy") { UseShellExecute = true });
                    CheckBoxPolicy.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            // Always marked handled, even after an error, so WPF does not navigate by itself.
            e.Handled = true;
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Closes only the first open list that the click is outside of; the register group box
            // goes through its lost-focus handler, which also validates the group.
            if (GroupIDBox.IsSuggestionListOpen && !GroupIDBox.IsMouseOver)
            {
                GroupIDBox.IsSuggestionListOpen = false;
            }
            else if (EmailBox.IsSuggestionListOpen && !EmailBox.IsMouseOver)
            {
                EmailBox.IsSuggestionListOpen = false;
            }
            else if (GroupIDBoxRegister.IsSuggestionListOpen && !GroupIDBoxRegister.IsMouseOver)
            {
                GroupIdBoxRegisterLostFocusHandle(sender, null);
            }
        }

        private double previousVerticalOffset;
        private void _scrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Offsets that differ by 0.1 or less are ignored, and the stored offset is updated
            // only after a real scroll.
            if (Abs(previousVerticalOffset - _scrollViewer.VerticalOffset) > 0.1)
            {
                if (GroupIDBox.IsSuggestionListOpen)
                {
                    GroupIDBox.IsSuggestionListOpen = false;
                }
                else if (EmailBox.IsSuggestionListOpen)
                {
                    EmailBox.IsSuggestionListOpen = false;
                }
                else if (GroupIDBoxRegister.IsSuggestionListOpen)
                {
                    GroupIdBoxRegisterLostFocusHandle(sender, null);
                }

                previousVerticalOffset = _scrollViewer.VerticalOffset;
            }
        }

        private async void CWindowBase_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // The first close of a visible window is cancelled right away, because e.Cancel
                // must be set before the await returns control to WPF; the window is closed later
                // only after confirmation.
                if (Visibility == Visibility.Visible && !isCloseConfirmed && !App.IsAppExitRequested)
                {
                    e.Cancel = true;
                    if (!await AppDialogService.ConfirmAsync(
                        this,
                        Properties.Resources.AppExitConfirm,
                        Properties.Resources.DoExit,
                        Properties.Resources.Cancel,
                        null))
                    {
                        return;
                    }
                    isCloseConfirmed = true;
                    // Defer the actual teardown so this modal cannot be opened again
                    // after this window instance is already disposed.
                    Dispatcher.BeginInvoke(
                        new Action(Close),
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
                else
                {
                    // Final close path: it marks the window as exiting, stops network events,
                    // tells listeners and removes the loading overlay.
                    IsExit = true;
                    NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(LoginNetworkAvailabilityChanged);
                    OnLoginWindowCompleted(EventArgs.Empty);
                    CloseSimpleLoading();
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Looks up the shared instance by its type name and casts it to Login.
        /// </summary>
        public static Login Instance => (Login)GetInstance("ZalreLia.Login");

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a window drag.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void LoginWindow_Closing(object sender, RoutedEventArgs e)
        {
            // Goes through CWindowBase_Closing, so the exit confirmation still applies.
            Close();
        }

        #endregion
        private void GroupIdBoxLostFocusHandle(object sender, RoutedEventArgs e)
        {
            GroupIDBox.IsSuggestionListOpen = false;
        }

        private void GroupIdBoxRegisterLostFocusHandle(object sender, RoutedEventArgs e)
        {
            // A disabled box means Lite mode: any earlier group error and red border are cleared,
            // and no request is made.
            if (!GroupIDBoxRegister.IsEnabled)
            {
                GroupErrMsgRegister.Text = "";
                ResetInputBorder(GroupIDBoxRegister);
                GroupIDBoxRegister.IsSuggestionListOpen = false;
                return;
            }
            GroupIDBoxRegister.IsSuggestionListOpen = false;
            if (string.IsNullOrEmpty(GroupIDBoxRegister.Text))
            {
                return;
            }
            // Unresolvable text shows the ambiguity message and keeps the account fields locked.
            var groupId = LoginIdentityPolicy.ResolveGroupId(GroupIDBoxRegister.Text, groupIds);
            if (groupId == null)
            {
                GroupErrMsgRegister.Text = LoginIdentityPolicy.Message("AmbiguousGroupId");
                HideItemsTabRegister();
                return;
            }
            // Uses the same group-to-schema rule as login; the check request runs on the calling
            // thread.
            mApiContext = groupId == "EQU_75167"
                ? new ApiContext(SchemaVersionEnum.ObnoZa2019)
                : new ApiContext(SchemaVersionEnum.Full);
            var res = mApiContext.GroupIdCheckingModelFullVersion.PostCall("\"group_code\":\"{0}\"", groupId);
            HttpStatusCode statusCode = res.StatusCode;
            GroupIdCheckingModel output = res.Data;
            // A failed request or missing data is treated as an unknown group.
            if (statusCode != HttpStatusCode.OK || output == null)
            {
                GroupErrMsgRegister.Text = Properties.Resources.GroupIDDoesNotExist;
                GroupErrMsgRegister.FontSize = 13;
                GroupIDBoxRegister.BorderBrush = Brushes.Red;
                HideItemsTabRegister();
            }
            else
            {
                // The group exists, but accounts can be created only when create_user_setting is
                // true; otherwise a different message is shown at a smaller font.
                if (output.create_user_setting)
                {
                    GroupErrMsgRegister.Text = "";
                    GroupErrMsgRegister.FontSize = 13;
                    ResetInputBorder(GroupIDBoxRegister);
                    ShowItemsTabRegister();
                }
                else
                {
                    GroupErrMsgRegister.Text = Properties.Resources.CreatingAccountNotAllowed;
                    GroupErrMsgRegister.FontSize = 12;
                    GroupIDBoxRegister.BorderBrush = Brushes.Red;
                    HideItemsTabRegister();
                }
            }
        }

        #region Init
        private bool IsVersionUpNotice = false;
        private bool IsInit = false;

        /// <summary>
        /// Resets the window for reuse: it clears the update panel, inputs and success flag, shows
        /// errMsg if given and refills fields from the current user. IsInit is true only inside
        /// this call.
        /// </summary>
        public void Init(bool isVersionUpNotice, HttpStatusCode loginResponse, string errMsg)
        {
            ResetRequiredUpdate();
            IsLoginSuccess = false;
            IsVersionUpNotice = isVersionUpNotice;
            mApiContext = new ApiContext(SchemaVersionEnum.Full);
            checkLite.IsChecked = false;
            GroupIDBox.Text = string.Empty;
            EmailBox.Text = string.Empty;
            PwBox.Password = string.Empty;
            IsInit = true;
            IsExit = false;
            if (!string.IsNullOrEmpty(errMsg))
            {
                SetErrorMsg(errMsg);
            }
            HideItemsTabRegister();
            InitializeLoginInput();
            IsInit = false;
        }

        /// <summary>
        /// Clears all credentials and asks the user to confirm their identity, starting at the
        /// group field.
        /// </summary>
        public void RequireIdentityConfirmation()
        {
            checkLite.IsChecked = false;
            GroupIDBox.Text = string.Empty;
            EmailBox.Text = string.Empty;
            PwBox.Password = string.Empty;
            SetErrorMsg(LoginIdentityPolicy.Message("ConfirmLoginIdentity"));
            GroupIDBox.Focus();
        }

        public void WindowHide()
        {
            Hide();
            CloseSimpleLoading();
        }


        private void ShowSimpleLoading()
        {
            // Closes any existing overlay first, so at most one exists; nothing is shown while the
            // window is hidden, as during automatic login.
            CloseSimpleLoading();

            if (!IsVisible) return;

            cSimpleLoading = new CSimpleLoading(this, true, true);
            cSimpleLoading.Show();
        }

        private void CloseSimpleLoading()
        {
            if (cSimpleLoading != null)
            {
                cSimpleLoading.Close();
                cSimpleLoading = null;
            }
        }

        private CSimpleLoading cSimpleLoading;
        private CWarningMsg cWarningMsg;

        private void SetLoginBusy(bool isBusy)
        {
            // Null checks allow calls before the named controls exist; disabling the register tab
            // stops a registration from starting during a login.
            isLoginProcessing = isBusy;
            if (TabRegister != null) TabRegister.IsEnabled = !isBusy;
            if (btnLogin != null) btnLogin.IsEnabled = !isBusy;
            if (ProxyEditButton != null) ProxyEditButton.IsEnabled = !isBusy;
        }

        private void InitializeLoginInput()
        {
            // Prefills from the current user, including the saved password; a Lite user also has
            // proxy editing hidden.
            if (AppContext.User != null)
            {
                if (!string.IsNullOrEmpty(AppContext.User.GroupCode))
                {
                    GroupIDBox.Text = AppContext.User.GroupCode;
                }

                if (AppContext.User.Version == SchemaVersionEnum.Lite)
                {
                    checkLite.IsChecked = true;
                    ProxyEditButton.Visibility = Visibility.Hidden;
                }

                EmailBox.Text = AppContext.User.Email;
                PwBox.Password = AppContext.User.Password;
            }

            if (!IsConnectedToInternet())
            {
                errorMsg.Text = Properties.Resources.NetworkNotConnected;
            }
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartVersionUpNotice();
        }

        internal void StartVersionUpNotice()
        {
            // The flag is cleared before the task starts, so each Init with a notice request
            // produces at most one check.
            if (IsVersionUpNotice)
            {
                IsVersionUpNotice = false;
                Task.Run(() =>
                {
                    try
                    {
                        VersionUpNotice();
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                    }
                });
            }
        }

        /// <summary>
        /// Fetches the latest version. A 407 or any other failure only shows a popup; a strictly
        /// newer version, compared with GetVersionInt, asks the user and opens the returned
        /// download link on acceptance.
        /// </summary>
        public static void VersionUpNotice()
        {
            var mApiContext = new ApiContext(SchemaVersionEnum.Full);
            var httpResponse = mApiContext.CurrentAppVersionCommonVersion.GetCall("");
            if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                Application.Current.Dispatcher.Invoke(() => PopupHelper.ShowProxyAuthenticationRequiredMessage());
            }
            else if (httpResponse.StatusCode != HttpStatusCode.OK)
            {
                Application.Current.Dispatcher.Invoke(() => PopupHelper.ShowMessage(Properties.Resources.UpdateInfoNotRetrieved));
            }
            else if (AppConfig.GetVersionInt(httpResponse.Data.version) > AppConfig.GetVersionInt(AppConfig.Version))
            {
                // The dialog runs on the UI thread; Unwrap lets the surrounding try observe
                // failures inside the async lambda, so they are logged.
                Task.Run(async () =>
                {
                    try
                    {
                        await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            // The main window becomes the owner when it is visible, otherwise the
                            // login window is used.
                            CWindowBase ownerWindow = Instance;
                            if (MainWindow.Instance?.IsVisible == true)
                            {
                                ownerWindow = MainWindow.Instance;
                            }

                            string message = string.Format(Properties.Resources.UpdateToLatestVersion, httpResponse.Data.version) + Environment.NewLine
                        + Properties.Resources.ReDownloadInstaller + Environment.NewLine
                        + Properties.Resources.Content + "：" + httpResponse.Data.update_contents;
                            if (await AppDialogService.ConfirmAsync(
                                ownerWindow,
                                message,
                                Properties.Resources.Update,
                                Properties.Resources.DoItLater,
                                Properties.Resources.YYDesktopSubtitleAppUpdateRequest))
                            {
                                Process.Start(new ProcessStartInfo { FileName = httpResponse.Data.link, UseShellExecute = true });
                            }
                        }).Task.Unwrap();
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                    }
                });
            }
        }
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (isUpdateRequired)
            {
                return;
            }
            // Enter is left to an open suggestion list for choosing an item; otherwise it submits
            // the active tab, and the register tab only when its button is enabled.
            if (e.Key == Key.Enter && !IsLoginSuggestionListOpen())
            {
                e.Handled = true;
                if (TabLogin.IsSelected)
                {
                    btnLogin.Focus();
                    btnLogin_Click(sender, null);
                }
                else if (TabRegister.IsSelected && btnRegister.IsEnabled)
                {
                    btnRegister.Focus();
                    btnRegister_Click(sender, null);
                }
            }
        }
        #endregion

        #region RequiredUpdate

        /// <summary>
        /// Replaces the login form with the update panel; isUpdateRequired then blocks login input
        /// until ResetRequiredUpdate runs.
        /// </summary>
        private void ShowRequiredUpdate(ApplicationAvailability availability)
        {
            isUpdateRequired = true;
            RequiredUpdateMessage.Text = RequiredApplicationUpdate
                .Message(availability.CurrentVersion,
                    availability.MinimumVersion);
            RequiredUpdateError.Text = string.Empty;
            RequiredUpdateDownloadButton.Content = "公式配布ページを開く";
            RequiredUpdateDownloadButton.IsEnabled = true;
            MainGrid.Visibility = Visibility.Collapsed;
            RequiredUpdatePanel.Visibility = Visibility.Visible;
            RequiredUpdateDownloadButton.Focus();
        }

        private void ResetRequiredUpdate()
        {
            isUpdateRequired = false;
            RequiredUpdatePanel.Visibility = Visibility.Collapsed;
            MainGrid.Visibility = Visibility.Visible;
            RequiredUpdateMessage.Text = string.Empty;
            RequiredUpdateError.Text = string.Empty;
        }

        private void RequiredUpdateBack_Click(object sender, RoutedEventArgs e)
        {
            if (!isUpdateRequired || IsExit)
            {
                return;
            }
            // Returns to the form without logging in; IsLoginSuccess stays false.
            ResetRequiredUpdate();
            IsLoginSuccess = false;
            btnLogin.Focus();
        }

        private void RequiredUpdateDownload_Click(object sender, RoutedEventArgs e)
        {
            // Starts the page and releases the process handle at once.
            OpenRequiredUpdatePage(info => Process.Start(info)?.Dispose());
        }

        /// <summary>
        /// The page opener is passed in, so the button-state logic can run without starting a
        /// process.
        /// </summary>
        internal void OpenRequiredUpdatePage(Action<ProcessStartInfo> openPage)
        {
            if (!isUpdateRequired || IsExit || App.IsAppExitRequested || !RequiredUpdateDownloadButton.IsEnabled)
            {
                return;
            }

            // Disabled before opening so a double click cannot open the page twice; it is enabled
            // again only if opening throws.
            RequiredUpdateDownloadButton.IsEnabled = false;
            try
            {
                openPage(RequiredApplicationUpdate.CreateDownloadPageStartInfo());
                RequiredUpdateDownloadButton.Content = "公式配布ページを開きました";
                RequiredUpdateError.Text = string.Empty;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                RequiredUpdateError.Text = "公式配布ページを開けませんでした。もう一度お試しください。";
                RequiredUpdateDownloadButton.IsEnabled = true;
            }
        }

        #endregion

        #region AutoSuggestBox

        private void EmailBox_TextChanged(Wpf.Ui.Controls.AutoSuggestBox sender, Wpf.Ui.Controls.AutoSuggestBoxTextChangedEventArgs args)
        {
            ResetSuggestionInputBorder(sender);
        }

        private void GroupIdBox_TextChanged(Wpf.Ui.Controls.AutoSuggestBox sender, Wpf.Ui.Controls.AutoSuggestBoxTextChangedEventArgs args)
        {
            ResetSuggestionInputBorder(sender);
        }

        private void GroupIdBoxRegister_TextChanged(Wpf.Ui.Controls.AutoSuggestBox sender, Wpf.Ui.Controls.AutoSuggestBoxTextChangedEventArgs args)
        {
            ResetSuggestionInputBorder(sender);

            // Only typing triggers a check. Once the text reaches 9 characters, the length used
            // for group suggestions, the group is validated as if focus had left the box.
            if (args.Reason != Wpf.Ui.Controls.AutoSuggestionBoxTextChangeReason.UserInput) return;

            if (GroupIDBoxRegister.Text.Length >= 9)
            {
                GroupIdBoxRegisterLostFocusHandle(sender, null);
            }
        }

        private void EmailBox_SuggestionChosen(Wpf.Ui.Controls.AutoSuggestBox sender, Wpf.Ui.Controls.AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            ApplySuggestionValue(EmailBox, args.SelectedItem);
        }

        private void GroupIdBox_SuggestionChosen(Wpf.Ui.Controls.AutoSuggestBox sender, Wpf.Ui.Controls.AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            ApplySuggestionValue(GroupIDBox, args.SelectedItem);
        }

        private void GroupIdBoxRegister_SuggestionChosen(Wpf.Ui.Controls.AutoSuggestBox sender, Wpf.Ui.Controls.AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            ApplySuggestionValue(GroupIDBoxRegister, args.SelectedItem);
            GroupIdBoxRegisterLostFocusHandle(sender, null);
        }

        private void ApplySuggestionValue(Wpf.Ui.Controls.AutoSuggestBox box, object selectedItem)
        {
            // Non-string selections are ignored.
            if (selectedItem is string s)
            {
                box.Text = s;
            }
        }

        private void ResetSuggestionInputBorder(Wpf.Ui.Controls.AutoSuggestBox box)
        {
            ResetInputBorder(box);
        }

        private bool IsLoginSuggestionListOpen()
        {
            // Used by the Enter handler so that Enter on an open list is left to the list.
            return GroupIDBox.IsSuggestionListOpen || EmailBox.IsSuggestionListOpen || GroupIDBoxRegister.IsSuggestionListOpen;
        }

        private void CloseLoginSuggestionLists()
        {
            EmailBox.IsSuggestionListOpen = false;
            GroupIDBox.IsSuggestionListOpen = false;
            GroupIDBoxRegister.IsSuggestionListOpen = false;
        }

        private void RecommendationStoreHandle(string value, string path)
        {
            // Writes only new values, so the suggestion files do not collect duplicates.
            if (!RecommendationHelper.IsExistedValue(value, path))
            {
                RecommendationHelper.Write(value, path);
            }
        }

        private void RecommendationLoadHandle()
        {
            // Filters each stored list with the current box text and sorts it; at construction the
            // text is empty.
            List<string> outputEmail = RecommendationHelper.Filter(EmailBox.Text, AppConfig.RecommendationEmailPath);
            outputEmail.Sort();
            List<string> outputGroup = RecommendationHelper.Filter(GroupIDBox.Text, AppConfig.RecommendationGroupIdPath);
            outputGroup.Sort();

            foreach (var item in outputEmail)
            {
                emails.Add(new KeyValuePair<string, string>(item, item));
            }

            EmailBox.OriginalItemsSource = outputEmail;

            foreach (var item in outputGroup)
            {
                // Only 9-character codes become suggestions. The display keeps the first two and
                // last two characters around '*'.GenerateStr(5), so "ABC123XYZ" shows as "AB" +
                // that + "YZ".
                if (item.Length == 9)
                {
                    groupIds.Add(new KeyValuePair<string, string>(item, $"{item[0]}{item[1]}{'*'.GenerateStr(item.Length - 4)}{item[item.Length - 2]}{item.Last()}"));
                }
            }

            // Both group boxes share the masked list; the real code is kept in groupIds, which
            // ResolveGroupId receives.
            var groupSource = groupIds.Select(x => x.Value).ToList();
            GroupIDBox.OriginalItemsSource = groupSource;
            GroupIDBoxRegister.OriginalItemsSource = groupSource;
        }

        private void LoginWindow_LocationChanged(object sender, EventArgs e)
        {
            // Closes every suggestion list when the window moves, so no list is left open after
            // the move.
            CloseLoginSuggestionLists();
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // Also closes every list when the window loses activation.
            CloseLoginSuggestionLists();
        }
        #endregion
    }
}

/*
 * Handles the meeting menu actions of the captioning panel and connects its speech recognition to
 * the panel. Most click handlers pass the same gates: network availability first, then a session
 * token wherever the server is called. They then call a meeting service or API and show the result
 * in a dialog, and where a menu item is disabled during the call, a finally block turns it back
 * on. Recognition runs through one lazily created SpeechToTextRENLANOR instance, whose callbacks
 * EnsureSpeechRecognitionInstances binds again on every call. ChangeSpeechConfigProcess then picks
 * one reaction to a settings change, unless the mixer is enabled. Typed remarks go out through
 * SendText and each keystroke through SendStreamingText, while a timer counts down the remaining
 * recognition time shown on the panel.
 */
using Microsoft.CognitiveServices.Speech;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Speech.Synthesis;
using System.IO.Compression;
using Websocket.Client;
using ZalreLia.Controls;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Speech.LanguageDetection;
using ZalreLia.UI.Shared;
using static ZalreLia.Contanst.MessageDefault;
using static ZalreLia.MainWindow;

namespace ZalreLia
{
    /// <summary>
    /// PanelStream.xaml の相互作用ロジック
    /// </summary>
    public partial class PanelStream : CWindowBase, ZalreLia.Services.Meetings.ISubtitleEditorBackend, ZalreLia.Services.Meetings.ISubtitleLiveSummaryBackend, ZalreLia.UI.MessageEditing.ISubtitleScriptRegistrationBackend, System.IDisposable, ZalreLia.UI.Shared.ITranscriptionBoardLifecycle, ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget, ZalreLia.UI.Shared.ITranscriptionBoardDialogHost, ZalreLia.UI.Shared.ITranscriptionBoardMeetingDialogHost, ZalreLia.UI.Shared.ITranscriptionBoardDictionaryTarget, ZalreLia.UI.Shared.ITranscriptionBoardAlternativeTextTarget, ZalreLia.UI.Shared.ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// Developer switch toggled by typing the developer group code as a remark; the recognizer
        /// reports dictionary matches while it is set.
        /// </summary>
        private bool IsDictDebug;

        /// <summary>
        /// Meeting-menu dialogs; each field refers to its dialog only while it is open.
        /// </summary>
        private CCheckParticipants cCheckParticipants;
        private CLimitedAddParticipants cLimitedAddParticipants;
        private CRecordingSetting cRecordingSetting;
        private CRecordingSettingSecondary cRecordingSettingSecondary;
        private CShareBrowser cShareBrowser;
        private CHtmlPreview cHtmlPreview;
        /// <summary>
        /// Participants of a limited meeting; null for an open meeting. The participants dialog writes
        /// the edited list back.
        /// </summary>
        internal List<ZalreLia.Controls.CLimitedNewMeeting.SearchedUser>? limit_participants;
        private ZalreLia.Models.Pincode.PinCodeData pinCodeLogging;
        private ZalreLia.Models.ShareBrowser.ShareBrowserData shareBrowserData;
        /// <summary>
        /// Remaining recognition seconds for today, this month and today's speaker separation, counted
        /// down by the usage display.
        /// </summary>
        private long daySecDisplay;
        private long monthSecDisplay;
        private long daySecDiarizationDisplay;
        /// <summary>
        /// Whether typed remarks are read aloud by the local voice.
        /// </summary>
        private bool enableSpeak;
        /// <summary>
        /// Set while the mic button is checked or unchecked from code, so its handlers do not run.
        /// </summary>
        private bool suppressMicButtonEvent;

        private void ClickShowMeetingPW(object sender, RoutedEventArgs e)
        {
            // With no password there is nothing to show, so the menu entry is re-evaluated through
            // RefreshMeetingPasswordMenuVisibility and no popup opens.
            if (string.IsNullOrWhiteSpace(password))
            {
                RefreshMeetingPasswordMenuVisibility();
                return;
            }

            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ZalreLia.UI.Shared.PopupHelper.ShowMessage(Contanst.MessageDefault.NetworkDisconnect);
                return;
            }

            // The popup is modeless because Show is used, so the panel stays usable while the
            // password is displayed; the resource string receives the password as its {0}
            // argument.
            CPopupMsg cPopupMag = new CPopupMsg(this)
            {
                txtMessage =
                {
                    Text = String.Format(Properties.Resources.CurrentMeetingPassword, password),
                }
            };

            cPopupMag.Show();
        } 

        private void ClickSetParticipants(object sender, RoutedEventArgs e)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ZalreLia.UI.Shared.PopupHelper.ShowMessage(Contanst.MessageDefault.NetworkDisconnect);
                return;
            }

            if (!ZalreLia.Extensions.TokenEx.HasSessionToken())
            {
               mainWindow.OpenAlertTimeout();
               return;
            }

            // The participant request runs off the UI thread so the HTTP call does not freeze the
            // panel; the list is rebuilt on the worker thread and only the dialog is created on
            // the dispatcher.
            ZalreLia.Infrastructure.Threading.BackgroundThreadHelper.Start(delegate ()
            {
                try
                {
                    var headerDic = ZalreLia.Services.Authentication.AuthenticatedRequestHeaders.Create(AppContext.User);

                    // These status codes are handed to GetWithHeaderCall along with the headers;
                    // below, only OK opens the dialog, ProxyAuthenticationRequired gets its own
                    // popup, and every other status is read as an API error body.
                    var setList = new List<HttpStatusCode> { HttpStatusCode.OK , HttpStatusCode.BadRequest , HttpStatusCode.Unauthorized };
                    var getParamString = MainWindow.Instance.ApiContext.GetParticipants.CreateHttpGetParamString("{0}", meetingId);
                    var httpResponse = MainWindow.Instance.ApiContext.GetParticipants.GetWithHeaderCall(headerDic, setList, getParamString);

                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        // The shared list is cleared first so that opening the dialog again does
                        // not duplicate entries; hosts get the HostOutput prefix, so a host named
                        // "A" is listed as HostOutput followed by "A".
                        limit_participants.Clear();
                        httpResponse.Data.participants.ForEach(it =>
                        {
                            ZalreLia.Controls.CLimitedNewMeeting.SearchedUser user = new ZalreLia.Controls.CLimitedNewMeeting.SearchedUser();
                            if (it.role == "host")
                            {
                                user.Name = Properties.Resources.HostOutput + it.user_name;
                            }
                            else
                            {
                                user.Name = it.user_name;
                            }
                            user.Mail = it.email;
                            user.Role = it.role;
                            limit_participants.Add(user);
                        });
                        // ShowDialog blocks until the dialog closes, and only then is the field
                        // reset to null, so the field refers to the dialog exactly while it is
                        // open.
                        Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            cLimitedAddParticipants = new ZalreLia.Controls.CLimitedAddParticipants(this, true, limit_participants);
                            cLimitedAddParticipants.ShowDialog();
                            cLimitedAddParticipants = null;
                        }));
                    }
                    else if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        ZalreLia.UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            // The error text is normalized before display: surrounding double
                            // quotes are removed and a "※" prefix is added if missing, so
                            // "\"Invalid\"" becomes "※Invalid" and "※Invalid" stays unchanged.
                            string errorMessage = JsonConvert.DeserializeObject<Models.APIErrResponse>(httpResponse.Message).error_discription;
                            if (errorMessage.StartsWith("\"") && errorMessage.EndsWith("\""))
                            {
                                errorMessage = errorMessage.Substring(1, errorMessage.Length - 2);
                            }
                            if (!errorMessage.StartsWith("※"))
                            {
                                errorMessage = "※" + errorMessage;
                            }
                            ZalreLia.UI.Shared.PopupHelper.ShowMessage(errorMessage);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception on the worker thread, including a failed JSON parse inside the
                    // dispatcher call, ends here and is only logged; the user sees no message.
                    ZalreLia.Infrastructure.Logging.ClsLog.Error(ex);
                }
            });
        }

        private async void ClickMeetingSummary(object sender, RoutedEventArgs e)
        {
            // The closing state is checked both before and after the await, because the panel can
            // close while the report window is being opened.
            if (IsClosed || isMeetingClosing)
            {
                return;
            }

            var summary = await PanelRuntimeHelper.OpenMeetingReportWindowAsync(this);
            // If the panel closed or was hidden during the await, the window that was just opened
            // is closed instead of shown, so no summary is left without its panel.
            if (IsClosed || isMeetingClosing || !this.IsVisible)
            {
                if ((object)summary != null)
                {
                    summary.Close();
                }
                return;
            }

            if ((object)summary != null)
            {
                summary.ShowSummaryWindowIfNeeded();
            }
        }

        private void ClickAIGrarecoPanel(object sender, RoutedEventArgs e)
        {
            OpenGraphicRecording(true);
        }

        /// <summary>
        /// Returns false only when this panel cannot host the graphic recording at all: not
        /// standard mode, not primary, disposed, closing, hidden, no meeting id or the "{***}" id,
        /// or no preview window. It returns true whenever the request was handled, including when a
        /// popup explained why nothing opened.
        /// </summary>
        internal bool OpenGraphicRecording(bool toggle = false, Window placementReference = null)
        {
            if (!UsesStandardModeFeatures || !IsPrimaryPanel || mIsDisposed || isMeetingClosing || !IsVisible || string.IsNullOrWhiteSpace(MeetingId) || MeetingId == "{***}" || cHtmlPreview == null)
            {
                return false;
            }
            if (AppContext.User?.isUseChatGPT != true)
            {
                PopupHelper.ShowMessage(ZalreLia.UI.ToolCenter.ToolCenterText.GraphicRecordingUnavailable, this);
                return true;
            }
            var (canUse, message, _) = ZalreLia.Services.AI.AiUsageLimitService.Check();
            if (!canUse)
            {
                AiUsageLimitUi.ShowLimitReachedAndDisableSummarization(this, message);
                return true;
            }
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(Contanst.MessageDefault.NetworkDisconnect);
                return true;
            }

            // Three outcomes: a hidden preview is placed next to placementReference, or this
            // panel, and initialized; a visible preview is hidden when toggle is set, as it is
            // from the menu click; otherwise it is restored from minimized and brought to the
            // front.
            if (cHtmlPreview.Visibility != Visibility.Visible)
            {
                cHtmlPreview.SetInitialLocation(placementReference ?? this);
                cHtmlPreview.Init();
            }
            else if (toggle)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    cHtmlPreview.Hide();
                });
            }
            else
            {
                if (cHtmlPreview.WindowState == WindowState.Minimized)
                {
                    cHtmlPreview.WindowState = WindowState.Normal;
                }
                cHtmlPreview.Activate();
            }
            return true;
        }

        private bool invitationCodeRetrying;

        private void ClickInvitationCode(object sender, RoutedEventArgs e)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ZalreLia.UI.Shared.PopupHelper.ShowMessage(Contanst.MessageDefault.NetworkDisconnect);
                return;
            }

            if (!ZalreLia.Extensions.TokenEx.HasSessionToken())
            {
                mainWindow.OpenAlertTimeout();
                return;
            }

            InvitationCodeMenu.IsEnabled = false;

            try
            {
                var pinResult = ZalreLia.Services.Meetings.ChannelMeetingService.GetInvitationPinCode(meetingId, mainWindow.ApiContext);

                if (ZalreLia.UI.Shared.MeetingCreationUi.ShowApiResult(pinResult))
                {
                    pinCodeLogging = pinResult.Value;

                    // Remaining seconds are the creation time plus the lifetime minus now; for
                    // example, created 10:00:00 with time_expires 600 and now 10:04:00 gives 360.
                    var lastSecond = Convert.ToInt32((pinCodeLogging.time_create_pin_code.AddSeconds(pinCodeLogging.time_expires) - DateTime.Now).TotalSeconds);
                    // An already expired code is discarded and the handler calls itself once to
                    // request a new one. The nested call disables and re-enables the menu item on its own,
                    // and this call's finally then re-enables it again.
                    if (lastSecond < 0)
                    {
                        pinCodeLogging = null;
                        if (!invitationCodeRetrying)
                        {
                            invitationCodeRetrying = true;
                            try
                            {
                                ClickInvitationCode(sender, e);
                            }
                            finally
                            {
                                invitationCodeRetrying = false;
                            }
                        }
                        return;
                    }

                    // The countdown dialog starts from the remaining seconds computed above and is
                    // modal, so the field is non-null only while it is shown.
                    cCountDown = new ZalreLia.Controls.CCountDownPinCode(this, true, lastSecond);

                    cCountDown.txtPincode.Text = pinCodeLogging.pin_code;

                    cCountDown.ShowDialog();
                    cCountDown = null;
                }
            }
            finally
            {
                InvitationCodeMenu.IsEnabled = true;
            }
        }

        private async void ClickInvitationDeepLink(object sender, RoutedEventArgs e)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ZalreLia.UI.Shared.PopupHelper.ShowMessage(Contanst.MessageDefault.NetworkDisconnect);
                return;
            }

            if (!ZalreLia.Extensions.TokenEx.HasSessionToken())
            {
                mainWindow.OpenAlertTimeout();
                return;
            }

            // The menu item stays disabled for the whole request and while the dialog is awaited,
            // which blocks a second deep-link dialog from opening meanwhile.
            InvitationDeepLink.IsEnabled = false;

            try
            {
                var response = ZalreLia.Services.Meetings.ChannelMeetingService.GetInvitationDeepLink(meetingId, mainWindow.ApiContext);

                if (ZalreLia.UI.Shared.MeetingCreationUi.ShowApiResult(response))
                {
                    CInvitationDeeplink dialog = new CInvitationDeeplink(RootContentDialogHost);
                    // The dialog is awaited under the normal cursor, and it receives the whole
                    // deep-link response.
                    await RunWithNormalCursorAsync(() => dialog.ShowSettingAsync(response.Value));
                }
            }
            finally
            {
                InvitationDeepLink.IsEnabled = true;
            }
        }

        private void ClickRecordingSetting(object sender, RoutedEventArgs e)
        {
            if (IsClosed || isMeetingClosing)
            {
                return;
            }

            // The primary panel keeps at most one recording settings window: a second click
            // activates it, and the Closed handler clears the field so the next click creates a
            // new one.
            if (IsPrimaryPanel)
            {
                if (cRecordingSetting != null)
                {
                    cRecordingSetting.Activate();
                    return;
                }

                cRecordingSetting = new ZalreLia.Controls.CRecordingSetting(this, true);
                cRecordingSetting.Closed += delegate (object _, EventArgs _)
                {
                    cRecordingSetting = null;
                };
                cRecordingSetting.ShowSetting();
            }
            else if (mainWindow != null)
            {
                mainWindow.OpenMultiWindowManager(secondaryPanelIndex);
            }
            else
            {
                // Without a main window, the secondary settings window uses the same
                // single-instance pattern as the primary one.
                if (cRecordingSettingSecondary != null)
                {
                    cRecordingSettingSecondary.Activate();
                    return;
                }

                cRecordingSettingSecondary = new ZalreLia.Controls.CRecordingSettingSecondary(this, true);
                cRecordingSettingSecondary.Closed += delegate (object _, EventArgs _)
                {
                    cRecordingSettingSecondary = null;
                };
                cRecordingSettingSecondary.ShowSetting();
            }
        }

        private void ClickCheckMeetingUsers(object sender, RoutedEventArgs e)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ZalreLia.UI.Shared.PopupHelper.ShowMessage(Contanst.MessageDefault.NetworkDisconnect);
                return;
            }

            CheckMeetingUsers.IsEnabled = false;

            // Show returns at once, so the field is cleared and the menu item re-enabled right
            // after the dialog opens; the dialog receives the current participants list.
            cCheckParticipants = new ZalreLia.Controls.CCheckParticipants(this,true, participants);

            cCheckParticipants.Show();
            cCheckParticipants = null;

            CheckMeetingUsers.IsEnabled = true;
        }

        private async void ClickChangeMeetingName(object sender, RoutedEventArgs e)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ZalreLia.UI.Shared.PopupHelper.ShowMessage(Contanst.MessageDefault.NetworkDisconnect);
                return;
            }

            ChangeMeetingName.IsEnabled = false;

            try
            {
                CChangeMeetingName dialog = new CChangeMeetingName(RootContentDialogHost, this);
                // The dialog starts from the name currently displayed in MeetingName and the
                // meeting id; the menu item stays disabled until the dialog's task completes.
                await this.RunWithNormalCursorAsync(() => dialog.ShowSettingAsync(MeetingName.Text, meetingId));
            }
            finally
            {
                ChangeMeetingName.IsEnabled = true;
            }
        }

        private void ClickInvitationBrowser(object sender, RoutedEventArgs e)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ZalreLia.UI.Shared.PopupHelper.ShowMessage(Contanst.MessageDefault.NetworkDisconnect);
                return;
            }

            if (!ZalreLia.Extensions.TokenEx.HasSessionToken())
            {
                mainWindow.OpenAlertTimeout();
                return;
            }

            InvitationBrowserMenu.IsEnabled = false;

            try
            {
                var response = ZalreLia.Services.Meetings.ChannelMeetingService.GetInvitationBrowserCode(meetingId, mainWindow.ApiContext);

                if (ZalreLia.UI.Shared.MeetingCreationUi.ShowApiResult(response))
                {
                    // shareBrowserData is replaced on every successful call. An existing share
                    // window is only made visible again, and its QR code, URL, password and
                    // keyboard fields are filled only when the window is created.
                    shareBrowserData = response.Value;
                    if (cShareBrowser == null)
                    {
                        cShareBrowser = new ZalreLia.Controls.CShareBrowser(this, true);

                        // Only the meeting owner sees the keyboard option in the share window.
                        if (isOwner)
                        {
                            cShareBrowser.UseKeyBoardGrid.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            cShareBrowser.UseKeyBoardGrid.Visibility = Visibility.Collapsed;
                        }

                        cShareBrowser.qrcode.Source = CreateQRcode(shareBrowserData.meeting_url);

                        cShareBrowser.URLBoxInput.Text = shareBrowserData.meeting_url;
                        cShareBrowser.PassBoxInput.Text = shareBrowserData.viewing_password;
                        cShareBrowser.KeyboardEnable.IsChecked = shareBrowserData.browser_viewing_keyboard;

                        cShareBrowser.Show();
                    }
                    else
                    {
                        if (!cShareBrowser.IsVisible)
                        {
                            cShareBrowser.Visibility = Visibility.Visible;
                        }
                    }
                }
            }
            finally
            {
                InvitationBrowserMenu.IsEnabled = true;
            }
        }

        private BitmapFrame CreateQRcode(string code)
        {
            // ZXing is asked for a 150 by 150 QR code as raw pixel data rather than a platform
            // bitmap.
            var writer = new ZXing.BarcodeWriterPixelData
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    Width = 150,
                    Height = 150
                }
            };

            var pixelData = writer.Write(code);
            // The pixel data is BGRA with 4 bytes per pixel, so the stride is the width times 4;
            // for example, 150 pixels wide gives 600 bytes per row at 96 DPI.
            var bitmapSource = BitmapSource.Create(pixelData.Width, pixelData.Height, 96, 96, PixelFormats.Bgra32, null, pixelData.Pixels, pixelData.Width * 4);
            // Freezing makes the bitmap read-only and usable from any thread before it is wrapped
            // in a frame for the Image source.
            bitmapSource.Freeze();

            return BitmapFrame.Create(bitmapSource);
        }


        private async void ClickFinishMeeting(object sender, RoutedEventArgs e)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ZalreLia.UI.Shared.PopupHelper.ShowMessage(Contanst.MessageDefault.NetworkDisconnect);
                return;
            }

            // The confirm dialog runs under the normal cursor and returns true only when the exit
            // button is chosen; cancelling leaves the meeting running.
            bool finish = await this.RunWithNormalCursorAsync(() => ZalreLia.UI.Shared.AppDialogService.ConfirmAsync(this, Properties.Resources.EndMeetingConfirm, Properties.Resources.DoExit, Properties.Resources.Cancel));

            if (finish)
            {
                // The token is checked before the transport is told to finish the meeting.
                CheckToken();
                meetingTransport.FinishMeeting();
            }
        }

        private void EnsureSpeechRecognitionInstances()
        {
            // Outside standard mode no recognizer is created, so callers must accept that
            // speechToTextByRENLANOR can stay null.
            if (!UsesStandardModeFeatures)
            {
                return;
            }

            // The recognizer is created only once, but every callback below is assigned again on
            // each call so it reads the panel's current state.
            if (speechToTextByRENLANOR == null)
            {
                speechToTextByRENLANOR = new ZalreLia.Speech.RenlaNorRecognition.SpeechToTextRENLANOR();
            }

            // The microphone level meter is enabled only while a subtitle editor window exists at
            // the time of this call.
            speechToTextByRENLANOR.IsMicrophoneInputMeterEnabled = subtitleEditorWindow is not null;
            speechToTextByRENLANOR.UploadedAudioHandler = RecordUploadedAudio;
            // Audio uploads are allowed only while remarks permit them and the panel is neither
            // disposed nor closing; the lambda is evaluated whenever the recognizer asks, not
            // once.
            speechToTextByRENLANOR.AudioUploadAllowedHandler = () => remarkAudioUploadsAllowed && !mIsDisposed && !isMeetingClosing;
            speechToTextByRENLANOR.AudioDeviceInfoHandler = delegate (string audioInfo)
            {
                // Device information comes from the recognizer's side, so the label is updated
                // through the dispatcher.
                Application.Current.Dispatcher.Invoke(() => AudioInfoTxt.Content = audioInfo);
            };

            speechToTextByRENLANOR.UserNotificationHandler = ShowRecognitionNotification;
            speechToTextByRENLANOR.MicIndicatorHandler = UpdateRenlaNorMicIndicator;

            speechToTextByRENLANOR.ProxyAuthenticationFailureHandler = delegate (Exception exception, string requestUrl)
            {
                ZalreLia.UI.Shared.PopupHelper.TryHandleProxyAuthenticationException(exception, requestUrl);
            };

            speechToTextByRENLANOR.StreamingTextHandler = SendStreamingText;

            speechToTextByRENLANOR.FinalTextAcceptedHandler = delegate (string text, long duration, string language, string resultId, string speaker, List<string> dictionaryResults, string streamingDisplayId)
            {
                return TrySendRecognitionText(text, duration, language, resultId, speaker, dictionaryResults, streamingDisplayId);
            };

            speechToTextByRENLANOR.IsDictionaryDebugHandler = () => IsDictDebug;
            speechToTextByRENLANOR.SetRecordingTimeHandler = SetRecordingTime;
            speechToTextByRENLANOR.IsEditPlayingHandler = GetEditPlaying;
            speechToTextByRENLANOR.IsSpeechOutputActiveHandler = () => isSpeak;
            speechToTextByRENLANOR.MeetingIdProvider = () => MeetingId;
        }

        private void ShowRecognitionNotification(string message, Action onClosed)
        {
            // The message arrives with literal backslash-r-backslash-n sequences, which are turned
            // into real line breaks; the alert stays on top, and onClosed runs when the user
            // closes it.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                CAlertMsg cAlertMag = new CAlertMsg(this)
                {
                    Topmost = true,
                    txtMessage =
                    {
                        Text = message.Replace("\\r\\n", Environment.NewLine)
                    }
                };
                cAlertMag.Closed += delegate (object _, EventArgs __)
                {
                    onClosed();
                };
                cAlertMag.Show();
            }));
        }

        private void UpdateRenlaNorMicIndicator(ZalreLia.Speech.RecognitionMicIndicatorState state)
        {
            // A Hidden state is acted on only when the recognizer reports its mic as off; it then
            // resets the indicator and unchecks the mic button, and a Hidden state while the mic
            // is on is ignored.
            if (state.Mode == ZalreLia.Speech.RecognitionMicIndicatorMode.MicOff)
            {
                if (speechToTextByRENLANOR?.isMicOff != true)
                {
                    return;
                }

                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    ResetMicIndicatorVisual();
                    MicButton.IsChecked = false;
                }));
                return;
            }

            // Every other state goes to the indicator presenter, if one exists.
            renlaNorMicIndicatorPresenter?.Update(this, state);
        }

        public void ChangeSpeechConfigProcess(bool modelChange, bool micChange = false, bool diarizationChange = false)
        {
            if (!UsesStandardModeFeatures || mIsDisposed || !IsVisible)
            {
                return;
            }

            // With the mixer enabled, the change goes to the mixer: its translation settings are
            // invalidated and a reconfiguration is requested if it is busy. The method returns
            // before any recognizer is created and before SendDebugInfo.
            if (MixerEnabled)
            {
                InvalidateMixerTranslationSettings(AppContext.Settings.RecordingSetting.Mixer);
                if (MixerBusy)
                {
                    RequestMixerReconfiguration();
                }

                RefreshMixerDisplay();
                return;
            }

            EnsureSpeechRecognitionInstances();

            // Only one branch runs, in priority order model, mic, diarization, otherwise a live
            // refresh; for example, modelChange and micChange both true apply only the endpoint
            // change.
            if (modelChange)
            {
                ApplySpeechEndpointChange();
            }
            else if (micChange)
            {
                RestartRecognitionForDeviceChange();
            }
            else if (diarizationChange)
            {
                StopRecognitionForDiarizationChange();
            }
            else
            {
                ApplySpeechConfigurationChange();
            }

            this.SendDebugInfo();
        }

        private void ApplySpeechEndpointChange()
        {
            IsDictDebug = false;
            // The mic is stopped if the recognizer is running or the button is still checked,
            // which covers a button left checked with no recognizer.
            if (!(speechToTextByRENLANOR == null || speechToTextByRENLANOR.isMicOff) || MicButton.IsChecked == true)
            {
                StopMic();
                Application.Current.Dispatcher.Invoke(delegate
                {
                    // suppressMicButtonEvent is raised around the uncheck so the button's own
                    // handler ignores this programmatic change; the finally restores it even if
                    // setting the state throws.
                    suppressMicButtonEvent = true;
                    try
                    {
                        MicButton.IsChecked = false;
                    }
                    finally
                    {
                        suppressMicButtonEvent = false;
                    }
                });
            }
        }

        private void ApplyActiveMicButtonAppearance()
        {
            // Endpoint id "1" always gets (233, 88, 86); any other endpoint gets (88, 233, 233)
            // when IsDictDebug is set and (88, 88, 233) otherwise.
            Color micButtonColor = string.Equals(AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId, "1", StringComparison.Ordinal) ? Color.FromRgb(233, 88, 86)
                : (IsDictDebug ? Color.FromRgb(88, 233, 233) : Color.FromRgb(88, 88, 233));
            MicButton.Background = new SolidColorBrush(micButtonColor);
        }

        private void RestartRecognitionForDeviceChange()
        {
            // Only a running recognizer is restarted: it is marked mic off, and then the button is
            // unchecked and recognition restarted on the UI thread.
            if (speechToTextByRENLANOR != null && !speechToTextByRENLANOR.isMicOff)
            {
                speechToTextByRENLANOR.isMicOff = true;
                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    MicButton.IsChecked = false;
                    RestartSpeechToText();
                }));
            }
        }

        private void StopRecognitionForDiarizationChange()
        {
            // A diarization change only stops a running mic; recognition is not restarted here.
            if (speechToTextByRENLANOR != null && !speechToTextByRENLANOR.isMicOff)
            {
                StopMic();
            }
        }

        private void ApplySpeechConfigurationChange()
        {
            // A running recognizer takes the new settings without stopping: streaming
            // configuration is set again and its echo handling refreshed, while a stopped
            // recognizer keeps nothing.
            if (speechToTextByRENLANOR != null && !speechToTextByRENLANOR.isMicOff)
            {
                speechToTextByRENLANOR.setStreamingConfig();
                speechToTextByRENLANOR.RefreshAecForRecognitionSettingChange();
            }
        }

        private void KeyDownTextToRemark(object sender, KeyEventArgs e)
        {
            // Modifiers are compared exactly, so Shift+Enter and Ctrl+Enter fall through to the
            // text box while plain Enter and Ctrl+Shift+Enter send the remark.
            if (e.Key == System.Windows.Input.Key.Enter && !(System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Shift || System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control))
            {
                CheckToken();

                string txt = TextFromVoice.Text.Trim();

                // Entering DEVELOPER_GROUP_CODE, ignoring case, toggles IsDictDebug unless
                // endpoint "1" is selected, and a checked mic button is recolored at once; the
                // code text is still sent below as an ordinary remark.
                if (string.Equals(txt, DEVELOPER_GROUP_CODE, StringComparison.OrdinalIgnoreCase) && AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId != "1")
                {
                    // デベロッパー メントナンス
                    if (IsDictDebug)
                    {
                        IsDictDebug = false;
                        if (MicButton.IsChecked == true)
                        {
                            Application.Current.Dispatcher.Invoke((Action)(() =>
                            {
                                ApplyActiveMicButtonAppearance();
                            }));
                        }
                    }
                    else
                    {
                        IsDictDebug = true;
                        if (MicButton.IsChecked == true)
                        {
                            Application.Current.Dispatcher.Invoke((Action)(() =>
                            {
                                ApplyActiveMicButtonAppearance();
                            }));
                        }
                    }
                }

                // Whitespace-only input sends nothing, but the box is still cleared and the key
                // still marked handled.
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    startRecordingTime = DateTime.Now;
                    // A keyboard marker is added unless the text already starts with one, so typed
                    // remarks are sent with duration 0, the detected two-letter language and a
                    // 32-digit hex id from the "N" format.
                    var macroText = txt.StartsWith("⌨", StringComparison.Ordinal) ? txt : "⌨\uFE0F" + txt;
                    SendText(macroText, 0, LangDetection.GetCode2(txt), Guid.NewGuid().ToString("N"), "");
                }

                if (enableSpeak)
                {
                    // Speech uses the untrimmed box text, and it also runs when that text is
                    // empty.
                    SynthSpeaking(TextFromVoice.Text, voiceSpeed);
                }

                TextFromVoice.Text = "";
                e.Handled = true;
            }
        }

        private void TextChangedHandle(object sender, EventArgs e)
        {
            // Every edit is pushed immediately as streaming text with the same fixed arguments, so
            // others see typing before Enter is pressed.
            SendStreamingText(TextFromVoice.Text, 3, false, "");
        }

        private void ShowTyping()
        {
            // Only other participants who are typing are listed, and the current user is excluded
            // by user code.
            List<ZalreLia.Models.ParticipantsMeetingCommonModel.Participant> typingUser = participants.FindAll(participant => participant.isTyping == true && participant.user_code != AppContext.User.UserCode);
            // Names are joined with spaces and followed by the Typing resource, for example "A B "
            // plus Typing; with nobody typing, the status becomes empty.
            string typingUserName = typingUser.Count == 0 ? string.Empty : string.Join(" ", typingUser.Select(user => user.user_name_constanst)) + " " + Properties.Resources.Typing;

            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                SetTypingStatus(typingUserName);
            }));
        }

        private void DisplayTimeEvent(object sender, EventArgs e)
        {
            // The decrement uses the interval in effect for the tick that just ended, read before
            // the interval is changed, and is at least 1 second even for intervals under 1000 ms.
            int refreshIntervalSeconds = Math.Max(1, timerUsingRecognition.Interval / 1000);
            // Battery save mode refreshes every 10 seconds instead of every second; after
            // switching, this tick still subtracts 1 and later ticks subtract 10.
            int desiredRefreshIntervalMilliseconds = AppContext.Settings.RecordingSetting.IsBatterySaveMode ? 10000 : 1000;
            if (timerUsingRecognition.Interval != desiredRefreshIntervalMilliseconds)
            {
                timerUsingRecognition.Interval = desiredRefreshIntervalMilliseconds;
            }

            // Counters never go below zero; for example, 5 seconds left with a 10-second tick
            // becomes 0, not -5.
            if (daySecDisplay > 0)
            {
                daySecDisplay = Math.Max(0L, daySecDisplay - refreshIntervalSeconds);
            }
            else
            {
                daySecDisplay = 0;
            }

            if (monthSecDisplay > 0)
            {
                monthSecDisplay = Math.Max(0L, monthSecDisplay - refreshIntervalSeconds);
            }
            else
            {
                monthSecDisplay = 0;
            }

            // The diarization counter is decremented only while diarization is in use.
            if (ZalreLia.Services.Usage.MeasureRecognitionUsageTime.UsesDiarization)
            {
                if (daySecDiarizationDisplay > 0)
                {
                    daySecDiarizationDisplay = Math.Max(0L, daySecDiarizationDisplay - refreshIntervalSeconds);
                }
                else
                {
                    daySecDiarizationDisplay = 0;
                }
            }
            // The day's remaining time can never exceed the month's: day 3600 with month 1800
            // becomes 1800. This cap does not apply to the diarization counter.
            if (monthSecDisplay < daySecDisplay)
            {
                daySecDisplay = monthSecDisplay;
            }

            TimeSpan daySpan = new TimeSpan(0, 0, (int)daySecDisplay);
            if (ZalreLia.Services.Usage.MeasureRecognitionUsageTime.UsesDiarization)
            {
                daySpan = new TimeSpan(0, 0, (int)daySecDiarizationDisplay);
            }
            TimeSpan monthSpan = new TimeSpan(0, 0, (int)monthSecDisplay);

            // Whole days are folded into hours, so 90000 seconds, one day and one hour, shows as
            // 25 hours and 0 minutes.
            int dayHours = daySpan.Days * 24 + daySpan.Hours;
            int monthHours = monthSpan.Days * 24 + monthSpan.Hours;

            // The plural resource is used only for values above 1, so 0 and 1 both take the
            // singular unit.
            string dayHoursText = $"{dayHours}{(dayHours > 1 ? Properties.Resources.Hours : Properties.Resources.Hour)}{daySpan.Minutes}{(daySpan.Minutes > 1 ? Properties.Resources.Minutes : Properties.Resources.Minute)}";
            string monthHoursText = $"{monthHours}{(monthHours > 1 ? Properties.Resources.Hours : Properties.Resources.Hour)}{monthSpan.Minutes}{(monthSpan.Minutes > 1 ? Properties.Resources.Minutes : Properties.Resources.Minute)}";
            string usageTimeText = FormatRecognitionUsageTime(dayHoursText, monthHoursText);
            // With diarization in use, only the day's remaining speaker identification time is
            // shown, and the monthly figure is dropped.
            if (ZalreLia.Services.Usage.MeasureRecognitionUsageTime.UsesDiarization)
            {
                usageTimeText = string.Format(Properties.Resources.RemainingSpeakerIdentificationTimeToday, dayHoursText);
            }

            RecognitionUsageTimeTxt.Content = usageTimeText;
        }

        private void ClickStartTTS(object sender, RoutedEventArgs e)
        {
            // Only the flag is set here; from now on each remark sent with Enter is also spoken
            // through SynthSpeaking.
            enableSpeak = true;
        }

    }
}

/*
 * Lays out this caption window's controls and takes a meeting panel from setup to display. The
 * bottom toolbar is fitted to the window width, and the device-information popup shows when that
 * toolbar is too narrow. Keyword-triggered media is shown beside the transcript and can be cleared
 * across all panels. Init builds the meeting state, then the chat panel, the HTML preview, the
 * saved alternative-text script and the usage-time display, in that order. Open subscribes to the
 * meeting transport and shows the window, then loads earlier remarks and speaker labels on a
 * background thread and merges them back on the UI thread.
 */
#pragma warning disable CS1591
#pragma warning restore CS1591
namespace ZalreLia {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using ZalreLia.Contanst;
    using ZalreLia.Controls;
    using ZalreLia.Extensions;
    using ZalreLia.Infrastructure.Logging;
    using ZalreLia.Infrastructure.Storage;
    using ZalreLia.Infrastructure.Threading;
    using ZalreLia.Models;
    using ZalreLia.Services.Authentication;
    using ZalreLia.Services.Meetings;
    using ZalreLia.Services.Settings;
    using ZalreLia.Services.Usage;
    using ZalreLia.UI.MessageEditing;
    using ZalreLia.Speech.LanguageDetection;
    using ZalreLia.UI.Panels;
    using ZalreLia.UI.Shared;
    using Resx = Properties.Resources;

    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend,
        IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost,
        ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget,
        ITranscriptionBoardMessageEditingTarget {
        /// <summary>
        /// Measures recognition time against the per-utterance, day, month and speaker-separation
        /// limits.
        /// </summary>
        private MeasureRecognitionUsageTime RecognitionUsageTime;
        private bool isDictInitialized;
        /// <summary>
        /// Set while a secondary board closes itself, so the closing handler lets the close through.
        /// </summary>
        private bool isSubWindowClosing;
        /// <summary>
        /// The user and meeting the keyword media playback was prepared for.
        /// </summary>
        private UserInfo keywordUser;
        private string keywordMeeting;

        /// <summary>
        /// Recomputes which toolbar parts are shown and whether they use compact labels. It is
        /// called again whenever width or settings change, so every visibility it touches is set
        /// explicitly on each call rather than toggled.
        /// </summary>
        private void UpdateBottomToolbarLayout() {
            // These elements may not exist yet when this runs before the window content is built,
            // so the layout is skipped until they do.
            if (AccountColorButton == null || LanguageSwapIcon == null || DeviceDetails == null)
                return;
            // The input area only appears on the primary panel in standard mode with the mixer
            // off. The speaker action further needs diarization, and the account-colour action
            // needs multi-colour support.
            bool showInput = IsPrimaryPanel && ShouldShowStandardBoardControls && !MixerEnabled;
            bool showSpeakerAction = showInput && GetEffectiveRecordingSetting().IsDiarization;
            bool showAccountAction = showInput && GetEffectivePanelProperties().AllowMultiColor;
            EditSpeakerList.Visibility = showSpeakerAction ? Visibility.Visible : Visibility.Collapsed;
            AccountColorButton.Visibility = showAccountAction ? Visibility.Visible : Visibility.Collapsed;
            // The shared container shows if either action is shown, and the divider between them
            // only when both are, so a single action never has a dangling separator.
            SpeakerActions.Visibility = showSpeakerAction || showAccountAction ? Visibility.Visible : Visibility.Collapsed;
            SpeakerActionDivider.Visibility = showSpeakerAction && showAccountAction ? Visibility.Visible : Visibility.Collapsed;

            // ActualWidth is zero before the first layout pass, so the requested Width stands in
            // until then.
            double width = ActualWidth > 0 ? ActualWidth : Width;
            RecordingSetting panelSetting = GetEffectiveRecordingSetting();
            // A secondary panel labels its language from the global recording setting, while the
            // primary panel uses its own effective setting.
            RecordingSetting languageSetting = IsPrimaryPanel ? panelSetting : AppContext.Settings.RecordingSetting;
            string primaryLanguage = PanelStreamLanguageIndicator.Label(languageSetting, panelSetting, false);
            // Estimates the width the full-label toolbar needs: each shown label's text width plus
            // its padding, plus 94 for fixed parts. For example, with labels measuring 80, 60 and
            // 50, the total is 111 + 91 + 83 + 94 = 379. The language term is dropped on a primary
            // panel with translation off, because that button is hidden there.
            double standardSpace = (showSpeakerAction ? MeasureToolbarText(Resx.EditSpeakerName) + 31 : 0)
                + (showAccountAction ? MeasureToolbarText(AccountColorLabel.Text) + 31 : 0)
                + (IsPrimaryPanel && !panelSetting.IsTranslationEnable ? 0 : MeasureToolbarText(primaryLanguage) + 33)
                + 94;
            // Compact mode applies below 460 regardless of content, or whenever the estimate
            // exceeds the width. For example, with width 500 and an estimate of 379, the full
            // labels stay; with an estimate of 520, they collapse to icons.
            bool useCompactSpeakerAction = width < 460 || standardSpace > width;
            SpeakerActionLabel.Visibility = useCompactSpeakerAction ? Visibility.Collapsed : Visibility.Visible;
            AccountColorLabel.Visibility = useCompactSpeakerAction ? Visibility.Collapsed : Visibility.Visible;
            SpeakerActionLabel.Text = Resx.EditSpeakerName;
            EditSpeakerList.ToolTip = Resx.EditSpeakerName;
            AutomationProperties.SetName(EditSpeakerList, Resx.EditSpeakerName);
            SwitchLanguageBtn.Visibility = showInput && panelSetting.IsTranslationEnable ? Visibility.Visible : Visibility.Collapsed;
            SecondaryLanguageIndicator.Visibility = !IsPrimaryPanel && ShouldShowStandardBoardControls ? Visibility.Visible : Visibility.Collapsed;
            // Visible language text switches to the short form in compact mode, but the automation
            // names below always keep the full label, so screen readers get the same name at every
            // width.
            string compactLanguage = useCompactSpeakerAction ? PanelStreamLanguageIndicator.Label(languageSetting, panelSetting, true) : primaryLanguage;
            SwitchLanguageButtonLabel.Text = compactLanguage;
            SecondaryLanguageLabel.Text = compactLanguage;
            SwitchLanguageBtn.ToolTip = null;
            AutomationProperties.SetName(SwitchLanguageBtn, primaryLanguage);
            AutomationProperties.SetName(SecondaryLanguageLabel, primaryLanguage);
            // Each width threshold is checked on its own: the swap icon hides below 300, and
            // device details collapse into the indicator below 360.
            LanguageSwapIcon.Visibility = width < 300 ? Visibility.Collapsed : Visibility.Visible;
            InputGridMain.Visibility = showInput ? Visibility.Visible : Visibility.Collapsed;
            // The input row is given a fixed 80 or collapsed to 0, so the hidden input grid leaves
            // no empty band.
            InputBodyRow.Height = showInput ? new GridLength(80) : new GridLength(0);
            bool compactDeviceInfo = width < 360;
            DeviceDetails.Visibility = compactDeviceInfo ? Visibility.Collapsed : Visibility.Visible;
            DeviceInfoIndicator.Visibility = compactDeviceInfo ? Visibility.Visible : Visibility.Collapsed;
            // Closes the popup when details are fully visible again or input is hidden, so a popup
            // opened in compact mode does not linger after the window widens.
            if (!compactDeviceInfo || !showInput)
                CloseDeviceInfo();
        }

        /// <summary>
        /// Opens the device popup only while the compact indicator is showing. It closes the hover
        /// tooltip first so both do not overlap, and marks the click handled.
        /// </summary>
        private void ClickDeviceInfo(object sender, RoutedEventArgs e) {
            if (IsClosed || !IsVisible || DeviceInfoIndicator.Visibility != Visibility.Visible)
                return;
            DeviceInfoToolTip.IsOpen = false;
            DeviceInfoPopup.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// While the popup is open, the indicator tooltip is disabled and the input-panel hide
        /// timer is stopped so the input area stays visible. The content takes focus so the Escape
        /// handler receives keys.
        /// </summary>
        private void DeviceInfoPopupOpened(object sender, EventArgs e) {
            DeviceInfoToolTip.IsOpen = false;
            ToolTipService.SetIsEnabled(DeviceInfoIndicator, false);
            inputPanelHideTimer?.Stop();
            DeviceInfoPopupContent.Focus();
        }
        /// <summary>
        /// Re-enables the tooltip and lets the hover logic decide again whether the input panel
        /// should show.
        /// </summary>
        private void DeviceInfoPopupClosed(object sender, EventArgs e) {
            ToolTipService.SetIsEnabled(DeviceInfoIndicator, true);
            RefreshHoverInputPanel();
        }
        /// <summary>
        /// Escape closes the popup, and the key is marked handled so it does not reach the window.
        /// </summary>
        private void DeviceInfoPopupPreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Escape)
                return;
            DeviceInfoPopup.IsOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// Null checks allow this to run from the layout pass before the popup elements exist.
        /// </summary>
        private void CloseDeviceInfo() {
            if (DeviceInfoPopup != null)
                DeviceInfoPopup.IsOpen = false;
            if (DeviceInfoToolTip != null)
                DeviceInfoToolTip.IsOpen = false;
        }
        /// <summary>
        /// Measures text in the speaker label's typeface at size 12, using the current DPI, so
        /// estimates match what the toolbar renders. Null text measures as empty, giving width 0,
        /// and trailing spaces are counted.
        /// </summary>
        private double MeasureToolbarText(string text) {
            return new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection,
                new Typeface(SpeakerActionLabel.FontFamily,
                    SpeakerActionLabel.FontStyle,
                    SpeakerActionLabel.FontWeight,
                    SpeakerActionLabel.FontStretch),
                12, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip)
                .WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// May be called from any thread: off the UI thread it re-queues itself asynchronously,
        /// unless the dispatcher is shutting down, in which case it does nothing.
        /// </summary>
        private void RefreshAutoScrollButton() {
            if (!Dispatcher.CheckAccess()) {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke(new Action(RefreshAutoScrollButton));
                return;
            }
            if (IsClosed || AutoScrollButton == null)
                return;
            // The button's Tag carries the auto-scroll icon state.
            AutoScrollButton.Tag = AutoScrollIconOn;
        }

        /// <summary>
        /// Changes only in RefreshKeywordMedia, which raises KeywordMediaChanged just when the
        /// value flips.
        /// </summary>
        public bool HasKeywordMedia { get; private set; }
        public event EventHandler KeywordMediaChanged;

        /// <summary>
        /// Playback state belongs to one user and meeting. When either differs from the last seen
        /// pair, the player is cleared before it is reused, so media from a previous meeting or
        /// account is not carried over. The user is compared by reference.
        /// </summary>
        private void EnsureKeywordContext() {
            if (ReferenceEquals(keywordUser, AppContext.User) && keywordMeeting == meetingId)
                return;
            keywordPlayback.Clear();
            keywordUser = AppContext.User;
            keywordMeeting = meetingId;
        }

        /// <summary>
        /// Keywords are ignored while the window is disposed, closed, hidden or minimized. When the
        /// player accepts the message against the keyword settings, the board background is
        /// refreshed.
        /// </summary>
        private void NotifyBoardKeyword(DisplayMessage message) {
            if (mIsDisposed || IsClosed || !IsVisible || WindowState == WindowState.Minimized)
                return;
            EnsureKeywordContext();
            if (keywordPlayback.Accept(message, AppContext.Settings.KeywordMedia))
                RefreshBoardBackground(null);
        }

        /// <summary>
        /// Hides the current media and refreshes this panel. A primary panel then repeats the clear
        /// on a snapshot of its secondary panels, skipping itself and closed ones.
        /// </summary>
        public void ClearKeywordMedia() {
            keywordPlayback.Hide();
            RefreshKeywordMedia();
            if (IsPrimaryPanel) {
                foreach (PanelStream panel in mainWindow?.GetSecondaryPanelsSnapshot() ?? new List<PanelStream>()) {
                    if (!ReferenceEquals(panel, this) && !panel.IsClosed)
                        panel.ClearKeywordMedia();
                }
            }
        }

        private void ClearKeywordMediaClick(object sender, RoutedEventArgs e) => ClearKeywordMedia();

        private void ReleaseKeywordMedia() {
            KeywordMediaView?.ReleaseMedia();
        }

        /// <summary>
        /// Syncs the media column with the player's active item after dropping entries whose
        /// settings were deleted. Media shows only while an item is active and the panel is neither
        /// disposed nor closed.
        /// </summary>
        private void RefreshKeywordMedia() {
            if (KeywordMediaView == null)
                return;
            EnsureKeywordContext();
            keywordPlayback.RemoveDeleted(AppContext.Settings.KeywordMedia);
            var active = keywordPlayback.Active;
            bool visible = active != null && !mIsDisposed && !IsClosed;
            bool leftDisplay = visible && AppContext.Settings.KeywordMedia?.DisplayOnLeft == true;
            // The left column always takes a star share, and the right one gets a share only while
            // media shows, so the meeting area has the full width otherwise. With DisplayOnLeft,
            // the two views swap columns.
            MediaLeftColumn.Width = new GridLength(1, GridUnitType.Star);
            MediaRightColumn.Width = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(MeetingArea, leftDisplay ? 1 : 0);
            Grid.SetColumn(KeywordMediaView, leftDisplay ? 0 : 1);
            KeywordMediaView.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            ClearKeywordButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Media is loaded only while the window is visible and not minimized; otherwise any
            // loaded media is released, though the column layout above still reflects the active
            // item.
            if (visible && IsVisible && WindowState != WindowState.Minimized) {
                // The panel background colour is used as the fallback brush with alpha forced to
                // 255, so a translucent panel colour never shows through behind the media.
                Color fallback = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelProperties.BackgroundColor);
                fallback.A = 255;
                KeywordMediaView.Apply(
                    ZalreLia.UI.Shared.Controls.BoardBackgroundView.IsVideo(active.MediaPath)
                        ? BoardBackgroundKind.Video : BoardBackgroundKind.Image,
                    active.MediaPath, new SolidColorBrush(fallback), 100, false, BoardMediaLayout.Fit,
                    BoardClockTimeFormat.TwentyFourHour, BoardClockDateFormat.Japanese,
                    BoardClockProtection.Off, "Segoe UI");
            } else {
                ReleaseKeywordMedia();
            }
            if (HasKeywordMedia != visible) {
                HasKeywordMedia = visible;
                KeywordMediaChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Does nothing once disposed, closed or closing. Recognition instances are created before
        /// subscribing, and a subscription failure goes to the websocket error handler and the log
        /// without stopping the window from showing.
        /// </summary>
        public void Open() {
            if (mIsDisposed || IsClosed || isMeetingClosing)
                return;
            EnsureSpeechRecognitionInstances();
            try {
                meetingTransport.Subscribe();
            } catch (Exception ex) {
                WebsocketHandleError(ex); ClsLog.Error(ex);
            }
            // The show sequence runs only for a hidden window, so calling Open again on a visible
            // panel only repeats the subscription.
            if (!IsVisible && !mIsDisposed) {
                try {
                    bool panelWasShown = false;
                    // Runs synchronously on the UI thread and rechecks the closing flags both on
                    // entry and after UpdateUI, since the meeting may close between steps.
                    // panelWasShown is set only after Show succeeds.
                    Application.Current.Dispatcher.Invoke(() => {
                        if (mIsDisposed || IsClosed || isMeetingClosing)
                            return;
                        SetPanelPosition();
                        Topmost = CurrentTopMostState;
                        UpdateUI(true);
                        if (mIsDisposed || IsClosed || isMeetingClosing)
                            return;
                        Show();
                        UpdateLayout();
                        panelWasShown = true;
                        // The window is maximized only when requested and when placement on the
                        // preferred display succeeded.
                        if (maximizeOnSecondaryDisplayWhenShown && PlaceOnPreferredDisplayBeforeMaximize())
                            WindowState = WindowState.Maximized;
                        OnPanelShown();
                        RequestScrollAnimatorInitialization();
                        RefreshHoverInputPanel();
                        mainWindow.appState = StateType.Recordable;
                    });
                    // History is loaded outside the UI invoke because it starts its own background
                    // work, and only when the window was actually shown.
                    if (panelWasShown)
                        LoadHistoricalMessages();
                } catch (Exception ex) { ClsLog.Error(ex); }
            }
        }

        /// <summary>
        /// Hook run right after the window is first shown and laid out, before the scroll animator
        /// starts; it does nothing here.
        /// </summary>
        protected virtual void OnPanelShown() {
        }

        /// <summary>
        /// The meeting and user are captured up front, so results that arrive after either has
        /// changed are dropped instead of merged into the wrong transcript.
        /// </summary>
        private void LoadHistoricalMessages() {
            string requestedMeeting = meetingId;
            UserInfo requestedUser = AppContext.User;
            BackgroundThreadHelper.Start(() => {
                CSimpleLoading progress = null;
                try {
                    // The loading indicator is created on the UI thread and closed in the finally
                    // block, so every early return and exception still removes it.
                    Application.Current.Dispatcher.Invoke(() => {
                        progress = new CSimpleLoading(this, true, false);
                        progress.Show();
                    });
                    Result<ParticipantsMeetingCommonModel> messagesResult =
                        mainWindow.ApiContext.ParticipantsMeetingCommonVersion.GetCall("{0}", meetingId);
                    // A proxy authentication status gets its own prompt. Any other non-OK status
                    // shows the server message only if it is one of the known response messages,
                    // and otherwise the common message.
                    if (messagesResult.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired) {
                        PopupHelper.ShowProxyAuthenticationRequiredMessage();
                        return;
                    }
                    if (messagesResult.StatusCode != System.Net.HttpStatusCode.OK) {
                        ClsLog.Error(messagesResult.StatusCode);
                        string mess = MessageDefault.CommonMessage;
                        if (MessageDefault.ResponseMessages.Contains(messagesResult.Message))
                            mess = messagesResult.Message;
                        Application.Current.Dispatcher.Invoke(() => PopupHelper.ShowMessage(mess));
                        return;
                    }
                    // The meeting response here feeds only avatar creation; the remarks themselves
                    // come from GetRemarks, with null treated as an empty list.
                    messagesResult.Data.CreateAvatarImage();
                    List<DisplayMessage> remarks = GetRemarks() ?? new List<DisplayMessage>();
                    foreach (DisplayMessage remark in remarks)
                        remark.FirstEmoji = string.Empty;
                    // Speaker labels are fetched only in standard mode when there are remarks. If
                    // that fetch fails, nothing is merged, since the labels are needed to show
                    // those remarks.
                    if (UsesStandardModeFeatures && remarks.Count != 0 && !LoadDiarizationLabels())
                        return;
                    Application.Current.Dispatcher.Invoke(() => {
                        // Merges only if the panel is still open, not closing or finished, and the
                        // meeting and user still match what was captured at the start.
                        if (IsClosed || isMeetingClosing || isMeetingFinish || meetingId != requestedMeeting ||
                            !ReferenceEquals(AppContext.User, requestedUser))
                            return;
                        MergeHistoricalRemarks(remarks);
                        lvMessages.ItemsSource = MultiWindowItemsSource;
                        if (chatGPTPanel != null)
                            chatGPTPanel.lvMessages.ItemsSource = meetingMessageStore.Summaries;
                        // Jumps to the last item only when there are messages and auto-scroll is
                        // on, so a user reading earlier lines is not moved.
                        if (meetingMessageStore.Messages.Count > 0 && AutoScroll) {
                            lvMessages.SelectedIndex = lvMessages.Items.Count - 1;
                            ScrollTranscriptToEnd();
                        }
                    });
                } catch (Exception ex) {
                    ClsLog.Error(ex);
                } finally {
                    Application.Current.Dispatcher.Invoke(() => {
                        progress?.Close();
                        progress = null;
                    });
                }
            }, null);
        }

        /// <summary>
        /// Runs on the history background thread. It returns true when labels are loaded or the
        /// server returns none, and false when cancelled or failed, which stops the history merge.
        /// </summary>
        private bool LoadDiarizationLabels() {
            string requestedMeeting = meetingId;
            if (mIsDisposed || string.IsNullOrWhiteSpace(requestedMeeting))
                return false;
            var requestHeaders = AuthenticatedRequestHeaders.Create(AppContext.User);
            Result<GetDiarizationModel> result = mainWindow.ApiContext.GetDiarization.PostWithHeaderCall(
                requestHeaders,
                "\"meeting_id\":\"{0}\"", requestedMeeting.ToInt());
            if (result.StatusCode == System.Net.HttpStatusCode.OK) {
                if (result.Data == null)
                    return true;
                // The lock and the disposal recheck stop this from writing into a recognizer that
                // has been torn down while the request was in flight.
                lock (this) {
                    if (mIsDisposed || speechToTextByRENLANOR == null) {
                        ClsLog.Info("Diarization label loading was cancelled because the panel was disposed.");
                        return false;
                    }
                    // Each plain label maps to itself, and combined labels containing " / " are
                    // skipped. For example, from Speaker1, Speaker2 and "Speaker1 / Speaker2" on
                    // an empty map, two entries are added and labelNumber becomes 2. Repeated
                    // names overwrite the same key.
                    foreach (string labelName in result.Data.label_list ?? new List<string>()) {
                        if (!labelName.Contains(" / "))
                            speechToTextByRENLANOR.labelMap[labelName] = labelName;
                    }
                    speechToTextByRENLANOR.labelNumber = speechToTextByRENLANOR.labelMap.Count;
                }
                return true;
            }
            if (result.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired) {
                PopupHelper.ShowProxyAuthenticationRequiredMessage();
                return false;
            }
            ClsLog.Error(result.StatusCode);
            string errMess = MessageDefault.CommonMessage;
            if (MessageDefault.ResponseMessages.Contains(result.Message))
                errMess = result.Message;
            Application.Current.Dispatcher.Invoke(() => PopupHelper.ShowMessage(errMess));
            return false;
        }

        /// <summary>
        /// Resets any open subtitle editing and queued remark updates before rebuilding. In
        /// standard mode, recognition, the dictionary and language detection start before the
        /// meeting state is set; menus are built after it, and completion runs last.
        /// </summary>
        public void Init(string meetingCreatedUserCode, string meetingId, string meetingName, List<ZalreLia.Controls.CLimitedNewMeeting.SearchedUser> limitUsers = null) {
            IsClosed = false;
            CloseSubtitleEditorSession();
            pendingRemarkUpdates.Clear();
            if (UsesStandardModeFeatures) {
                EnsureSpeechRecognitionInstances();
                StartDictionaryInitialization();
                InitializeLanguageDetection();
            }
            InitializeMeetingState(meetingCreatedUserCode, meetingId, meetingName, limitUsers);
            InitializeSpeechAndMessageState();
            if (UsesStandardModeFeatures) {
                InitializeMeetingMenus(meetingId);
            }
            CompletePanelInitialization(meetingName, meetingId);
        }

        public void InitUsageTimer() {
            if (!UsesStandardModeFeatures)
                return;
            // Any previous usage timer is disposed first, so repeated calls do not leave old
            // timers raising limit events.
            RecognitionUsageTime?.Dispose();
            RecognitionUsageTime = new MeasureRecognitionUsageTime(
                (long)SeltaVia.YYAppSettingData.maxRecordingSec,
                (long)SeltaVia.YYAppSettingData.maxRecordingSecPerDay,
                (long)SeltaVia.YYAppSettingData.maxRecordingSecPerMonth,
                (long)SeltaVia.YYAppSettingData.maxRecordingSecDiarizationPerDay);
            RecognitionUsageTime.RecordingSecTimerPassed += HandleRecordingSecTimerPassed;
            RecognitionUsageTime.RecordingPerDayTimerPassed += HandleRecordingPerDayTimerPassed;
            RecognitionUsageTime.RecordingPerMonthTimerPassed += HandleRecordingPerMonthTimerPassed;
            RecognitionUsageTime.DiarizationgPerDayTimerPassed += HandleDiarizationPerDayTimerPassed;
            ObnoZaSaveData data = RecognitionUsageTime.InitUsageData();
            // Milliseconds become whole seconds by integer division, so 1999 ms counts as 1 s.
            long totalRecognitionSec = data.totalRecognitionMilliseconds / 1000;
            long totalRecognitionSecMonth = data.totalRecognitionMillisecondsPerMonth / 1000;
            long totalDiarizationSec = data.totalDiarizationMilliseconds / 1000;
            // Remaining time is never negative, and the daily figure is capped by the monthly one.
            // For example, with 3600 s per day and 1500 s used, 2100 s remain; if the month has
            // only 1000 s left, the day shows 1000 s.
            daySecDisplay = Math.Max(0, (long)SeltaVia.YYAppSettingData.maxRecordingSecPerDay - totalRecognitionSec);
            monthSecDisplay = Math.Max(0, (long)SeltaVia.YYAppSettingData.maxRecordingSecPerMonth - totalRecognitionSecMonth);
            daySecDisplay = Math.Min(daySecDisplay, monthSecDisplay);
            daySecDiarizationDisplay = Math.Max(0, (long)SeltaVia.YYAppSettingData.maxRecordingSecDiarizationPerDay - totalDiarizationSec);
            // When diarization is in use, the daily figure comes from the diarization allowance
            // instead.
            TimeSpan timeSpanDay = new TimeSpan(0, 0, (int)(MeasureRecognitionUsageTime.UsesDiarization ? daySecDiarizationDisplay : daySecDisplay ));
            TimeSpan timeSpanMonth = new TimeSpan(0, 0, (int)monthSecDisplay);
            // Whole days are folded into hours, so 90000 s shows as 25 hours rather than 1 hour.
            int dayHour = timeSpanDay.Days * 24 + timeSpanDay.Hours;
            int monthHour = timeSpanMonth.Days * 24 + timeSpanMonth.Hours;
            // The plural unit is chosen only above 1, so 0 and 1 both take the singular resource.
            string remainingTimeDay = $@"{dayHour}{(dayHour > 1 ? Resx.Hours : Resx.Hour)}{timeSpanDay.Minutes}{(timeSpanDay.Minutes > 1 ? Resx.Minutes : Resx.Minute)}";
            string remainingTimeMonth = $@"{monthHour}{(monthHour > 1 ? Resx.Hours : Resx.Hour)}{timeSpanMonth.Minutes}{(timeSpanMonth.Minutes > 1 ? Resx.Minutes : Resx.Minute)}";
            RecognitionUsageTimeTxt.Content = MeasureRecognitionUsageTime.UsesDiarization ?
                string.Format(Resx.RemainingSpeakerIdentificationTimeToday, remainingTimeDay) :
                FormatRecognitionUsageTime(remainingTimeDay, remainingTimeMonth);
            // Audio device settings are applied after the usage display is built.
            ApplyInitialAudioDeviceSettings();
        }

        /// <summary>
        /// A daily limit counts only below 86400 s (one day), and a monthly limit only below
        /// 2678400 s (31 days); larger values count as unlimited. With neither limit, the text is
        /// empty.
        /// </summary>
        private static string FormatRecognitionUsageTime(string dayText, string monthText) {
            bool hasDailyLimit = SeltaVia.YYAppSettingData.maxRecordingSecPerDay < 86400d;
            bool hasMonthlyLimit = SeltaVia.YYAppSettingData.maxRecordingSecPerMonth < 2678400d;
            if (hasDailyLimit && hasMonthlyLimit)
                return string.Format(Resx.RemainingTimeToday, dayText, monthText);
            if (hasDailyLimit)
                return string.Format(Resx.ResourceManager.GetString("RemainingTimeTodayOnly") ?? "Remaining time today: {0}", dayText);
            if (hasMonthlyLimit)
                return string.Format(Resx.ResourceManager.GetString("RemainingTimeMonthOnly") ?? "Remaining time this month: {0}", monthText);
            return string.Empty;
        }

        /// <summary>
        /// Common UI state is reset for every mode, and a non-standard panel stops there. In
        /// standard mode, the old chat panel and preview are closed before being replaced, and the
        /// saved script is restored before the usage timer starts.
        /// </summary>
        private void CompletePanelInitialization(string meetingName, string meetingId) {
            UpdateUI(false);
            SwitchLanguageButtonText();
            ChangeEditSpeakerListBtn();
            AutoScroll = true;
            AutoScrollIconOn = true;
            if (!UsesStandardModeFeatures)
                return;
            chatGPTPanel?.Close();
            chatGPTPanel = new ChatGPTPanel(this);
            cHtmlPreview?.CloseAndRelease();
            cHtmlPreview = new ZalreLia.Controls.CHtmlPreview(meetingName, meetingId, false);
            RestoreAlternativeTextState();
            InitUsageTimer();
            // Removing the handler before adding it keeps a repeated Init from subscribing twice.
            AudioDeviceSettingsService.Instance.SettingsChanged -= AudioDeviceSettingsService_SettingsChanged;
            AudioDeviceSettingsService.Instance.SettingsChanged += AudioDeviceSettingsService_SettingsChanged;
        }

        /// <summary>
        /// Reads the script lines kept in an alternative-text state file; a missing file has none.
        /// </summary>
        IReadOnlyList<string> ITranscriptionBoardAlternativeTextTarget.LoadAlternativeText(string filePath) {
            if (!System.IO.File.Exists(filePath))
                return Array.Empty<string>();
            return ZalreLia.Speech.AlternativeText.ScriptMatcher.LoadStateFromXml(filePath, true).ExportState().ScriptLines;
        }

        /// <summary>
        /// Builds a matcher from the lines, saves its state and makes it the board's matcher;
        /// alternative text is on exactly when there is at least one line.
        /// </summary>
        async Task ITranscriptionBoardAlternativeTextTarget.SaveAlternativeTextAsync(IList<string> lines, string filePath) {
            var candidate = new ZalreLia.Speech.AlternativeText.ScriptMatcher();
            await candidate.LoadScriptLinesAsync(lines ?? new List<string>()).ConfigureAwait(true);
            candidate.SaveStateToXml(filePath);
            matcher = candidate;
            AppContext.Settings.RecordingSetting.IsAltTextActive = candidate.ExportState().ScriptLines.Count > 0;
            AppContext.SaveSettings();
            RefreshSubtitleScript();
        }

        /// <summary>
        /// Removes the saved script, starts over with an empty matcher and forgets the texts used in
        /// this meeting.
        /// </summary>
        void ITranscriptionBoardAlternativeTextTarget.ResetAlternativeText() {
            if (System.IO.File.Exists(AppConfig.AltTextSpeechPath))
                System.IO.File.Delete(AppConfig.AltTextSpeechPath);
            matcher = new ZalreLia.Speech.AlternativeText.ScriptMatcher();
            UsedAltText.Clear();
            LastUsedAltText = null;
            AppContext.Settings.RecordingSetting.IsAltTextActive = false;
            AppContext.SaveSettings();
            RefreshSubtitleScript();
        }

        /// <summary>
        /// A missing script file leaves the current matcher untouched. When the file loads,
        /// alternative text is switched on.
        /// </summary>
        private void RestoreAlternativeTextState() {
            string state = AppConfig.AltTextSpeechPath;
            if (!System.IO.File.Exists(state))
                return;
            try {
                matcher = ZalreLia.Speech.AlternativeText.ScriptMatcher.LoadStateFromXml(state, true);
                AppContext.Settings.RecordingSetting.IsAltTextActive = true;
            } catch (Exception ex) {
                ClsLog.Error(ex);
                matcher = new ZalreLia.Speech.AlternativeText.ScriptMatcher();
                AppContext.Settings.RecordingSetting.IsAltTextActive = false;
                try { AppContext.SaveSettings(); }
                catch (Exception saveEx) { ClsLog.Error($"Failed to save disabled alternative-text state. {saveEx}"); }
                PreserveUnreadableAlternativeTextFile(state);
                PopupHelper.ShowMessage(Resx.AltTextLoadFailed);
            }
        }

        /// <summary>
        /// The unreadable file is renamed in its own directory to
        /// name.invalid-&lt;yyyyMMddHHmmss&gt;-&lt;32 hex digits&gt; plus its extension, so
        /// repeated failures never collide. If the move fails, it is only logged and the file stays
        /// where it is.
        /// </summary>
        private static void PreserveUnreadableAlternativeTextFile(string filePath) {
            try {
                string directory = System.IO.Path.GetDirectoryName(filePath) ?? string.Empty;
                string name = System.IO.Path.GetFileNameWithoutExtension(filePath);
                string extension = System.IO.Path.GetExtension(filePath);
                string destination = System.IO.Path.Combine(
                    directory, $"{name}.invalid-{DateTime.Now:yyyyMMddHHmmss}-{Guid.NewGuid():N}{extension}");
                System.IO.File.Move(filePath, destination);
                ClsLog.Warn($"Unreadable alternative-text state was preserved as '{destination}'.");
            } catch (Exception ex) {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// The dictionary loads off the UI thread. The flag is cleared first so readers see
        /// not-ready during the load, and any exception leaves it false with a failure icon.
        /// </summary>
        private void StartDictionaryInitialization() {
            BackgroundThreadHelper.Start(() => {
                try {
                    isDictInitialized = false;
                    EnsureSpeechRecognitionInstances();
                    isDictInitialized = speechToTextByRENLANOR.DictionaryInit();
                    UpdateDictionaryInitStatusIcon(isDictInitialized);
                } catch (Exception ex) {
                    isDictInitialized = false;
                    ClsLog.Error(ex);
                    UpdateDictionaryInitStatusIcon(false);
                }
            });
        }

        /// <summary>
        /// Posted asynchronously to the UI thread, so the background loader never waits on the UI.
        /// Success shows a green check, and failure an orange-red code icon.
        /// </summary>
        private void UpdateDictionaryInitStatusIcon(bool initialized) {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                DictDownloadIcon.Kind = initialized ? MaterialDesignThemes.Wpf.PackIconKind.CheckCircle : MaterialDesignThemes.Wpf.PackIconKind.CodeTags;
                DictDownloadIcon.Foreground = initialized ? Brushes.LimeGreen : Brushes.OrangeRed;
                DictDownloadIcon.ToolTip = initialized ? Resx.DictionaryDownloadSuccess : Resx.DictionaryDownloadFailure;
            }));
        }

        /// <summary>
        /// All three language detectors are set up from the same library root, each with its own
        /// code converter.
        /// </summary>
        private static void InitializeLanguageDetection() {
            string libraryRoot = ZalreLia.Contanst.AppConfig.Core14Path;
            LangDetection.Init1(new LangCodeConverter1(), libraryRoot);
            LangDetection.Init2(new LangCodeConverter2(), libraryRoot);
            LangDetection.Init3(new LangCodeConverter3(), libraryRoot);
        }

        /// <summary>
        /// Standard dispose pattern: the managed overload does the cleanup, and finalization is
        /// suppressed afterwards.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Marshals itself synchronously onto the UI thread. It disposes first and then closes the
        /// window unless it is already closed; the sub-window flag is raised only for the Close
        /// call and is reset even if Close throws.
        /// </summary>
        public void DisposeAndCloseForReplacement() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.Invoke(DisposeAndCloseForReplacement);
                return;
            }
            Dispose();
            if (IsClosed)
                return;
            isSubWindowClosing = true;
            try { Close(); }
            finally { isSubWindowClosing = false; }
        }


        /// <summary>
        /// Merges remarks loaded from the server into the board: a remark already shown live is
        /// completed in place, a new one is added, and updates that arrived before it are replayed.
        /// The list is then put back into display order.
        /// </summary>
        private void MergeHistoricalRemarks(List<DisplayMessage> remarks) {
            lock (lockObject) {
                foreach (DisplayMessage remark in remarks) {
                    DisplayMessage stored = PanelStreamMessageCollectionHelper.MergeHistoricalMessage(meetingMessageStore.Messages, remark);
                    ApplyPendingRemarkUpdates(stored);
                }
                PanelStreamMessageCollectionHelper.ReorderMessages(meetingMessageStore.Messages);
                PanelStreamMessageCollectionHelper.TrimOldMessages(meetingMessageStore.Messages);
            }
        }
    }
}

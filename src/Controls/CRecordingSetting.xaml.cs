/*
 * Runs a popup that edits the recording part of AppContext.Settings. Init loads the stored values
 * into the controls. After that, each control handler checks isFinInit and whether the value
 * differs from the stored one before it calls SaveSetting. SaveSetting copies every control back
 * into RecordingSetting and compares the result with baselines captured at load (pastLangIndex,
 * pastTranslationLangIndex, pastSpeechEndpointId). That comparison picks the one speech
 * reconfiguration MainWindow applies, and a language update is queued to the server when languages
 * changed. Device picks go through AudioDeviceSettingsService, whose SettingsChanged event
 * rebuilds the device lists, while an observer copies outside changes to the AI toggles back into
 * the controls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NAudio.CoreAudioApi;
using System.Linq;
using ZalreLia.Audio.Capture;
using ZalreLia.Models;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Enumes;
using ZalreLia.Properties;
using ZalreLia.Contanst;
using ZalreLia.Services.Settings;
using System.Net.NetworkInformation;
using ZalreLia.UI.Settings;
using ZalreLia.UI.Shared;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Storage;

namespace ZalreLia.Controls
{
    /// <summary>
    /// CRecordingSetting.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class CRecordingSetting : CPopupWindowBase
    {
        private const string UnknownDeviceName = "Unknown device";
        /// <summary>
        /// Endpoint id used whenever a saved or selected id is null, blank or not in the model
        /// list; it also marks the non-custom case in ApplyRecognitionModelFlagsByEndpoint.
        /// </summary>
        private const string DefaultModelEndpoint = "0";
        /// <summary>
        /// Property name read from each model item, both as RecognitionModel.SelectedValuePath and
        /// by reflection in IsKnownSpeechEndpointId and ExtractSpeechEndpointId, so model items
        /// must expose a property with exactly this name.
        /// </summary>
        private const string ConfigKeyRecognitionModelEndpoint = "speech_endpoint_id";
        private const string ConfigKeyRecognitionModelName = "speech_model_name";

        /// <summary>
        /// Set once by Dispose under a lock so repeated Dispose calls return early; nothing else
        /// reads it.
        /// </summary>
        private bool mIsDisposed;
        /// <summary>
        /// Working device choices taken from the combo boxes; SaveSetting compares micId and
        /// systemOutId with RecordingSetting.Id and SystemOutId to detect a device change, so they
        /// can differ from the stored values between a selection and a save.
        /// </summary>
        private string micId { get; set; }
        private string micName { get; set; }
        private string systemOutId { get; set; }
        private string systemOutName { get; set; }

        /// <summary>
        /// False until Init has filled every control; handlers test it so that selection and check
        /// changes made while loading never reach SaveSetting.
        /// </summary>
        private bool isFinInit = false;
        private RecordingSettingChangeObserver recordingSettingChangeObserver;
        /// <summary>
        /// Reentrancy guard for ApplyAiSettingChange while it writes toggle states taken from the
        /// model.
        /// </summary>
        private bool isApplyingRecordingSettingChange;

        private MMDeviceEnumerator enumerator = new MMDeviceEnumerator();

        /// <summary>
        /// Parallel to the combo items: micIds[i] is the device ID shown at MicSelection.Items[i],
        /// and index 0 is always the "null" sentinel paired with the None entry; the same holds for
        /// systemOutIds and SystemOutSelection.
        /// </summary>
        List<string> micIds { get; set; }
        List<string> systemOutIds { get; set; }

        /// <summary>
        /// Combo indices captured at load and after every save; SaveSetting compares against them
        /// to decide whether a language update must be queued to the server.
        /// </summary>
        private int pastLangIndex = -1;
        private int pastTranslationLangIndex = -1;
        /// <summary>
        /// True only while RefreshTranslationLanguageOptions repopulates the translation combo, so
        /// ChangeTranslateLang ignores the selection changes that Populate causes.
        /// </summary>
        private bool isRefreshingTranslationLanguages;

        // 현재 저장된 인식 모델 엔드포인트(0,1,...). 변경 감지에 사용
        private string pastSpeechEndpointId = null;

        // Event handler references for cleanup
        private SelectionChangedEventHandler _selMicHandler;
        private SelectionChangedEventHandler _selSystemHandler;
        private SelectionChangedEventHandler _selRecognitionModelHandler;

        public CRecordingSetting(CWindowBase window, bool isTopmost) : base(null, isTopmost)
        {
            InitializeComponent();
            double top = 0;
            double left = 0;

            double width = Width;
            double height = Height;

            // PointToScreen returns device pixels, so the origin is divided by the DPI scale below
            // to get device-independent units. Example at 150% scaling: M11 is 1.5, the factor is
            // 144, and X 300 becomes 300*96/144 = 200.
            Point originPoint = window.PointToScreen(new Point(0, 0));

            PresentationSource source = PresentationSource.FromVisual(window);
            if (source != null)
            {
                double DpiWidthFactor = 96 * source.CompositionTarget.TransformToDevice.M11;
                double DpiHeightFactor = 96 * source.CompositionTarget.TransformToDevice.M22;
                int x = (int)(originPoint.X * 96 / DpiWidthFactor);

                // Centres the dialog on the owner: with a converted left of 200, an owner 1000
                // wide and a dialog 600 wide, left = 200 + 500 - 300 = 400. Top is worked out the
                // same way from Y and the heights.
                top = (int)(originPoint.Y * 96 / DpiHeightFactor) + window.Height / 2
                                    - Height / 2;

                left = x + window.Width / 2 - Width / 2;
            }

            // When no presentation source exists, top and left stay 0 and the dialog opens at the
            // screen corner.
            SetWindowSizeAndPositionNoParent(top, left, width, height);
            // WPF throws when Owner is set to a window that has never been shown, so ownership is
            // only taken from a loaded window.
            if (window.IsLoaded)
            {
                this.Owner = window;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only marks the instance disposed; the lock makes the check-and-set atomic so a second
        /// call returns without doing anything.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (this)
            {
                if (mIsDisposed)
                    return;
                mIsDisposed = true;
            }
        }

        public void ShowSetting()
        {
            // Init must run before Show so that the controls already hold stored values and the
            // handlers are wired when the window appears.
            Init();
            Show();
        }

        private void Init()
        {
            // Handler delegates are kept in fields so the same instances can be detached later,
            // during a device refresh and on close.
            _selMicHandler = new SelectionChangedEventHandler(ChangeMic);
            _selSystemHandler = new SelectionChangedEventHandler(ChangeSystemOut);
            _selRecognitionModelHandler = new SelectionChangedEventHandler(ChangeRecognitionModel);

            // Order matters: InitSubLanguage builds translation options from
            // LangSelection.SelectedIndex, so InitMainLanguage must run first. The mic and system
            // handlers are attached only after InitMicOption, so filling those combos does not
            // call ChangeMic or ChangeSystemOut.
            InitMicOption();
            InitMainLanguage();
            InitSubLanguage();
            
            InitChatGPT();
            InitRecognitionModel();

            SubscribeAudioDeviceSettingsChanges();

            MicSelection.SelectionChanged += _selMicHandler;
            SystemOutSelection.SelectionChanged += _selSystemHandler;
            RecognitionModel.SelectionChanged += _selRecognitionModelHandler;

            // Handlers start acting only from here; the observer is attached after this so its
            // Refresh goes through ApplyAiSettingChange with init complete.
            isFinInit = true;
            SubscribeRecordingSettingChanges();
        }

        private void SubscribeRecordingSettingChanges()
        {
            // Created once and reused; the observer is given the dispatcher and
            // ApplyAiSettingChange as its callback, limited to the AiOptions property set, and
            // Observe re-targets it at the current RecordingSetting.
            recordingSettingChangeObserver ??= new RecordingSettingChangeObserver(
                Dispatcher,
                ApplyAiSettingChange,
                RecordingSettingUiProperties.AiOptions);

            recordingSettingChangeObserver.Observe(AppContext.Settings?.RecordingSetting);
            recordingSettingChangeObserver.Refresh();
        }

        private void UnsubscribeRecordingSettingChanges()
        {
            // Passing null to Observe is how the dialog stops observing when it closes.
            recordingSettingChangeObserver?.Observe(null);
        }

        private void SubscribeAudioDeviceSettingsChanges()
        {
            // Removing before adding keeps exactly one subscription even if Init runs more than
            // once on the same instance.
            AudioDeviceSettingsService.Instance.SettingsChanged -= AudioDeviceSettingsService_SettingsChanged;
            AudioDeviceSettingsService.Instance.SettingsChanged += AudioDeviceSettingsService_SettingsChanged;
        }

        private void UnsubscribeAudioDeviceSettingsChanges()
        {
            AudioDeviceSettingsService.Instance.SettingsChanged -= AudioDeviceSettingsService_SettingsChanged;
        }

        private void AudioDeviceSettingsService_SettingsChanged(object sender, AudioDeviceSettingsChangedEventArgs e)
        {
            // The event may arrive on another thread, so the call re-posts itself to the UI
            // dispatcher and the rest always runs on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => AudioDeviceSettingsService_SettingsChanged(sender, e)));
                return;
            }

            // A hidden dialog skips the rebuild; it reloads device lists from settings on its next
            // Init anyway.
            if (!IsVisible)
            {
                return;
            }

            // Handlers are detached while the lists are cleared and refilled, because Items.Clear
            // and SelectedIndex assignments would otherwise call ChangeMic and ChangeSystemOut and
            // send the rebuilt selection back to the service.
            MicSelection.SelectionChanged -= _selMicHandler;
            SystemOutSelection.SelectionChanged -= _selSystemHandler;
            InitMicOption();
            MicSelection.SelectionChanged += _selMicHandler;
            SystemOutSelection.SelectionChanged += _selSystemHandler;
        }

        private void ApplyAiSettingChange(string propertyName)
        {
            if (isApplyingRecordingSettingChange || AppContext.Settings?.RecordingSetting == null)
            {
                return;
            }

            // 설정창 로딩 중 이벤트로 저장 처리가 중복되지 않도록 막음
            isApplyingRecordingSettingChange = true;
            // isFinInit is forced false while the toggles are written and then restored in
            // finally. Handlers that test it therefore skip saving, and a call made during Init,
            // when it is already false, leaves it false.
            var previousInit = isFinInit;

            try
            {
                isFinInit = false;

                // Only these two property names are handled; any other name the observer reports
                // changes nothing.
                if (propertyName == "IsChatGPTSummarize")
                {
                    ChatGPTSummarize.IsChecked = AppContext.Settings.RecordingSetting.IsChatGPTSummarize;
                }
                else if (propertyName == "IsAutoCorrect")
                {
                    AutoCorrect.IsChecked = AppContext.Settings.RecordingSetting.IsAutoCorrect;
                }
            }
            finally
            {
                isFinInit = previousInit;
                isApplyingRecordingSettingChange = false;
            }
        }

        private void InitMicOption()
        {
            // EnsureResolved runs before the stored ids are read below. Every write in this method
            // goes to RecordingSetting in memory and is not followed by AppContext.SaveSettings
            // here.
            AudioDeviceStartupResolver.EnsureResolved();
            MicSelection.Items.Clear();
            SystemOutSelection.Items.Clear();
            micIds = new List<string>();
            systemOutIds = new List<string>();

            // The "null" string is the sentinel ID for the None entry at index 0, and
            // RecordingSetting.Id == "null" means the microphone is off.
            micIds.Add("null");
            systemOutIds.Add("null");

            MicSelection.Items.Add(AudioDevicePresentation.None(Properties.Resources.None));
            SystemOutSelection.Items.Add(AudioDevicePresentation.None(Properties.Resources.None));

            micId = AppContext.Settings.RecordingSetting.Id;
            systemOutId = AppContext.Settings.RecordingSetting.SystemOutId;

            // An empty stored ID (first run) is replaced by the default capture endpoint, or by
            // the sentinel when TryGetDefaultEndpoint finds none.
            if (string.IsNullOrEmpty(AppContext.Settings.RecordingSetting.Id))
            {
                var defMic = TryGetDefaultEndpoint(DataFlow.Capture, Role.Console);

                if (defMic != null)
                {
                    micId = defMic.ID;
                    micName = GetSafeFriendlyName(defMic);
                    AppContext.Settings.RecordingSetting.Id = micId;
                    AppContext.Settings.RecordingSetting.MicName = micName;
                    AppContext.Settings.RecordingSetting.IsMicEnable = true;
                }
                else
                {
                    micId = "null";
                    micName = Properties.Resources.None;
                    AppContext.Settings.RecordingSetting.Id = micId;
                    AppContext.Settings.RecordingSetting.MicName = micName;
                    AppContext.Settings.RecordingSetting.IsMicEnable = false;
                }
            }

            // The stored values are read back here so both branches above and an already-set ID
            // continue from the same state.
            micId = AppContext.Settings.RecordingSetting.Id;
            micName = AppContext.Settings.RecordingSetting.MicName;

            MMDeviceCollection microphoneCollection = App.DeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            if (microphoneCollection.Count != 0)
            {
                foreach (MMDevice wmmd in microphoneCollection)
                {
                    micIds.Add(wmmd.ID);
                    MicSelection.Items.Add(AudioDevicePresentation.Create(wmmd, wmmd.FriendlyName, DataFlow.Capture));
                }

                // A stored device that is no longer active falls back to the system default.
                // Example: an unplugged headset's ID is not in micIds, so the default capture
                // endpoint is selected and written back. A stored "null" is found at index 0 and
                // keeps None even when devices exist.
                if (micIds.IndexOf(micId) == -1)
                {
                    micId = App.DeviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).ID;
                    micName = App.DeviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).FriendlyName;
                    AppContext.Settings.RecordingSetting.Id = micId;
                    AppContext.Settings.RecordingSetting.MicName = micName;
                }
            }
            else
            {
                // With no active capture devices the selection is forced to None.
                micId = "null";
                micName = Properties.Resources.None;

                AppContext.Settings.RecordingSetting.Id = micId;
                AppContext.Settings.RecordingSetting.MicName = micName;

            }

            // IsMicEnable is derived purely from the sentinel: any real ID enables the microphone
            // and "null" disables it.
            MicSelection.SelectedIndex = micIds.IndexOf(micId);
            if (AppContext.Settings.RecordingSetting.Id == "null")
                AppContext.Settings.RecordingSetting.IsMicEnable = false;
            else
                AppContext.Settings.RecordingSetting.IsMicEnable = true;


            // The render side repeats the capture logic: default on empty, fall back when
            // inactive, None when no devices exist.
            if (string.IsNullOrEmpty(AppContext.Settings.RecordingSetting.SystemOutId))
            {
                var defSys = TryGetDefaultEndpoint(DataFlow.Render, Role.Console);

                if (defSys != null)
                {
                    systemOutId = defSys.ID;
                    systemOutName = GetSafeFriendlyName(defSys);
                    AppContext.Settings.RecordingSetting.SystemOutId = systemOutId;
                    AppContext.Settings.RecordingSetting.SystemOutName = systemOutName;
                    AppContext.Settings.RecordingSetting.IsSystemOutEnable = true;
                }
                else
                {
                    AppContext.Settings.RecordingSetting.SystemOutId = "null";
                    AppContext.Settings.RecordingSetting.SystemOutName = Properties.Resources.None;
                    AppContext.Settings.RecordingSetting.IsSystemOutEnable = false;
                }
            }

            systemOutId = AppContext.Settings.RecordingSetting.SystemOutId;
            systemOutName = AppContext.Settings.RecordingSetting.SystemOutName;

            MMDeviceCollection speakerCollection = App.DeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            if (speakerCollection.Count != 0)
            {
                foreach (MMDevice wmmd in speakerCollection)
                {
                    systemOutIds.Add(wmmd.ID);
                    SystemOutSelection.Items.Add(AudioDevicePresentation.Create(wmmd, wmmd.FriendlyName, DataFlow.Render));
                }

                if (systemOutIds.IndexOf(systemOutId) == -1)
                {
                    systemOutId = App.DeviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console).ID;
                    systemOutName = App.DeviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console).FriendlyName;

                    AppContext.Settings.RecordingSetting.SystemOutId = systemOutId;
                    AppContext.Settings.RecordingSetting.SystemOutName = systemOutName;
                }
            }
            else
            {
                systemOutId = "null";
                systemOutName = Properties.Resources.None;
                AppContext.Settings.RecordingSetting.SystemOutId = systemOutId;
                AppContext.Settings.RecordingSetting.SystemOutName = systemOutName;
            }

            SystemOutSelection.SelectedIndex = systemOutIds.IndexOf(systemOutId);
            if (AppContext.Settings.RecordingSetting.SystemOutId == "null")
                AppContext.Settings.RecordingSetting.IsSystemOutEnable = false;
            else
                AppContext.Settings.RecordingSetting.IsSystemOutEnable = true;

            // Pushes the resolved names to the main window so its audio label matches what the
            // dialog now shows.
            string deviceInfo = string.Format(Properties.Resources.DeviceInfo,
                         micName,
                        systemOutName);
            MainWindow.Instance?.SetPrimaryBoardAudioInformation(deviceInfo);
        }

        private void InitMainLanguage()
        {
            LangSelection.Items.Clear();

            // Items are added in enum order, so a combo index equals the LangEnumes value cast to
            // int. SaveSetting and RefreshTranslationLanguageOptions rely on this.
            foreach (var item in Enum.GetValues(typeof(LangEnumes)))
            {
                var socketLang = ((LangEnumes)item).GetSocketLang();
                // The resource key is the socket code with its first letter upper-cased, for
                // example "xy" looks up "Xy". Each code must be non-empty, and a missing key adds
                // a null item because ResourceManager.GetString returns null.
                string key = char.ToUpper(socketLang[0]) + socketLang.Substring(1);

                LangSelection.Items.Add(Properties.Resources.ResourceManager.GetString(key));
            }

            LangSelection.SelectedIndex = AppContext.Settings.RecordingSetting.Lang;
            // Baseline for SaveSetting's language-change test.
            pastLangIndex = LangSelection.SelectedIndex;
        }

        private void InitSubLanguage()
        {
            // The translation combo is built from the saved enable flag and target language,
            // relative to the main language already selected.
            RefreshTranslationLanguageOptions(
                AppContext.Settings.RecordingSetting.IsTranslationEnable,
                (LangEnumes)AppContext.Settings.RecordingSetting.TranslationLang);
            pastTranslationLangIndex = TranslateLangSelection.SelectedIndex;

            // A selected language means translation is on. On the first Init the model combo is
            // still empty here, so sel is "" and the auto-detect row is shown;
            // InitRecognitionModel later sets it from the real endpoint.
            if (TranslationLanguageComboBoxHelper.GetSelectedLanguage(TranslateLangSelection).HasValue)
            {
                TranslateOptionLayout.Visibility = Visibility.Visible;
                SpeakTranslatedLayout.Visibility = Visibility.Collapsed;
                string selectedEndpointRaw = RecognitionModel.SelectedValue as string;
                string sel = !string.IsNullOrWhiteSpace(selectedEndpointRaw)
                    ? selectedEndpointRaw.Trim()
                    : ExtractSpeechEndpointId(RecognitionModel.SelectedItem);

                AutoLangDetectLayout.Visibility = IsGoogleEndpoint(sel)
                    ? Visibility.Hidden
                    : Visibility.Visible;
            }
            else
            {
                AutoLangDetectLayout.Visibility = Visibility.Collapsed;
                TranslateOptionLayout.Visibility = Visibility.Collapsed;
                SpeakTranslatedLayout.Visibility = Visibility.Collapsed;
            }

            OnlyTranslate.IsChecked = AppContext.Settings.RecordingSetting.IsOnlyTranslate;
            SpeakTranslatedText.IsChecked = AppContext.Settings.RecordingSetting.IsSpeakTranslatedText;
            AutoLangDetect.IsChecked = AppContext.Settings.RecordingSetting.IsAutoLangDetect;
            AllowEmoji.IsChecked = AppContext.Settings.StreammingPanelProperties.AllowEmoji;
        }

        private void InitChatGPT()
        {
            var savedata = EncryptedObnoZaDataManager.Load<ObnoZaSaveData>("savedata");
            if (savedata != null)
            {
                // Remaining AI uses are the configured limits minus the counts stored in savedata.
                // Example: a daily limit of 10 with 3 used shows 7. Without savedata the full
                // limits are shown.
                double days = SeltaVia.YYAppSettingData.chatGPTCountPerDay - savedata.chatGPTDay;
                double month = SeltaVia.YYAppSettingData.chatGPTCountPerMonth - savedata.chatGPTMonth;

                ChatGPTSummarize.IsChecked = AppContext.Settings.RecordingSetting.IsChatGPTSummarize;

                AIAssistantLabel.Text = string.Format(Properties.Resources.AIAssistantDays, days, month);
                ChatGPTShowOnlyOnExtractionBoard.IsChecked = AppContext.Settings.StreammingPanelProperties.IsChatGPTShowOnlyOnExtractionBoard;
            }
            else
            {
                double days = SeltaVia.YYAppSettingData.chatGPTCountPerDay;
                double month = SeltaVia.YYAppSettingData.chatGPTCountPerMonth;

                ChatGPTSummarize.IsChecked = AppContext.Settings.RecordingSetting.IsChatGPTSummarize;

                AIAssistantLabel.Text = string.Format(Properties.Resources.AIAssistantDays, days, month);
                ChatGPTShowOnlyOnExtractionBoard.IsChecked = AppContext.Settings.StreammingPanelProperties.IsChatGPTShowOnlyOnExtractionBoard;
            }

            AutoCorrect.IsChecked = AppContext.Settings.RecordingSetting.IsAutoCorrect;

            // Visibility follows the user's feature flags. AIAssistantGrid is collapsed only when
            // both features are off, and the separate AutoCorrectGrid follows isUseAutoCorrect
            // alone.
            if (AppContext.User.isUseChatGPT)
            {
                ChatGPTGrid.Visibility = Visibility.Visible;
                ChatGPTGrid2.Visibility = Visibility.Visible;
            }
            else
            {
                ChatGPTGrid.Visibility = Visibility.Collapsed;
                ChatGPTGrid2.Visibility = Visibility.Collapsed;
            }

            if(AppContext.User.isUseAutoCorrect)
            {
                AutoCorrectGrid.Visibility = Visibility.Visible;
            }
            else
            {
                AutoCorrectGrid.Visibility = Visibility.Collapsed;
            }

            if (AppContext.User.isUseChatGPT == false && AppContext.User.isUseAutoCorrect == false)
            {
                AIAssistantGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                AIAssistantGrid.Visibility = Visibility.Visible;
            }
        }

        private void InitRecognitionModel()
        {
            // Detached so that clearing and refilling the combo does not call
            // ChangeRecognitionModel.
            if (_selRecognitionModelHandler != null)
                RecognitionModel.SelectionChanged -= _selRecognitionModelHandler;

            RecognitionModel.Items.Clear();

            // With this path, SelectedValue reads and writes each item's endpoint property, which
            // lets a selection be made by endpoint id; each item shows its model name.
            RecognitionModel.SelectedValuePath = ConfigKeyRecognitionModelEndpoint;
            RecognitionModel.DisplayMemberPath = ConfigKeyRecognitionModelName;

            if (AppContext.User.Models != null)
            {
                for (int i = 0; i < AppContext.User.Models.Count; i++)
                {
                    var engin = AppContext.User.Models[i];
                    RecognitionModel.Items.Add(engin);
                }
            }

            //    saved --> default fallback
            string savedEndpoint = (AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId ?? "").Trim();
            if (string.IsNullOrEmpty(savedEndpoint)) savedEndpoint = DefaultModelEndpoint;

            // Fallback chain: the saved id, then DefaultModelEndpoint, then the first item, or no
            // selection when the list is empty. Example: saved "7" absent but "0" present selects
            // "0".
            if (IsKnownSpeechEndpointId(savedEndpoint))
            {
                RecognitionModel.SelectedValue = savedEndpoint;
            }
            else if (IsKnownSpeechEndpointId(DefaultModelEndpoint))
            {
                RecognitionModel.SelectedValue = DefaultModelEndpoint;
            }
            else if (RecognitionModel.Items.Count > 0)
            {
                RecognitionModel.SelectedIndex = 0;
            }

            string selectedEndpoint = GetSelectedSpeechEndpointIdSafe();
            // Baseline for SaveSetting's model-change test; SaveSetting updates it inside
            // afterSave.
            pastSpeechEndpointId = selectedEndpoint;

            // Writes the resolved id back into settings before the UI is shown, so a stored id
            // that fell back is replaced in memory.
            ApplyRecognitionModelFlagsByEndpoint(selectedEndpoint);
            ApplyRecognitionModelUiByEndpoint(selectedEndpoint);

            RecognitionModel.SelectionChanged += _selRecognitionModelHandler;
        }

        private void ChangeMic(object sender, SelectionChangedEventArgs e)
        {
            // A SelectedIndex of -1, as while the combo is cleared, maps to index 0, the "null"
            // sentinel. A real change goes to AudioDeviceSettingsService rather than to
            // SaveSetting.
            micId = micIds[MicSelection.SelectedIndex == -1 ? 0 : MicSelection.SelectedIndex];
            if (AppContext.Settings.RecordingSetting.Id != micId && isFinInit)
                AudioDeviceSettingsService.Instance.SelectMicrophone(micId);

        }
        private void ChangeSystemOut(object sender, SelectionChangedEventArgs e)
        {
            systemOutId = systemOutIds[SystemOutSelection.SelectedIndex == -1 ? 0 : SystemOutSelection.SelectedIndex];
            if (AppContext.Settings.RecordingSetting.SystemOutId != systemOutId && isFinInit)
                AudioDeviceSettingsService.Instance.SelectSystemOut(systemOutId);
        }

        private void ChangeLang(object sender, SelectionChangedEventArgs e)
        {
            // Nothing happens while loading or when the index already equals the stored Lang.
            if (!isFinInit || AppContext.Settings.RecordingSetting.Lang == LangSelection.SelectedIndex)
                return;

            var selectedTranslationLanguage = TranslationLanguageComboBoxHelper.GetSelectedLanguage(TranslateLangSelection);
            // Rebuilds translation options for the new main language, keeping the current target
            // and whether translation is enabled. When no target is selected, default is only a
            // placeholder because translationEnabled is false.
            RefreshTranslationLanguageOptions(selectedTranslationLanguage.HasValue, selectedTranslationLanguage ?? default);
            SaveSetting();
        }

        private void RefreshTranslationLanguageOptions(
            bool translationEnabled,
            LangEnumes selectedTranslationLanguage)
        {
            // try/finally clears the flag even if Populate throws, so later translation changes
            // are not ignored for good.
            isRefreshingTranslationLanguages = true;
            try
            {
                TranslationLanguageComboBoxHelper.Populate(
                    TranslateLangSelection,
                    (LangEnumes)LangSelection.SelectedIndex,
                    translationEnabled,
                    selectedTranslationLanguage);
            }
            finally
            {
                isRefreshingTranslationLanguages = false;
            }
        }

        private void ClickAutoLangDetect(object sender, RoutedEventArgs e)
        {
            if (AppContext.Settings.RecordingSetting.IsAutoLangDetect != AutoLangDetect.IsChecked.Value && isFinInit)
            {
                SaveSetting();
            }
        }

        private void ClickAllowEmoji(object sender, RoutedEventArgs e)
        {
            // Emoji is forced off while translation is disabled. This handler saves through
            // AppContext.SaveSettings directly, without SaveSetting's network check, and then
            // redraws every open panel.
            bool allowEmoji = AllowEmoji.IsChecked.GetValueOrDefault();
            if (!AppContext.Settings.RecordingSetting.IsTranslationEnable)
            {
                allowEmoji = false;
            }

            AppContext.Settings.StreammingPanelProperties.AllowEmoji = allowEmoji ? true : false;
            AppContext.SaveSettings();

            foreach (PanelStream item in MainWindow.Instance.GetOpenedPanels())
            {
                item?.UpdateUI(false);
            }
            MainWindow.Instance.ReloadSettingScreen();
        }

        private void ClickOnlyTranslate(object sender, RoutedEventArgs e)
        {
            if (AppContext.Settings.RecordingSetting.IsOnlyTranslate != OnlyTranslate.IsChecked.Value && isFinInit)
            {
                SaveSetting();
            }
        }

        private void ClickSpeakTranslatedText(object sender, RoutedEventArgs e)
        {
            if (AppContext.Settings.RecordingSetting.IsSpeakTranslatedText != SpeakTranslatedText.IsChecked.GetValueOrDefault()
                && isFinInit)
            {
                SaveSetting();
                MainWindow.Instance?.RefreshPrimaryBoardTranslationSpeechAvailability();
            }
        }

        private void ChangeTranslateLang(object sender, SelectionChangedEventArgs e)
        {
            if (isRefreshingTranslationLanguages)
                return;

            // SaveSetting runs first because it sets IsTranslationEnable from the selected
            // language, and the visibility branch below reads that new value.
            if (isFinInit)
            {
                SaveSetting();

                if (AppContext.Settings.RecordingSetting.IsTranslationEnable)
                {
                    TranslateOptionLayout.Visibility = Visibility.Visible;
                    SpeakTranslatedLayout.Visibility = Visibility.Collapsed;
                    string selectedEndpoint = GetSelectedSpeechEndpointIdSafe();
                    AutoLangDetectLayout.Visibility = IsGoogleEndpoint(selectedEndpoint)
                        ? Visibility.Hidden
                        : Visibility.Visible;
                }
                else
                {
                    TranslateOptionLayout.Visibility = Visibility.Collapsed;
                    AutoLangDetectLayout.Visibility = Visibility.Collapsed;
                    SpeakTranslatedLayout.Visibility = Visibility.Collapsed;
                    MainWindow.Instance?.RefreshPrimaryBoardTranslationSpeechAvailability();
                }

                // Applies the same emoji rule as ClickAllowEmoji, because disabling translation
                // must also clear AllowEmoji.
                bool allowEmoji = AllowEmoji.IsChecked.GetValueOrDefault();
                if (!AppContext.Settings.RecordingSetting.IsTranslationEnable)
                {
                    allowEmoji = false;
                }

                AppContext.Settings.StreammingPanelProperties.AllowEmoji = allowEmoji ? true : false;
                AppContext.SaveSettings();

                foreach (PanelStream item in MainWindow.Instance.GetOpenedPanels())
                {
                    item?.UpdateUI(false);
                }
                MainWindow.Instance.ReloadSettingScreen();
            }
        }

        private void ChangeRecognitionModel(object sender, SelectionChangedEventArgs e)
        {
            if (!isFinInit)
                return;

            string selectedEndpoint = GetSelectedSpeechEndpointIdSafe();

            // Flags are written before the UI update, so ApplyRecognitionModelUiByEndpoint reads
            // the new endpoint's settings.
            ApplyRecognitionModelFlagsByEndpoint(selectedEndpoint);
            ApplyRecognitionModelUiByEndpoint(selectedEndpoint);

            // For endpoint "1" the UI update has just reloaded Diarization from the stored flag,
            // so it is unchecked here. This lets SaveSetting store IsDiarization as false and
            // report a diarization change.
            if (IsGoogleEndpoint(selectedEndpoint))
            {
                if (Diarization.IsChecked.GetValueOrDefault())
                    Diarization.IsChecked = false;
            }

            SaveSetting();
        }

        private void ClickChatGPTSummarize(object sender, RoutedEventArgs e)
        {
            if (AppContext.Settings.RecordingSetting.IsChatGPTSummarize != ChatGPTSummarize.IsChecked.Value && isFinInit)
            {
                SaveSetting();
            }
        }

        private void ClickChatGPTShowOnlyOnExtractionBoard(object sender, RoutedEventArgs e)
        {
            if (AppContext.Settings.StreammingPanelProperties.IsChatGPTShowOnlyOnExtractionBoard != ChatGPTShowOnlyOnExtractionBoard.IsChecked.Value && isFinInit)
            {
                SaveSetting();
            }
        }

        private void ClicAutoCorrectk(object sender, RoutedEventArgs e)
        {
            if (AppContext.Settings.RecordingSetting.IsAutoCorrect != AutoCorrect.IsChecked.Value && isFinInit)
            {
                SaveSetting();
            }
        }

        private void ClickDiarization(object sender, RoutedEventArgs e)
        {
            if (AppContext.Settings.RecordingSetting.IsDiarization != Diarization.IsChecked.Value && isFinInit)
            {
                SaveSetting();
            }
        }

        private void ClickCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SaveSetting()
        {
            // Offline, nothing is stored and the controls keep their new values; the baselines
            // below are not advanced either.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ZalreLia.UI.Shared.PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            bool micChange = false;
            if (AppContext.Settings.RecordingSetting.Id != micId || AppContext.Settings.RecordingSetting.SystemOutId != systemOutId)
            {
                micChange = true;
            }

            bool mainAndTranslateLangChange = false;

            // Each language check compares against the baselines, which are advanced right away. A
            // second save with no new change therefore reports no language change.
            if (pastLangIndex != LangSelection.SelectedIndex
                || pastTranslationLangIndex != TranslateLangSelection.SelectedIndex
                || AppContext.Settings.RecordingSetting.IsAutoLangDetect != AutoLangDetect.IsChecked.Value)
            {
                mainAndTranslateLangChange = true;
            }

            pastLangIndex = LangSelection.SelectedIndex;
            pastTranslationLangIndex = TranslateLangSelection.SelectedIndex;

            string currentEndpoint = GetSelectedSpeechEndpointIdSafe();
            bool modelChange = (pastSpeechEndpointId != currentEndpoint);

            bool diarizationChange = false;
            if (AppContext.Settings.RecordingSetting.IsDiarization != Diarization.IsChecked.Value)
            {
                diarizationChange = true;
            }

            AppContext.Settings.RecordingSetting.Id = micId;
            AppContext.Settings.RecordingSetting.SystemOutId = systemOutId;
            AppContext.Settings.RecordingSetting.Lang = LangSelection.SelectedIndex;

            var selectedTranslationLanguage = TranslationLanguageComboBoxHelper.GetSelectedLanguage(TranslateLangSelection);
            if (selectedTranslationLanguage.HasValue)
            {
                AppContext.Settings.RecordingSetting.IsTranslationEnable = true;
                AppContext.Settings.RecordingSetting.TranslationLang = (int)selectedTranslationLanguage.Value;
            }
            else
            {
                AppContext.Settings.RecordingSetting.IsTranslationEnable = false;
                AppContext.Settings.RecordingSetting.TranslationLang = 0;
            }

            // Auto-detect is always stored as false for endpoint "1", whatever the toggle shows.
            AppContext.Settings.RecordingSetting.IsAutoLangDetect =
                !IsGoogleEndpoint(currentEndpoint) && AutoLangDetect.IsChecked.GetValueOrDefault();
            AppContext.Settings.RecordingSetting.IsOnlyTranslate = OnlyTranslate.IsChecked.Value;
            AppContext.Settings.RecordingSetting.IsSpeakTranslatedText = SpeakTranslatedText.IsChecked.GetValueOrDefault();
            AppContext.Settings.RecordingSetting.IsChatGPTSummarize = ChatGPTSummarize.IsChecked.Value;
            AppContext.Settings.StreammingPanelProperties.IsChatGPTShowOnlyOnExtractionBoard = ChatGPTShowOnlyOnExtractionBoard.IsChecked.Value;
            AppContext.Settings.RecordingSetting.IsAutoCorrect = AutoCorrect.IsChecked.Value;
            AppContext.Settings.RecordingSetting.IsDiarization = Diarization.IsChecked.Value;

           
            ApplyRecognitionModelFlagsByEndpoint(currentEndpoint);

            // Locals start from the stored names. They are refreshed only when a device changed,
            // and only when the chosen ID is among the active devices; otherwise the old name and
            // enable flag are kept.
            string micName = AppContext.Settings.RecordingSetting.MicName;
            string systemOutName = AppContext.Settings.RecordingSetting.SystemOutName;

            if (micChange)
            {
                MMDeviceCollection microphoneCollection = App.DeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                if (micId == "null")
                {
                    micName = Properties.Resources.None;
                    AppContext.Settings.RecordingSetting.IsMicEnable = false;
                }
                else
                {
                    var currentMicrophone = microphoneCollection.FirstOrDefault(x => x.ID == micId);
                    if (currentMicrophone != null)
                    {
                        micName = currentMicrophone.FriendlyName;
                        AppContext.Settings.RecordingSetting.IsMicEnable = true;
                    }
                }
                AppContext.Settings.RecordingSetting.MicName = micName;

                MMDeviceCollection speakerCollection = App.DeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                if (systemOutId == "null")
                {
                    systemOutName = Properties.Resources.None;
                    AppContext.Settings.RecordingSetting.IsSystemOutEnable = false;
                }
                else
                {
                    var currentSpeaker = speakerCollection.FirstOrDefault(x => x.ID == systemOutId);
                    if (currentSpeaker != null)
                    {
                        systemOutName = currentSpeaker.FriendlyName;
                        AppContext.Settings.RecordingSetting.IsSystemOutEnable = true;
                    }
                }
                AppContext.Settings.RecordingSetting.SystemOutName = systemOutName;
            }

            string deviceInfo = string.Format(Properties.Resources.DeviceInfo,
                          micName,
                         systemOutName);
            MainWindow.Instance?.SetPrimaryBoardAudioInformation(deviceInfo);

            AppContext.SaveSettings();

            // Only one reconfiguration is applied per save, in priority order model, microphone,
            // diarization, general. Example: a model change and a language change in one save
            // apply only Model, then refresh the language button.
            Action afterSave = () =>
            {
                if (modelChange)
                {
                    pastSpeechEndpointId = currentEndpoint;
                    MainWindow.Instance?.ApplyPrimarySpeechConfiguration(SpeechConfigurationChange.Model);
                    MainWindow.Instance?.RefreshPrimaryBoardLanguageButton();
                }
                else if (micChange)
                {
                    MainWindow.Instance?.ApplyPrimarySpeechConfiguration(SpeechConfigurationChange.Microphone);
                }
                else if (diarizationChange)
                {
                    MainWindow.Instance?.ApplyPrimarySpeechConfiguration(SpeechConfigurationChange.Diarization);
                }
                else if (mainAndTranslateLangChange)
                {
                    MainWindow.Instance?.ApplyPrimarySpeechConfiguration(SpeechConfigurationChange.General);
                }
            };

            // When languages changed, afterSave is passed to SendLangInfo as its onSuccess
            // argument instead of being run here.
            if (mainAndTranslateLangChange)
            {
                SendLangInfo(afterSave);
            }
            else
            {
                afterSave();
            }

            if (mainAndTranslateLangChange)
            {
                MainWindow.Instance?.RefreshPrimaryBoardLanguageButton();
            }
            MainWindow.Instance?.RefreshPrimaryBoardSpeakerControls();
            MainWindow.Instance.ReloadSettingScreen();
        }

        private void SendLangInfo(Action onSuccess = null)
        {
            var mainLang = AppContext.Settings.RecordingSetting.Lang.GetSocketLang();
            // "non" is what the server receives as the target language when translation is
            // disabled.
            string subLang = "non";
            if (AppContext.Settings.RecordingSetting.IsTranslationEnable)
            {
                subLang = AppContext.Settings.RecordingSetting.TranslationLang.GetSocketLang();
            }

            UserLanguageUpdateQueue.Enqueue(
                MainWindow.Instance.ApiContext,
                AppContext.User.UserCode,
                mainLang,
                subLang,
                (Models.Result<Models.UpdateUserLanguage> httpResponse) =>
                {
                    // An accepted update runs onSuccess, and a failure shows a popup; both are
                    // posted to the application dispatcher so they run on the UI thread whatever
                    // thread the callback runs on. A server message is shown only when it is one
                    // of the known ResponseMessages; otherwise the generic message is shown.
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        Application.Current?.Dispatcher?.BeginInvoke(new Action(() => onSuccess?.Invoke()));
                    }
                    else
                    {
                        Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                        {
                            ClsLog.Error(httpResponse.StatusCode);
                            string errorMessage = MessageDefault.CommonMessage;
                            if (MessageDefault.ResponseMessages.Contains(httpResponse.Message))
                            {
                                errorMessage = httpResponse.Message;
                            }
                            PopupHelper.ShowMessage(errorMessage);
                        }));
                    }
                }
                
            );

        }

        private void OnClosed(object sender, EventArgs e)
        {
            Dispose();
            UnsubscribeRecordingSettingChanges();
            UnsubscribeAudioDeviceSettingsChanges();

            // Null checks cover a dialog closed without ShowSetting, where Init never created the
            // handlers.
            if (_selMicHandler != null)
                MicSelection.SelectionChanged -= _selMicHandler;

            if (_selSystemHandler != null)
                SystemOutSelection.SelectionChanged -= _selSystemHandler;

            if (_selRecognitionModelHandler != null)
                RecognitionModel.SelectionChanged -= _selRecognitionModelHandler;
        }

        /// <summary>
        /// Reading FriendlyName goes to the device's property store and can throw, so failures and
        /// blank names become UnknownDeviceName.
        /// </summary>
        private string GetSafeFriendlyName(MMDevice device)
        {
            if (device == null)
                return UnknownDeviceName;

            try
            {
                var name = device.FriendlyName;
                return string.IsNullOrWhiteSpace(name) ? UnknownDeviceName : name;
            }
            catch (Exception ex)
            {
                ClsLog.Warn(ex.ToString());
                return UnknownDeviceName;
            }
        }

        private MMDevice TryGetDefaultEndpoint(DataFlow flow, Role role)
        {
            try
            {
                // GetDefaultAudioEndpoint throws when no default endpoint exists for the flow;
                // that case is logged and returned as null so callers can fall back to the None
                // sentinel.
                return App.DeviceEnumerator.GetDefaultAudioEndpoint(flow, role);
            }
            catch (Exception ex)
            {
                ClsLog.Warn(ex.ToString());
                return null;
            }
        }

        private void ApplyRecognitionModelFlagsByEndpoint(string endpointId)
        {
            // A null or blank id is stored as DefaultModelEndpoint. Any id other than "0" or "1"
            // sets IsUseMyEngine and copies the id into MyEngineEndpointId. Example: "5" stores
            // true and "5", while "0" and "1" store false and "0".
            endpointId = (endpointId ?? "").Trim();
            if (endpointId == "") endpointId = DefaultModelEndpoint;

            AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId = endpointId;

            if (endpointId == "1")
                AppContext.Settings.RecordingSetting.IsAutoLangDetect = false;

            bool isClova = (endpointId != DefaultModelEndpoint && endpointId != "1");
            AppContext.Settings.RecordingSetting.IsUseMyEngine = isClova;
            AppContext.Settings.RecordingSetting.MyEngineEndpointId = isClova ? endpointId : DefaultModelEndpoint;
        }

        

        private void ApplyRecognitionModelUiByEndpoint(string endpointId)
        {
            // Endpoint "1" hides the auto-detect and diarization rows and unchecks auto-detect.
            // Other endpoints show diarization and show auto-detect only while translation is
            // enabled. SeparateGrid is visible either way.
            if (IsGoogleEndpoint(endpointId))
            {
                AutoLangDetect.IsChecked = false;
                SeparateGrid.Visibility = Visibility.Visible;
                AutoLangDetectLayout.Visibility = Visibility.Collapsed;

                DiarizationGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                SeparateGrid.Visibility = Visibility.Visible;
                DiarizationGrid.Visibility = Visibility.Visible;

                if (AppContext.Settings.RecordingSetting.IsTranslationEnable)
                    AutoLangDetectLayout.Visibility = Visibility.Visible;
                else
                    AutoLangDetectLayout.Visibility = Visibility.Collapsed;
            }
            Diarization.IsChecked = AppContext.Settings.RecordingSetting.IsDiarization;
        }
        private bool IsGoogleEndpoint(string endpointId)
        {
            // Null and whitespace are normalized so only a trimmed "1" counts.
            endpointId = (endpointId ?? "").Trim();
            return endpointId == "1";
        }

        private bool IsKnownSpeechEndpointId(string endpointId)
        {
            if (string.IsNullOrWhiteSpace(endpointId))
                return false;

            foreach (var item in RecognitionModel.Items)
            {
                // Reflection reads each item's endpoint property. Items without it are skipped,
                // and values must match exactly: " 2" on an item does not match "2".
                var p = item.GetType().GetProperty(ConfigKeyRecognitionModelEndpoint);
                var id = p?.GetValue(item)?.ToString();
                if (id == endpointId)
                    return true;
            }
            return false;
        }

        private string GetSelectedSpeechEndpointIdSafe()
        {
            // Uses SelectedValue through SelectedValuePath when it yields a non-blank string, and
            // otherwise looks the id up on the selected item.
            if (RecognitionModel.SelectedValue is string sv && !string.IsNullOrWhiteSpace(sv))
                return sv.Trim();

            return ExtractSpeechEndpointId(RecognitionModel.SelectedItem);
        }

        private string ExtractSpeechEndpointId(object model)
        {
            if (model == null) return "";

            if (model is string s) return (s ?? "").Trim();

            try
            {
                var t = model.GetType();

                // The names are tried in order and the first non-empty value wins. Example: an
                // item with only Id "3" yields "3". Reflection errors are swallowed and give "".
                var candidateNames = new[]
                {
                    ConfigKeyRecognitionModelEndpoint,  // UI에서 활성 중인 기준 키
                    "SpeechEndpointId",
                    "EndpointId",
                    "endpoint_id",
                    "Id"
                };

                foreach (var name in candidateNames)
                {
                    var p = t.GetProperty(name);
                    if (p != null)
                    {
                        var v = p.GetValue(model)?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
            }
            catch { }

            return "";
        }

        private void WindowDragHandle(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the drag starts only while it is
            // pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}

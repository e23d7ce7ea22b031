/*
 * Loads the stored recording, translation, engine, AI-assist and proxy values into this page's
 * controls, and writes them back when the user edits them. Every change handler waits for
 * initCompleted. List and proxy refreshes also raise isRefreshingTranslationLanguages,
 * isRefreshingProxySettings or _isLoading, so filling controls from code does not save them again.
 * The mode flags (IsMixerModeActive, IsReceptionModeActive, IsAiAssistantAvailable) decide which
 * navigation items and rows are visible. RefreshApplicationMode applies them again and moves the
 * selection when it no longer fits. Proxy edits go through ProxyManager: deferred while typing,
 * immediate before a connection test, and always followed by applying session credentials. The
 * quota labels subtract the used counts from InitUsageData from the configured limits.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System;
using System.Net.NetworkInformation;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Audio.Recognition;
using ZalreLia.Models;
using ZalreLia.Controls;
using ZalreLia.Contanst;
using ZalreLia.UI.Shared;
using static ZalreLia.Models.LoginModel;
using ZalreLia.Services.AI;
using ZalreLia.Network.Proxy;
using ZalreLia.Services.Settings;
using ZalreLia.Services.Updates;
using ZalreLia.Services.Usage;
using Wpf.Ui.Controls;


namespace ZalreLia
{
    /// <summary>
    /// UserControlSetting.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControlSetting : UserControl
    {
        /// <summary>
        /// Called when the application mode changes. Visibility is updated first, so the resolve
        /// calls below see the new mode. A selected section that resolves to a different one is
        /// replaced by the resolved section. Without a selected section only the category is
        /// checked.
        /// </summary>
        internal void RefreshApplicationMode()
        {
            UpdateSectionNavigationForCurrentMode();

            if (selectedSettingsSection.HasValue)
            {
                var resolvedSection = ResolveSettingsSectionForCurrentMode(selectedSettingsSection.Value);
                if (resolvedSection != selectedSettingsSection.Value)
                {
                    ShowSettingsSection(resolvedSection);
                }
            }
            else
            {
                // A category that no longer fits the mode always lands on Account, not on the
                // resolved category itself.
                var resolvedCategory = ResolveSettingsCategoryForCurrentMode(selectedSettingsCategory);
                if (resolvedCategory != selectedSettingsCategory)
                {
                    ShowSettingsSection(ZalreLia.Contanst.SettingsSectionKey.Account);
                }
            }
        }

        private void UpdateSectionNavigationForCurrentMode()
        {
            // Guards calls made before the named XAML elements exist; NavigationVoiceRecognition
            // stands in for the rest.
            if (NavigationVoiceRecognition == null) return;

            UpdateColorCodingAvailability();
            UpdateReceptionDesignSelection();

            // Reception mode hides the voice-recognition item. Subtitle board and text settings
            // stay visible in every mode.
            NavigationVoiceRecognition.Visibility = IsReceptionModeActive ? Visibility.Collapsed : Visibility.Visible;
            NavigationSubtitleBoard.Visibility = Visibility.Visible;
            NavigationTextSettings.Visibility = Visibility.Visible;
            // The AI item is hidden only in mixer mode without AI assistant. Outside mixer mode it
            // stays visible even without AI, while AiFeaturesPanel below follows availability
            // alone.
            NavigationAiAssistant.Visibility = IsMixerModeActive && !IsAiAssistantAvailable ? Visibility.Collapsed : Visibility.Visible;
            UpdateModeSpecificSettingsVisibility();

            AiFeaturesPanel.Visibility = IsAiAssistantAvailable ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateModeSpecificSettingsVisibility()
        {
            if (CommonAudioDeviceSettingsCard == null)
                return;

            // Mixer mode swaps the common audio, translated-speech, speech-synthesis and
            // audio-event rows for the meeting-name row.
            var isMixerMode = IsMixerModeActive;
            var commonSettingVisibility = isMixerMode
                ? Visibility.Collapsed
                : Visibility.Visible;

            CommonAudioDeviceSettingsCard.Visibility = commonSettingVisibility;
            // The row height of the parent grid is set to 44 or 0 along with the visibility, so a
            // hidden meeting-name row leaves no gap. This cast needs the row to sit directly in a
            // Grid with at least three row definitions.
            MeetingNameSettingsRow.Visibility = isMixerMode
                ? Visibility.Visible
                : Visibility.Collapsed;
            ((Grid)MeetingNameSettingsRow.Parent).RowDefinitions[2].Height = new GridLength(isMixerMode ? 44 : 0);
            TranslatedSpeechSettingsRow.Visibility = commonSettingVisibility;
            SpeechSynthesisSettingsSection.Visibility = commonSettingVisibility;
            AudioEventSettingsRow.Visibility = commonSettingVisibility;
            // Diarization needs non-mixer mode and an endpoint other than "1". With nothing
            // selected the id is "", which counts as not "1".
            DiarizationGrid.Visibility = !isMixerMode && GetSelectedSpeechEndpointIdSafe() != "1"
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Automatic language detection additionally requires translation to be enabled in the
            // stored settings.
            AutoLangDetectLayout.Visibility = !isMixerMode
                && GetSelectedSpeechEndpointIdSafe() != "1"
                && AppContext.Settings.RecordingSetting.IsTranslationEnable
                ? Visibility.Visible
                : Visibility.Collapsed;
            // In mixer mode the translation options are shown even while translation is disabled.
            TranslateOptionLayout.Visibility = isMixerMode || AppContext.Settings.RecordingSetting.IsTranslationEnable
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Lets other windows jump to a section through the same path the page uses internally.
        /// </summary>
        internal void ShowSettingsSectionFromExternal(ZalreLia.Contanst.SettingsSectionKey section)
        {
            ShowSettingsSection(section);
        }

        private NavigationViewItem? GetSectionNavigationItem(ZalreLia.Contanst.SettingsSectionKey section)
        {
            // Keywords shares the Background item, so both keys highlight the same entry. An
            // unmapped key gives null, which ActivateSectionNavigationItem ignores.
            return section switch
            {
                ZalreLia.Contanst.SettingsSectionKey.Account => NavigationAccount,
                ZalreLia.Contanst.SettingsSectionKey.VoiceRecognition => NavigationVoiceRecognition,
                ZalreLia.Contanst.SettingsSectionKey.AiAssistant => NavigationAiAssistant,
                ZalreLia.Contanst.SettingsSectionKey.SubtitleBoard => NavigationSubtitleBoard,
                ZalreLia.Contanst.SettingsSectionKey.Background => NavigationBackground,
                ZalreLia.Contanst.SettingsSectionKey.Keywords => NavigationBackground,
                ZalreLia.Contanst.SettingsSectionKey.TextSettings => NavigationTextSettings,
                ZalreLia.Contanst.SettingsSectionKey.Network => NavigationNetwork,
                _ => null
            };
        }

        /// <summary>
        /// Every other item is deactivated before the chosen one is activated, so at most one item
        /// appears active. A null item leaves the current highlight as it is.
        /// </summary>
        private void ActivateSectionNavigationItem(NavigationViewItem? selectedItem)
        {
            if (selectedItem == null) return;

            // This array must list every navigation item; an item left out would keep its previous
            // active state.
            var navigationItems = new[]
            {
                NavigationAccount,
                NavigationVoiceRecognition,
                NavigationAiAssistant,
                NavigationSubtitleBoard,
                NavigationBackground,
                NavigationTextSettings,
                NavigationNetwork
            };

            foreach (var item in navigationItems)
            {
                if (item != selectedItem)
                {
                    item.Deactivate(SectionNavigation);
                }
            }

            selectedItem.Activate(SectionNavigation);
        }

        /// <summary>
        /// Proxy fields are saved first, then a new connection-test coordinator is built and
        /// started. It gets delegates, not values, so it reads the current user each time it calls
        /// them. With no user they fall back to Full, empty strings and false. The last delegate
        /// reports a user only for a non-blank user code.
        /// </summary>
        private async void CheckConnectionClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // プロキシ設定を先に保存(CheckServerVersion 内部でも UseProxyInBrowserHandler() が呼ばれるため,保存を省くと「プロキシ設定は変更されていません」になる)
                if (initCompleted)
                {
                    SaveProxySetting();
                }
                // The previous runner is disposed before it is replaced, so only one coordinator
                // from this page is alive at a time.
                connectionTestRunner?.Dispose();
                connectionTestRunner = new ConnectionTestDialogCoordinator(
                    mainWindow,
                    mainWindow.RootContentDialogHost,
                    () => new ZalreLia.Models.ApiContext(AppContext.User?.Version ?? ZalreLia.Enumes.SchemaVersionEnum.Full),
                    () => AppContext.User?.GroupCode ?? string.Empty,
                    () => AppContext.User?.UserCode ?? string.Empty,
                    () => AppContext.User?.Version ?? ZalreLia.Enumes.SchemaVersionEnum.Full,
                    () => AppContext.User?.isUseWSHttps ?? false,
                    () => !string.IsNullOrWhiteSpace(AppContext.User?.UserCode),
                    null);
                await connectionTestRunner.StartAsync();
            }
            catch (Exception exception)
            {
                // As an async void handler, this catch is the only place where a failure of the
                // test is observed; it is logged and not shown.
                ClsLog.Error(exception);
            }
        }

        /// <summary>
        /// proxySettingsLoaded is cleared first and set only after every field is filled. Until
        /// then SaveProxySetting cannot write partly loaded values back. If RecordingSetting is
        /// missing, the flag stays false and proxy saving stays blocked.
        /// </summary>
        private void RefreshProxySettingsFromAppContext()
        {
            proxySettingsLoaded = false;

            var settings = AppContext.Settings?.RecordingSetting;
            if (settings == null)
            {
                return;
            }

            // While this flag is set, the TextChanged and Click handlers raised by the assignments
            // below return without saving. The finally block resets it even if an assignment
            // throws.
            isRefreshingProxySettings = true;
            try
            {
                Host.Text = settings.ProxyHost ?? string.Empty;
                Port.Text = settings.ProxyPort ?? string.Empty;
                User.Text = settings.ProxyUser ?? string.Empty;
                Password.Text = settings.ProxyPassword ?? string.Empty;
                UseDefaultCredentialsForManualProxy.IsChecked = settings.IsUseDefaultCredentialsForManualProxy;
                ProxyEnable.IsChecked = settings.IsProxyEnable;
                UpdateManualProxyInputState();
                proxySettingsLoaded = true;
            }
            finally
            {
                isRefreshingProxySettings = false;
            }

            // The warning works from the settings object, after the refresh flag is cleared, so
            // nothing it triggers is suppressed.
            ProxyPasswordDecryptionWarning.ShowIfNeeded(settings);
        }

        /// <summary>
        /// Host, port and the default-credentials box follow the proxy toggle. User and password
        /// are editable only with the proxy on and default credentials off. Example: proxy on with
        /// default credentials on enables host and port and disables user and password.
        /// </summary>
        private void UpdateManualProxyInputState()
        {
            bool isProxyEnabled = ProxyEnable.IsChecked == true;
            bool useDefaultCredentials = UseDefaultCredentialsForManualProxy.IsChecked == true;

            Host.IsEnabled = isProxyEnabled;
            Port.IsEnabled = isProxyEnabled;
            UseDefaultCredentialsForManualProxy.IsEnabled = isProxyEnabled;

            bool canEditManualCredentials = isProxyEnabled && !useDefaultCredentials;
            User.IsEnabled = canEditManualCredentials;
            Password.IsEnabled = canEditManualCredentials;
        }

        /// <summary>
        /// Hands the current control values to ProxyManager for the running session.
        /// SaveProxySetting calls it after every save, so the session follows what was just stored.
        /// </summary>
        private void ApplyManualProxySessionAuth()
        {
            ProxyManager.ApplyManualProxySessionCredentials(
                ProxyEnable.IsChecked == true,
                UseDefaultCredentialsForManualProxy.IsChecked == true,
                User.Text,
                Password.Text);
        }

        /// <summary>
        /// プロキシのホストの値が変わったら設定を保存する(テキスト入力のデバウンス経由)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HostChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            SaveProxySettingOnChange();
        }
        private void PortChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            SaveProxySettingOnChange();
        }

        private void UserChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // A non-blank user name while default credentials are ticked unticks them. The state
            // update that follows then enables the user and password boxes.
            if (UseDefaultCredentialsForManualProxy.IsChecked == true && !string.IsNullOrWhiteSpace(User.Text))
            {
                UseDefaultCredentialsForManualProxy.IsChecked = false;
            }
            UpdateManualProxyInputState();
            SaveProxySettingOnChange();
        }

        private void PasswordChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            SaveProxySettingOnChange();
        }

        private void UseDefaultCredentialsForManualProxyClick(object sender, RoutedEventArgs e)
        {
            UpdateManualProxyInputState();
            SaveProxySettingOnChange();
        }

        private void ProxyEnableClick(object sender, RoutedEventArgs e)
        {
            UpdateManualProxyInputState();
            SaveProxySettingOnChange();
        }
        /// <summary>
        /// Save path for edit events. It does nothing before init, during a refresh, or without
        /// recording settings. Otherwise it asks for a deferred save, so each keystroke does not
        /// trigger an immediate SaveSettings.
        /// </summary>
        private void SaveProxySettingOnChange()
        {
            if (!initCompleted || isRefreshingProxySettings || AppContext.Settings?.RecordingSetting == null)
            {
                return;
            }

            SaveProxySetting(deferSave: true);
        }
        /// <summary>
        /// Writes the control values into RecordingSetting through ProxyManager, persists them
        /// deferred or at once, then applies session credentials. It also refuses to run until the
        /// fields have been loaded from settings, which the change path does not check.
        /// </summary>
        private void SaveProxySetting(bool deferSave = false)
        {
            if (!initCompleted || !proxySettingsLoaded || isRefreshingProxySettings)
            {
                return;
            }

            // Checkbox states are passed as plain bools, so an indeterminate or null IsChecked
            // counts as false.
            ProxyManager.UpdateManualProxySettings(
                AppContext.Settings.RecordingSetting,
                ProxyEnable.IsChecked == true,
                Host.Text,
                Port.Text,
                User.Text,
                Password.Text,
                UseDefaultCredentialsForManualProxy.IsChecked == true);
            if (deferSave)
            {
                AppContext.RequestSaveSettings();
            }
            else
            {
                AppContext.SaveSettings();
            }
            ApplyManualProxySessionAuth();
        }


        /// <summary>
        /// 言語リストから選択リストを作成
        /// </summary>
        private void LanguageOptionInit()
        {
            // Items are added in LangEnumes order, so an item's index equals its enum value. Both
            // RecordingSetting.Lang and the (LangEnumes)LangSelection.SelectedIndex cast depend on
            // that.
            LangSelection.Items.Clear();
            foreach (LangEnumes e in Enum.GetValues(typeof(LangEnumes)))
            {
                string resourceKey = EnumEx.GetSocketLang(e);
                // The socket language code is capitalized to form the resource key, for example
                // "abc" becomes "Abc". An empty code would make the resourceKey[0] access throw.
                resourceKey = char.ToUpper(resourceKey[0]) + resourceKey.Substring(1);

                LangSelection.Items.Add(Properties.Resources.ResourceManager.GetString(resourceKey));
            }
            LangSelection.SelectedIndex = AppContext.Settings.RecordingSetting.Lang;
            // pastLangIndex records the selection the page started with.
            pastLangIndex = LangSelection.SelectedIndex;
        }

        /// <summary>
        /// 翻訳言語リストから選択リストを作成
        /// </summary>
        private void TranslateLanguageOptionInit()
        {
            // The translation list is built from LangSelection.SelectedIndex, so this must run
            // after LanguageOptionInit.
            RefreshTranslationLanguageOptions(
                AppContext.Settings.RecordingSetting.IsTranslationEnable,
                (LangEnumes)AppContext.Settings.RecordingSetting.TranslationLang);
            pastTranslationLangIndex = TranslateLangSelection.SelectedIndex;

            // A null selected language means translation is off, and both option rows collapse.
            // With endpoint "1" auto-detect is Hidden rather than Collapsed, so it keeps its
            // space.
            if (TranslationLanguageComboBoxHelper.GetSelectedLanguage(TranslateLangSelection) != null)
            {
                //言語選択
                TranslateOptionLayout.Visibility = System.Windows.Visibility.Visible;
                var isOpenAIWhisperV3 = AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId == "1";
                AutoLangDetectLayout.Visibility =
                    isOpenAIWhisperV3 ?
                    System.Windows.Visibility.Hidden :
                    System.Windows.Visibility.Visible;
            }
            else
            {
                //言語選択
                TranslateOptionLayout.Visibility = System.Windows.Visibility.Collapsed;
                AutoLangDetectLayout.Visibility = System.Windows.Visibility.Collapsed;
            }
            OnlyTranslate.IsChecked = AppContext.Settings.RecordingSetting.IsOnlyTranslate;
            SpeakTranslatedText.IsChecked = AppContext.Settings.RecordingSetting.IsSpeakTranslatedText;
            AutoLangDetect.IsChecked = AppContext.Settings.RecordingSetting.IsAutoLangDetect;
            // Runs last and overrides the visibility set above with the mode-aware rules.
            UpdateModeSpecificSettingsVisibility();
            ChangeEmojiTrigger();
        }

        /// <summary>
        /// ChatGPT情報
        /// </summary>
        private void ChatGPTInit()
        {
            ChatGPTSummarize.IsChecked = AppContext.Settings.RecordingSetting.IsChatGPTSummarize;
            ChatGPTShowOnlyOnExtractionBoard.IsChecked = AppContext.Settings.StreammingPanelProperties.IsChatGPTShowOnlyOnExtractionBoard;
            AutoCorrect.IsChecked = AppContext.Settings.RecordingSetting.IsAutoCorrect;
            AudioEventRecognitionToggle.IsChecked = AppContext.Settings.RecordingSetting.IsAudioEventRecognitionEnabled;
            UpdateAudioEventRecognitionAvailability();

            // The four configured limits are cast to long for the usage calculator; InitUsageData
            // returns the usage counts read back from it.
            MeasureRecognitionUsageTime muser = new MeasureRecognitionUsageTime((long)SeltaVia.YYAppSettingData.maxRecordingSec,
                                                                                (long)SeltaVia.YYAppSettingData.maxRecordingSecPerDay,
                                                                                (long)SeltaVia.YYAppSettingData.maxRecordingSecPerMonth,
                                                                                (long)SeltaVia.YYAppSettingData.maxRecordingSecDiarizationPerDay);

            var saveData = muser.InitUsageData();

            //AIアシスト
            if (saveData != null)
            {
                // Remaining count is the limit minus what was used. Example: a per-day limit of 20
                // with chatGPTDay 3 shows 17 for the day. Without usage data the full limits are
                // shown.
                double chatGPTCountDay = SeltaVia.YYAppSettingData.chatGPTCountPerDay - saveData.chatGPTDay;
                double chatGPTCountMonth = SeltaVia.YYAppSettingData.chatGPTCountPerMonth - saveData.chatGPTMonth;
                this.AIAssistantLabel.Text = string.Format(Properties.Resources.AIAssistantDays, chatGPTCountDay, chatGPTCountMonth);
            }
            else
            {
                double chatGPTCountDay = SeltaVia.YYAppSettingData.chatGPTCountPerDay;
                double chatGPTCountMonth = SeltaVia.YYAppSettingData.chatGPTCountPerMonth;
                this.AIAssistantLabel.Text = string.Format(Properties.Resources.AIAssistantDays, chatGPTCountDay, chatGPTCountMonth);
            }

            // Per-user flags pick the AI rows. The panel collapses only when the user has neither
            // ChatGPT nor auto-correct.
            ChatGPTGrid.Visibility = AppContext.User.isUseChatGPT ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            AutoCorrectGrid.Visibility = AppContext.User.isUseAutoCorrect ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            AISummaryGrid.Visibility = AppContext.User.isUseChatGPT ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            AiFeaturesPanel.Visibility = !AppContext.User.isUseChatGPT && !AppContext.User.isUseAutoCorrect ?
                Visibility.Collapsed : Visibility.Visible;
            UpdateDiarizationRemainingTimeText();
        }

        private void UpdateDiarizationRemainingTimeText()
        {
            // A daily diarization limit of 86,400 seconds (one full day) or more counts as
            // unlimited and hides the text. A limit of 3,600, for example, shows the primary
            // board's usage text, or "" when no MainWindow instance exists.
            if (SeltaVia.YYAppSettingData.maxRecordingSecDiarizationPerDay >= TimeSpan.FromDays(1).TotalSeconds)
            {
                DiarizationRemainingTimeText.Visibility = Visibility.Collapsed;
                return;
            }

            DiarizationRemainingTimeText.Visibility = Visibility.Visible;
            DiarizationRemainingTimeText.Text = MainWindow.Instance?.GetPrimaryBoardRecognitionUsageTimeText() ?? string.Empty;
        }

        /// <summary>
        /// エンジン情報
        /// </summary>
        private void ModelInit()
        {
            // SelectedValuePath makes SelectedValue hold each model's speech_endpoint_id string.
            // In mixer mode endpoint "1" is left out of the list.
            RecognitionModel.Items.Clear();
            RecognitionModel.SelectedValuePath = "speech_endpoint_id";

            if (AppContext.User?.Models != null)
            {
                foreach (var model in AppContext.User.Models)
                {
                    if (IsMixerModeActive && model.speech_endpoint_id == "1")
                    {
                        continue;
                    }
                    RecognitionModel.Items.Add(model);
                }
            }

            // 保存済みの speech_endpoint_id を優先して選択（OpenAI Whisper V3 の "1" を含む）
            var savedEndpointId = (AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId ?? "").Trim();
            // A blank or missing saved id is treated as "0".
            if (string.IsNullOrEmpty(savedEndpointId))
                savedEndpointId = DefaultModelEndpoint;

            // Selection order is: the saved id if it is listed, else "0", else the first item.
            // With an empty list nothing is selected and the id reads as "". Example: a saved "1"
            // in mixer mode is not listed, so "0" is chosen when present.
            if (IsKnownSpeechEndpointId(savedEndpointId))
            {
                RecognitionModel.SelectedValue = savedEndpointId;
            }
            else if (IsKnownSpeechEndpointId(DefaultModelEndpoint))
            {
                RecognitionModel.SelectedValue = DefaultModelEndpoint;
            }
            else if (RecognitionModel.Items.Count > 0)
            {
                RecognitionModel.SelectedIndex = 0;
            }

            // Endpoint flags are written into RecordingSetting only outside mixer mode. The UI
            // update after this runs in both modes.
            if (!IsMixerModeActive)
            {
                ApplyRecognitionModelFlagsByEndpoint(GetSelectedSpeechEndpointIdSafe());
            }

            ApplyModelUiByEndpoint(GetSelectedSpeechEndpointIdSafe());
        }

        private void RecognitionModel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;   // ← ロード中はスキップ

            // After init, an engine change is saved with the model update that mixer mode otherwise
            // skips; SaveSetting saves without it.
            if (initCompleted)
                SaveRecognitionSettings(updateMixerModel: true);
        }


        private string GetSelectedSpeechEndpointIdSafe()
        {
            // Returns "" instead of null when the box or its selection is missing, so comparisons
            // with "1" stay valid.
            return RecognitionModel?.SelectedValue?.ToString() ?? "";
        }

        /// <summary>
        /// Reads speech_endpoint_id through reflection on whatever object each item is. Items
        /// without that property never match, and a blank id is never known.
        /// </summary>
        private bool IsKnownSpeechEndpointId(string endpointId)
        {
            if (string.IsNullOrWhiteSpace(endpointId)) return false;

            foreach (var item in RecognitionModel.Items)
            {
                var prop = item.GetType().GetProperty("speech_endpoint_id");
                var itemId = prop?.GetValue(item)?.ToString();
                if (itemId == endpointId)
                    return true;
            }
            return false;
        }

        private void ApplyRecognitionModelFlagsByEndpoint(string endpointId)
        {
            ZalreLia.Services.Settings.RecognitionSettingsApplier.ApplyEndpointSelection(
                AppContext.Settings.RecordingSetting,
                endpointId);
        }

        /// <summary>
        /// 言語が切り替わったら以降の処理を無効化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LangChangeHandle(object sender, SelectionChangedEventArgs e)
        {
            // Ignored until init. The translation list is rebuilt for the new spoken language and
            // keeps the current choice. A null choice passes enabled false with the enum default,
            // so translation stays off.
            if (!initCompleted) return;

            var translationSelection = TranslationLanguageComboBoxHelper.GetSelectedLanguage(TranslateLangSelection);
            RefreshTranslationLanguageOptions(
                translationSelection != null,
                translationSelection.GetValueOrDefault());
            SaveSetting();
        }

        private void RefreshTranslationLanguageOptions(
            bool translationEnabled,
            LangEnumes selectedTranslationLanguage)
        {
            // The flag makes TranslateLangChangeHandle ignore the selection changes caused by
            // repopulating. finally clears it even if Populate throws.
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

        /// <summary>
        /// Like the other checkbox handlers below, it saves only after init, so setting IsChecked
        /// during loading writes nothing back.
        /// </summary>
        private void AutoLangDetectClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                SaveSetting();
            }
        }

        private void OnlyTranslateClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                SaveSetting();
            }
        }

        private void SpeakTranslatedTextClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                SaveSetting();
            }
        }

        private void TranslateLangChangeHandle(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made while the list is being repopulated are skipped, so they do
            // not save or change visibility.
            if (isRefreshingTranslationLanguages) return;

            if (initCompleted)
            {
                // Saving comes first, so the visibility below follows the IsTranslationEnable
                // value that SaveSetting just stored.
                SaveSetting();

                if (AppContext.Settings.RecordingSetting.IsTranslationEnable)
                {
                    TranslateOptionLayout.Visibility = System.Windows.Visibility.Visible;
                    // With endpoint "1" the auto-detect row is Hidden and keeps its space;
                    // UpdateModeSpecificSettingsVisibility below may still override it.
                    var isOpenAIWhisperV3 = AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId == "1";
                    AutoLangDetectLayout.Visibility =
                        isOpenAIWhisperV3 ?
                        System.Windows.Visibility.Hidden :
                        System.Windows.Visibility.Visible;
                }
                else
                {
                    AutoLangDetectLayout.Visibility = System.Windows.Visibility.Collapsed;
                    TranslateOptionLayout.Visibility = System.Windows.Visibility.Collapsed;
                    // Only when translation turns off is the primary board told to recheck
                    // translated-speech availability.
                    MainWindow.Instance?.RefreshPrimaryBoardTranslationSpeechAvailability();
                }
                UpdateModeSpecificSettingsVisibility();
                //絵文字トリガー処理
                ChangeEmojiTrigger();
            }
        }

        private void ChatGPTSummarizeClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                SaveSetting();
            }
        }

        private void ChatGPTShowOnlyOnExtractionBoardClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                SaveSetting();
            }
        }

        private void HideEditingWindowModeClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                SaveSetting();
            }
        }

        private void ClickDisableEditColor(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                SaveSetting();
            }
        }

        private void AutoCorrectClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                SaveSetting();
            }
        }

        private void AudioEventRecognitionToggleClick(object sender, RoutedEventArgs e)
        {
            // The model is loaded only when the toggle goes on outside battery-save mode. The &&
            // order means EnsureModelLoaded runs last. A failed load shows an error dialog, but
            // the setting is still saved below.
            if (AudioEventRecognitionToggle.IsChecked == true &&
                !AppContext.Settings.RecordingSetting.IsBatterySaveMode &&
                !AudioEventRecognitionService.Instance.EnsureModelLoaded())
            {
                AppDialogService.ShowErrorAsync(
                    "YAMNet LiteRT could not be initialized.\n" +
                    "Audio event classification is unavailable. Speech recognition continues with WebRTC VAD.\n" +
                    "Check yamnet.tflite in Audio\\Recognition\\Models and the matching LiteRT runtime.",
                    mainWindow,
                    "Audio event recognition");
            }

            if (initCompleted)
            {
                SaveSetting();
            }
        }

        private void ClickDiarization(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                SaveSetting();
            }
        }

        /// <summary>
        /// 独自の音声認識エンジンの追加
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void MyEngineRegistClick(object sender, RoutedEventArgs e)
        {
            // Checks network availability and a session token before opening the registration
            // dialog. Without a token the timeout alert is shown instead.
            try
            {
                //ネットワーク未接続の場合はメッセージを出して終了
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }

                if (!TokenEx.HasSessionToken())
                {
                    mainWindow.OpenAlertTimeout();
                    return;
                }

                CRegistMyEngine registMyEngine = new CRegistMyEngine(mainWindow.RootContentDialogHost, mainWindow);
                if (await registMyEngine.ShowSettingAsync() == ContentDialogResult.Primary)
                {
                    // The user's models were replaced: the list is refilled without saving, as on load.
                    bool previousLoading = _isLoading;
                    _isLoading = true;
                    try { ModelInit(); }
                    finally { _isLoading = previousLoading; }
                }
            }
            catch (Exception ex)
            {
                // As an async void handler, errors from the dialog end here and are only logged.
                ClsLog.Error(ex);
            }
        }


        //プロンプト編集ボタンクリック
        private void EditPromptClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The prompt is reloaded from AppConfig.PromptPath on each click. The snackbar
                // appears only when the dialog was confirmed and SavePrompt reported success.
                promptSetting = ChatGPTManage.LoadPrompt(ZalreLia.Contanst.AppConfig.PromptPath);
                CEditPrompt cEditPrompt = new CEditPrompt(mainWindow, true);
                promptSetting = cEditPrompt.ShowSetting(promptSetting!);
                if (cEditPrompt.IsConfirmed
                    && ChatGPTManage.SavePrompt(ZalreLia.Contanst.AppConfig.PromptPath, promptSetting!))
                {
                    AppSnackbarService.Show(Properties.Resources.PromptSaved,
                                            mainWindow,
                                            ControlAppearance.Light);
                }
                cEditPrompt = null;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }


        /// <summary>
        /// Every non-engine setting change funnels through here into SaveRecognitionSettings
        /// without the mixer model update, which only engine changes request.
        /// </summary>
        private void SaveSetting()
        {
            SaveRecognitionSettings();
        }

    }
}

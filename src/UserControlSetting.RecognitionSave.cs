/*
 * Code-behind for the settings panel: it turns the current control values into stored recognition,
 * device and proxy settings, saves them, and then tells the main window which part of the speech
 * setup to rebuild. A language change is first sent to the server, and the speech runtime is
 * updated only after the server accepts it. The hyperlink handler opens the terms or policy page,
 * or copies the bundled licence files to a per-user folder and opens the copy. A meter shows
 * system output level while the audio section is visible, polled by a lazily created timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ZalreLia.Audio.Capture;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Network.Proxy;
using ZalreLia.Services.Settings;
using ZalreLia.UI.Shared;

namespace ZalreLia
{
    public partial class UserControlSetting
    {
        private DateTime lastDataTimestamp = DateTime.MinValue;
        private Task watchdogTask = Task.CompletedTask;
        /// <summary>
        /// Initial and maximum count of one, so at most one caller holds the gate at a time.
        /// </summary>
        private readonly SemaphoreSlim _audioLifecycleGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keyed weakly, so an entry lives only as long as its WaveInEvent and does not keep that
        /// capture object alive.
        /// </summary>
        private readonly ConditionalWeakTable<WaveInEvent, WaveInDisposalState> waveInDisposalStates = new ConditionalWeakTable<WaveInEvent, WaveInDisposalState>();
        private readonly Stopwatch _vuStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// -1 matches no valid SelectedIndex, so a comparison against it reports a language change
        /// until a real index has been stored.
        /// </summary>
        private int pastLangIndex = -1;
        private int pastTranslationLangIndex = -1;
        /// <summary>
        /// Created with no device; the device id is supplied later through Start when the preview
        /// is needed.
        /// </summary>
        private AudioEndpointLevelPreview systemOutputLevelPreview = new AudioEndpointLevelPreview(null, default(TimeSpan?));
        private Task audioOptionsInitializationTask = Task.CompletedTask;

        public UserControlSetting(MainWindow mainWindow)
        {
            // Must run before any named element such as version or WhatsNewButton is touched,
            // since those fields are assigned here.
            InitializeComponent();
            this.mainWindow = mainWindow;
            version.Text = AppConfig.GetVersionStr();
            WhatsNewButton.Content = WhatsNewText.Open;
            InitializeSettingsCategories();
        }

        private void SaveRecognitionSettings(bool updateMixerModel = false)
        {
            // Saving is skipped until loading and proxy loading have both finished, so control
            // events raised while settings are being filled in cannot write half-loaded values
            // back.
            if (!initCompleted || !proxySettingsLoaded)
                return;

            if (NetworkInterface.GetIsNetworkAvailable() == false)
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            // Compares the combo indices with those recorded by the previous save, and the stored
            // auto-detect flag with the checkbox, to decide whether the server must be told about
            // new languages.
            bool mainAndTranslateLangChange = pastLangIndex != LangSelection.SelectedIndex || pastTranslationLangIndex != TranslateLangSelection.SelectedIndex || AppContext.Settings.RecordingSetting.IsAutoLangDetect != AutoLangDetect.IsChecked!.Value;
            // True whenever languages changed; otherwise true only if the translate-only toggle
            // differs from the stored value, since that also changes which text the history view
            // must show.
            bool translateLangChange;
            if (mainAndTranslateLangChange)
                translateLangChange = true;
            else
                translateLangChange = AppContext.Settings.RecordingSetting.IsOnlyTranslate != OnlyTranslate.IsChecked!.Value;

            // Recorded before Apply so the next save compares against this choice, even if sending
            // it to the server later fails.
            pastLangIndex = LangSelection.SelectedIndex;
            pastTranslationLangIndex = TranslateLangSelection.SelectedIndex;

            // Separation is passed through unchanged, so this save never alters it.
            var previousSeparation = AppContext.Settings.RecordingSetting.Separation;
            // In mixer mode without updateMixerModel the stored endpoint is kept, so ordinary
            // saves do not switch the model. Auto-detect is forced off for endpoint "1" whatever
            // the checkbox says, and the edit-colour flag is stored as the inverse of its
            // checkbox.
            var change = RecognitionSettingsApplier.Apply(
                    AppContext.Settings,
                    new RecognitionSettingsInput
                    {
                        PreserveMixerExcludedSettings = IsMixerModeActive,
                        MicrophoneId = micId,
                        SystemOutputId = systemOutId,
                        LanguageIndex = LangSelection.SelectedIndex,
                    TranslationLanguageIndex = TranslationLanguageComboBoxHelper.GetLegacySelectionIndex(TranslateLangSelection),
                    SelectedEndpointId = IsMixerModeActive && !updateMixerModel
                        ? AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId
                        : GetSelectedSpeechEndpointIdSafe(),
                    Separation = previousSeparation,
                        IsOnlyTranslate = OnlyTranslate.IsChecked.GetValueOrDefault(),
                        IsSpeakTranslatedText = SpeakTranslatedText.IsChecked.GetValueOrDefault(),
                        IsAutoLanguageDetect = GetSelectedSpeechEndpointIdSafe() != "1"
                            && AutoLangDetect.IsChecked.GetValueOrDefault(),
                        IsChatGptSummarize = ChatGPTSummarize.IsChecked.GetValueOrDefault(),
                        IsChatGptExtractionOnly = ChatGPTShowOnlyOnExtractionBoard.IsChecked.GetValueOrDefault(),
                        IsHideEditingWindowMode = HideEditingWindowMode.IsChecked.GetValueOrDefault(),
                        IsDisableEditColor = !DisableEditColor.IsChecked.GetValueOrDefault(),
                        IsAutoCorrect = AutoCorrect.IsChecked.GetValueOrDefault(),
                        IsDiarization = Diarization.IsChecked.GetValueOrDefault(),
                        IsVoicePrintScoreTestMode = false,
                        VoicePrintMatchThresholdPercent = 55,
                        IsAudioEventRecognitionEnabled = AudioEventRecognitionToggle.IsChecked.GetValueOrDefault(),
                        IsAudioDeviceAutoFollowOs = AudioDeviceAutoFollowOS.IsChecked.GetValueOrDefault()
                    });
            bool micChange = change.MicrophoneChanged;
            bool modelChange = change.ModelChanged;
            bool diarizationChange = change.DiarizationChanged;
            bool separationChange = change.SeparationChanged;

            if (change.ModelChanged)
            {
                // Reads the endpoint back from settings after Apply, so the visible options follow
                // what was actually stored.
                ApplyModelUiByEndpoint(AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId);
            }

            // Defaults to the stored names, so the device line below still shows the current
            // devices when nothing changed.
            string micName = AppContext.Settings.RecordingSetting.MicName;
            string systemOutName = AppContext.Settings.RecordingSetting.SystemOutName;

            if (micChange)
            {
                //---------------  Device Name -----
                //Mic
                MMDeviceCollection deviceCollection = App.DeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                // The literal "null" id means no device was chosen: the name becomes the "none"
                // text and capture from that side is disabled.
                if (micId == "null")
                {
                    micName = Properties.Resources.None;
                    AppContext.Settings.RecordingSetting.IsMicEnable = false;
                }
                else
                {
                    var device = deviceCollection.FirstOrDefault(x => x.ID == micId);
                    // If the chosen id is no longer among the active endpoints, the previous name
                    // and enable flag are kept.
                    if (device != null)
                    {
                        micName = device.FriendlyName;
                        AppContext.Settings.RecordingSetting.IsMicEnable = true;
                    }
                }

                AppContext.Settings.RecordingSetting.MicName = micName;

                //Sys
                MMDeviceCollection deviceCollectionSys = App.DeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                if (systemOutId == "null")
                {
                    systemOutName = Properties.Resources.None;
                    AppContext.Settings.RecordingSetting.IsSystemOutEnable = false;
                }
                else
                {
                    var deviceSys = deviceCollectionSys.FirstOrDefault(x => x.ID == systemOutId);
                    if (deviceSys != null)
                    {
                        systemOutName = deviceSys.FriendlyName;
                        AppContext.Settings.RecordingSetting.IsSystemOutEnable = true;
                    }
                }
                AppContext.Settings.RecordingSetting.SystemOutName = systemOutName;
            }

            string deviceInfo = string.Format(Properties.Resources.DeviceInfo, micName, systemOutName);
            MainWindow.Instance?.SetPrimaryBoardAudioInformation(deviceInfo);
            // The proxy values go into the recording settings before SaveSettings, so they are
            // written to disk in the same save.
            ProxyManager.UpdateManualProxySettings(
                AppContext.Settings.RecordingSetting,
                ProxyEnable.IsChecked.GetValueOrDefault(),
                Host.Text,
                Port.Text,
                User.Text,
                Password.Text,
                UseDefaultCredentialsForManualProxy.IsChecked.GetValueOrDefault());
            ApplyManualProxySessionAuth();
            AppContext.SaveSettings();
            // Only the first matching branch runs, so a model change, which also refreshes the
            // language button, covers any mic, diarization or language change made in the same
            // save. Language or separation changes alone trigger a general reapply.
            Action? initSpeechRuntime = () =>
            {
                if (modelChange)
                {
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
                else if (separationChange || mainAndTranslateLangChange)
                {
                    MainWindow.Instance?.ApplyPrimarySpeechConfiguration(SpeechConfigurationChange.General);
                }
            };

            // With a language change the runtime is reconfigured only in the server's success
            // callback; on failure an error box is shown and the runtime keeps its old
            // configuration.
            if (mainAndTranslateLangChange)
                SendLangInfo(initSpeechRuntime);
            else
                initSpeechRuntime();

            // This refresh does not wait for the server's answer, so the button shows the new
            // choice even if the send later fails.
            if (mainAndTranslateLangChange)
                MainWindow.Instance?.RefreshPrimaryBoardLanguageButton();

            MainWindow.Instance?.RefreshPrimaryBoardSpeakerControls();

            // Only a visible history view is refreshed; a hidden one is left alone.
            if (translateLangChange && MainWindow.Instance.ph != null && MainWindow.Instance.ph.IsVisible)
                MainWindow.Instance.ph.RefreshMessagesForCurrentLanguage();

            MainWindow.Instance?.RefreshPrimaryBoardAudioEventRecognition();
            MainWindow.Instance.RefreshTranslationMirrorSetting();
            UpdateDiarizationRemainingTimeText();
        }

        private void SendLangInfo(Action? onSuccess = null)
        {
            var language = EnumEx.GetSocketLang(AppContext.Settings.RecordingSetting.Lang);
            // "non" is sent as the second language whenever translation is disabled, whatever
            // translation language is stored.
            string secondLanguage = "non";

            if (AppContext.Settings.RecordingSetting.IsTranslationEnable)
            {
                secondLanguage = EnumEx.GetSocketLang(AppContext.Settings.RecordingSetting.TranslationLang);
            }

            // On success the main window's line languages are updated before onSuccess runs, so
            // the reconfigured runtime sees the new pair. The queue reports on its worker thread,
            // so the result is handled on this control's dispatcher.
            UserLanguageUpdateQueue.Enqueue(MainWindow.Instance.ApiContext, AppContext.User.UserCode, language, secondLanguage, result => Dispatcher.BeginInvoke(() =>
            {
                if (result.Success)
                {
                    MainWindow.Instance.LinesLanguage = language;
                    MainWindow.Instance.LinesSecondLanguage = secondLanguage;
                    onSuccess?.Invoke();
                }
                else
                {
                    MessageBox.Show(Properties.Resources.errorSendingFailed);
                }
            }));
        }

        private void ApplyModelUiByEndpoint(string endpointId)
        {
            // Endpoint "1" outside mixer mode has no auto-detect or diarization: auto-detect is
            // unchecked and both sections are collapsed. Every other case shows diarization, and
            // shows auto-detect only while translation is enabled.
            if (!IsMixerModeActive && string.Equals(endpointId, "1", StringComparison.Ordinal))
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
                AutoLangDetectLayout.Visibility = AppContext.Settings.RecordingSetting.IsTranslationEnable ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateModeSpecificSettingsVisibility();
            // Re-synced from settings because visibility changes here do not update the checkbox
            // itself.
            Diarization.IsChecked = AppContext.Settings.RecordingSetting.IsDiarization;
        }

        public void OpenErrorDialog(string msg)
        {
            // Shown with Show rather than ShowDialog, so the settings panel stays usable while the
            // warning is open.
            var win = new CWarningMsg(mainWindow, true);
            win.txtMessage.Text = msg;
            win.Show();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // The three links share this handler and are told apart by their element Name; any
                // other name does nothing except mark the event handled.
                if ((sender as Hyperlink)!.Name == "LinkTerms")
                {
                    // Lite users and all other users get different terms pages.
                    Process.Start(new ProcessStartInfo(AppContext.User.Version == SchemaVersionEnum.Lite ? "https://vendor.example/terms-f" : "https://vendor.example/terms-p") { UseShellExecute = true });
                }
                else if ((sender as Hyperlink)!.Name == "LinkPolicy")
                {
                    Process.Start(new ProcessStartInfo("https://vendor.example/policy") { UseShellExecute = true });
                }
                else if ((sender as Hyperlink)!.Name == "LinkLicense")
                {
                    string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string licenseFilePath = Path.Combine(appDirectory, "license.html");
                    string licensesDirectory = Path.Combine(appDirectory, "Licenses");

                    // Both the licence page and the Licenses folder must exist, since the page is
                    // opened from a copy next to a copy of that folder.
                    if (!File.Exists(licenseFilePath) || !Directory.Exists(licensesDirectory))
                    {
                        OpenErrorDialog("ライセンスファイルが見つかりません。");
                        return;
                    }

                    string localAppDataRoot = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ObnoZa",
                        "Documents");
                    // CreateDirectory does nothing if the folder already exists, so repeated
                    // clicks are fine; overwriting copies below also refresh any older files
                    // there.
                    Directory.CreateDirectory(localAppDataRoot);

                    string licenseFilePathAppData = Path.Combine(localAppDataRoot, "license.html");
                    string licensesDirectoryAppData = Path.Combine(localAppDataRoot, "Licenses");

                    // Copy the license file
                    File.Copy(licenseFilePath, licenseFilePathAppData, true);

                    // Copy the Licenses directory and its contents
                    CopyLicenseDirectory(licensesDirectory, licensesDirectoryAppData);

                    // Open the license file in the default browser
                    Process.Start(new ProcessStartInfo(licenseFilePathAppData) { UseShellExecute = true });
                }

            }
            catch (Exception ex)
            {
                // File and process errors are logged rather than shown, so a failed copy or launch
                // leaves the panel as it was.
                ClsLog.Error(ex);
            }
            // Set even after an exception, so WPF never tries its own navigation for these links.
            e.Handled = true;
        }

        private static void CopyLicenseDirectory(string sourceDirectory, string destinationDirectory)
        {
            // Walks every subfolder and keeps the layout: Licenses\a\b.txt is copied to the
            // destination as a\b.txt, with a created first.
            foreach (var filePath in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(sourceDirectory, filePath);
                var destinationPath = Path.Combine(destinationDirectory, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                File.Copy(filePath, destinationPath, true);
            }
        }

        private void AudioSettingsSection_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateSystemOutputPreview();
        }

        private void UpdateSystemOutputPreview()
        {
            // The handler can fire before the template's named elements exist; in that case there
            // is nothing to update.
            if (SystemVolumeMeterPanel == null)
            {
                return;
            }

            // Runs only while outside mixer mode, while audio options are not closed, while the
            // audio section is visible, and while a real output device is chosen; leaving any of
            // these states stops capture and hides the meter.
            bool shouldStart = !IsMixerModeActive &&
                Volatile.Read(ref _audioOptionsClosed) == 0 &&
                AudioSettingsSection.IsVisible &&
                !string.IsNullOrWhiteSpace(systemOutId) &&
                systemOutId != "null";

            if (!shouldStart)
            {
                StopSystemOutputPreview();
                SystemVolumeMeterPanel.Visibility = Visibility.Collapsed;
                return;
            }

            SystemVolumeMeterPanel.Visibility = Visibility.Visible;
            systemOutputLevelPreview.Start(systemOutId);
            // Drawn once right away, so the meter does not show a stale level until the first
            // tick.
            UpdateSystemVolumeMeter(systemOutputLevelPreview.Dbfs);

            // The timer is made only once and then reused, so repeated visibility changes add no
            // extra Tick handlers.
            if (systemOutputLevelTimer == null)
            {
                systemOutputLevelTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                // Every 100 ms the meter polls the preview's latest Dbfs value.
                systemOutputLevelTimer.Tick += (_, _) => UpdateSystemVolumeMeter(systemOutputLevelPreview.Dbfs);
            }
            systemOutputLevelTimer.Start();
        }

        private void StopSystemOutputPreview()
        {
            systemOutputLevelTimer?.Stop();
            // The stop is not awaited, so this UI-thread call does not block while capture shuts
            // down.
            _ = systemOutputLevelPreview.StopAsync();
            // Negative infinity falls to the minimum in UpdateSystemVolumeMeter, so the meter
            // empties at once.
            UpdateSystemVolumeMeter(double.NegativeInfinity);
        }

        private void UpdateSystemVolumeMeter(double dbfs)
        {
            if (SystemVolumeFill == null)
            {
                return;
            }

            // The meter covers -60 to 0 dBFS linearly; non-finite input such as silence at
            // negative infinity, or NaN, counts as -60.
            const double minDbfs = -60d;
            double clamped = double.IsFinite(dbfs)
                ? Math.Clamp(dbfs, minDbfs, 0d)
                : minDbfs;
            // For example, -30 dBFS on a 200-pixel track gives (-30 + 60) / 60 * 200 = 100 pixels,
            // and 0 dBFS fills the whole track.
            SystemVolumeFill.Width = (clamped - minDbfs) / 60d * SystemVolumeMeterTrack.ActualWidth;
            SystemVolumeFill.Background = GetMicVolumeMeterBrush(clamped);
        }

        private void WhatsNewClick(object sender, RoutedEventArgs e)
        {
            // Falls back to the main window as owner when this control is not hosted in a window.
            WhatsNewService.Show(Window.GetWindow(this) ?? mainWindow);
        }
    }
}

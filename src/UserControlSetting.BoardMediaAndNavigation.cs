/*
 * Runs the settings screen. It decides which settings section or category is shown and toggles the
 * matching panels, collapses or restores the side navigation, and lets the user pick, drop, clear
 * or reset the caption board's background and sleep media. Opening loads the common settings and
 * watches the recording settings, while audio options load on demand through one shared task when
 * the voice recognition section is shown outside mixer mode. Closing sets _audioOptionsClosed and
 * bumps _audioLifecycleVersion so an audio load still in flight stops before it attaches handlers.
 * The initCompleted flag is held false whenever controls are filled from code, and BoardMediaDrop,
 * for one, ignores input while it is false.
 */
using ZalreLia.Models;
using ZalreLia.Services;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.UI.Shared;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.UI.Shared.Controls;
using Windows.ApplicationModel;
using Windows.Media.Devices;
using Microsoft.Win32;
using Microsoft.CognitiveServices.Speech;
using NAudio;
using NAudio.Wave;
using System.Collections.Generic;
using System.Windows.Interop;
using NavigationViewItem = Wpf.Ui.Controls.NavigationViewItem;
using TextBox = System.Windows.Controls.TextBox;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WinFormsScreen = System.Windows.Forms.Screen;
using ColorPicker;
using System.Windows.Threading;
using System.Linq.Expressions;
using System.Threading;
using System.Reactive;

namespace ZalreLia
{
    /// <summary>
    /// UserControlSetting.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControlSetting : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Opens a single-file picker owned by the hosting window; the sleep flag only changes the
        /// title and, later, which path box SetBoardMediaAsync fills.
        /// </summary>
        private async void ChooseBoardMedia(bool sleep)
        {
            var dialog = new OpenFileDialog
            {
                Title = sleep ? "スリープ時の画像・動画を選択" : "背景を選択",
                Filter = MediaFileFilter,
                CheckFileExists = true,
                Multiselect = false
            };

            // ShowDialog returns a nullable bool, so both cancel (false) and null end here without
            // touching any setting.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            await SetBoardMediaAsync(dialog.FileName, sleep);
        }

        /// <summary>
        /// Accepts a drag payload only when it holds exactly one file path whose extension is a
        /// listed image type or that BoardBackgroundView.IsVideo accepts. For example, two dropped
        /// files or one .txt file give false with path left null. Any exception while reading the
        /// payload is also turned into false.
        /// </summary>
        private static bool TryGetBoardMediaDrop(IDataObject data, out string path)
        {
            path = null;
            try
            {
                // The pattern match fails when the payload is not a string array, so a missing
                // file list, an empty one and a multi-file one all return false here.
                if (!data.GetDataPresent(DataFormats.FileDrop, false) ||
                    data.GetData(DataFormats.FileDrop, false) is not string[] paths ||
                    paths.Length != 1)
                {
                    return false;
                }

                // A null entry becomes an empty string, which gives an empty extension;
                // lower-casing lets .PNG match .png.
                string extension = System.IO.Path.GetExtension(paths[0] ?? string.Empty).ToLowerInvariant();
                bool isImage = extension is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".tif" or ".tiff";
                // A file outside the image list still passes if the video check accepts it.
                if (!isImage && !BoardBackgroundView.IsVideo(paths[0]))
                {
                    return false;
                }

                path = paths[0];
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Called on every drag-over. Copy must be among the allowed effects and the payload must
        /// pass TryGetBoardMediaDrop. The verdict goes into the zone's Tag, which
        /// BoardMediaDragLeave and BoardMediaDrop clear again.
        /// </summary>
        private void BoardMediaDragOver(object sender, DragEventArgs e)
        {
            bool valid = (e.AllowedEffects & DragDropEffects.Copy) != 0 &&
                         TryGetBoardMediaDrop(e.Data, out _);
            e.Effects = valid ? DragDropEffects.Copy : DragDropEffects.None;
            ((FrameworkElement)sender).Tag = valid ? "Accept" : "Reject";
            // Marking the event handled stops it from routing further, so the effect chosen here
            // stands.
            e.Handled = true;
        }

        private void BoardMediaDragLeave(object sender, DragEventArgs e)
        {
            ((FrameworkElement)sender).Tag = null;
            e.Handled = true;
        }

        /// <summary>
        /// Clears the Accept/Reject tag first, so it resets whether or not the drop is used. Drops
        /// are ignored, with the effect left None, while the screen is initializing, loading audio
        /// options or loading background settings.
        /// </summary>
        private async void BoardMediaDrop(object sender, DragEventArgs e)
        {
            ((FrameworkElement)sender).Tag = null;
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            if (!initCompleted || _isLoading || loadingBackgroundSettings)
            {
                return;
            }
            // The payload is checked again because the drop can differ from the last drag-over; a
            // failure tells the user to choose one supported file.
            if ((e.AllowedEffects & DragDropEffects.Copy) == 0 ||
                !TryGetBoardMediaDrop(e.Data, out var path))
            {
                PopupHelper.ShowMessage("対応する画像・動画ファイルを1つだけ選択してください。", Window.GetWindow(this));
                return;
            }

            e.Effects = DragDropEffects.Copy;
            // The sender picks the slot: SleepMediaDropZone sets the sleep media, and any other
            // zone sets the background.
            await SetBoardMediaAsync(path, sender == SleepMediaDropZone);
        }

        /// <summary>
        /// Each call takes a new backgroundSelectionVersion and captures the current user before
        /// the file check runs on a worker thread. Hiding the section also bumps the version. So if
        /// request 3 is still checking when the section is hidden, the version becomes 4 and
        /// request 3 is dropped when it resumes.
        /// </summary>
        private async Task SetBoardMediaAsync(string path, bool sleep)
        {
            var request = ++backgroundSelectionVersion;
            var user = AppContext.User;
            // The lambda returns an error message or null. Videos are only checked for existence,
            // while images are loaded once through BoardBackgroundView.LoadImage to prove they
            // decode, and the loaded image is not kept.
            var error = await Task.Run(() =>
            {
                if (!File.Exists(path))
                {
                    return "ファイルが見つかりません。画像・動画ファイルを1つ選択してください。";
                }
                if (BoardBackgroundView.IsVideo(path))
                {
                    return null;
                }
                try
                {
                    BoardBackgroundView.LoadImage(path);
                    return null;
                }
                catch (Exception)
                {
                    return "画像を読み込めませんでした。対応する画像ファイルを選択してください。";
                }
            });
            // Drops the result if the section was hidden, initialization was reset, a newer
            // selection started, or a different user object was signed in while the check ran.
            if (!BackgroundSettingsSection.IsVisible || !initCompleted || request != backgroundSelectionVersion || !ReferenceEquals(user, AppContext.User))
            {
                return;
            }
            if (error != null)
            {
                PopupHelper.ShowMessage(error);
                return;
            }

            // Creates the Background settings object on first use before passing it the path to
            // remember.
            var panel = AppContext.Settings.StreammingPanelProperties;
            (panel.Background ?? (panel.Background = new BoardBackgroundSettings())).RememberMedia(path);
            // Only the path box for the chosen slot changes; the other slot keeps its value, and
            // then the settings are saved.
            if (sleep)
            {
                SleepMediaPath.Text = path;
            }
            else
            {
                BackgroundMediaPath.Text = path;
            }
            PersistBackgroundSettings();
        }

        /// <summary>
        /// Acts only when the section becomes hidden. It closes the media history menu, bumps
        /// backgroundSelectionVersion so any pending SetBoardMediaAsync result is ignored, and
        /// clears the drag tags on both zones.
        /// </summary>
        private void BackgroundSettingsVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (BackgroundSettingsSection.IsVisible)
            {
                return;
            }
            if (boardMediaHistoryMenu != null)
            {
                boardMediaHistoryMenu.IsOpen = false;
            }
            backgroundSelectionVersion++;
            BackgroundMediaDropZone.Tag = null;
            SleepMediaDropZone.Tag = null;
        }

        /// <summary>
        /// Empties only the background path box and saves; the sleep media is untouched.
        /// </summary>
        private void ClearBackgroundMediaClick(object sender, RoutedEventArgs e)
        {
            BackgroundMediaPath.Text = string.Empty;
            PersistBackgroundSettings();
        }

        /// <summary>
        /// Empties only the sleep media path box and saves; the background is untouched.
        /// </summary>
        private void ClearSleepMediaClick(object sender, RoutedEventArgs e)
        {
            SleepMediaPath.Text = string.Empty;
            PersistBackgroundSettings();
        }

        /// <summary>
        /// Restores the background, color, opacity and light/dark choice from the default panel
        /// properties. initCompleted is held false while the controls are set, so their change
        /// handlers do not save a half-applied state. The old flag comes back in finally, even if
        /// parsing the color throws.
        /// </summary>
        private void ResetBackgroundClick(object sender, RoutedEventArgs e)
        {
            var initialized = initCompleted;
            initCompleted = false;
            try
            {
                var panel = AppContext.Settings.StreammingPanelPropertiesDefault;
                LoadBackgroundSettings(panel);
                // ConvertFromString parses the stored color text; a value it cannot parse throws
                // here, and the finally block still restores initCompleted.
                ColorPicker.SelectedColor =
                    (Color)ColorConverter.ConvertFromString(panel.BackgroundColor);
                Slider.Value = panel.Opacity;
                DarkColor.IsChecked = panel.AllowBgDarkColor;
                LightColor.IsChecked = !panel.AllowBgDarkColor;
                // Convert.ToInt32 rounds, so a slider value of 72.6 shows as 73%.
                OpacityValue.Text = Convert.ToInt32(Slider.Value).ToString() + "%";
            }
            finally
            {
                initCompleted = initialized;
            }
            // Saved once, after the flag is restored. The live panel settings then copy the values
            // back from the controls: the color as text, the opacity as an integer, and the dark
            // flag as false when it is unset.
            SaveBackgroundSettings();
            var panelVisualSettings = AppContext.Settings.StreammingPanelProperties;
            panelVisualSettings.BackgroundColor = ColorPicker.SelectedColor.ToString();
            panelVisualSettings.Opacity = Convert.ToInt32(Slider.Value);
            panelVisualSettings.AllowBgDarkColor = DarkColor.IsChecked.GetValueOrDefault();

            // Keyword media settings are replaced with a new default object, and the keyword
            // section reloads from it before everything is saved and open panels refresh.
            AppContext.Settings.KeywordMedia = new KeywordMediaSettings();
            KeywordSettingsSection.Reload();
            AppContext.SaveSettings();

            RefreshOpenedPanelUIs();
        }

        internal SettingsCategory SelectedSettingsCategory => selectedSettingsCategory;

        /// <summary>
        /// Starts in the User category with the Account section and passes false, so no scroll to
        /// top is attempted.
        /// </summary>
        private void InitializeSettingsCategories()
        {
            ShowSettingsCategory(SettingsCategory.User, false);
            ShowSettingsSection(SettingsSectionKey.Account);
        }

        /// <summary>
        /// The category is first mapped for the current mode. For User, the current section stays
        /// if it is still valid in this mode, and otherwise Account is shown; ShowSettingsSection
        /// then handles visibility and scrolling, so the method returns early. Other categories
        /// clear the section and switch panels by category.
        /// </summary>
        internal void ShowSettingsCategory(
            SettingsCategory category,
            bool scrollToTop = true)
        {
            category = ResolveSettingsCategoryForCurrentMode(category);
            UpdateSectionNavigationForCurrentMode();
            selectedSettingsCategory = category;
            if (category == SettingsCategory.User)
            {
                // Example: with VoiceRecognition selected in reception mode, it resolves to
                // Account, which differs, so Account is shown.
                if (!selectedSettingsSection.HasValue ||
                    ResolveSettingsSectionForCurrentMode(selectedSettingsSection.Value) !=
                    selectedSettingsSection.Value)
                {
                    ShowSettingsSection(SettingsSectionKey.Account);
                }
                return;
            }
            // With no section stored, UserControlSetting_Loaded falls back to Account when it
            // decides whether to load audio options.
            selectedSettingsSection = null;
            ApplySettingsCategoryVisibility();
            if (scrollToTop)
            {
                _scrollViewer?.ScrollToTop();
            }
        }

        private SettingsCategory ResolveSettingsCategoryForCurrentMode(
            SettingsCategory category)
        {
            // Reception mode has no Audio category and shows User instead; every other combination
            // passes through unchanged.
            return IsReceptionModeActive && category == SettingsCategory.Audio
                ? SettingsCategory.User
                : category;
        }

        /// <summary>
        /// In the category view, the background section, its reset button and the network grid are
        /// always hidden, and the account, audio and UI panels follow the selected category.
        /// </summary>
        private void ApplySettingsCategoryVisibility()
        {
            BackgroundSettingsSection.Visibility = Visibility.Collapsed;
            ResetBackgroundBtn.Visibility = Visibility.Collapsed;
            var accountVisible = selectedSettingsCategory == SettingsCategory.User;
            var audioVisible = selectedSettingsCategory == SettingsCategory.Audio;
            var uiVisible = selectedSettingsCategory == SettingsCategory.Ui;
            // The title comes from the matching navigation item's content, or from the
            // UserInformation resource for the User category.
            SettingsPageTitle.Text = audioVisible ? NavigationVoiceRecognition.Content?.ToString() :
                uiVisible ? NavigationSubtitleBoard.Content?.ToString() : Properties.Resources.UserInformation;
            UserInformationSection.Visibility =
                accountVisible ? Visibility.Visible : Visibility.Collapsed;
            AppSettingsSection.Visibility =
                accountVisible ? Visibility.Visible : Visibility.Collapsed;
            AIAssistantGrid.Visibility =
                audioVisible ? Visibility.Visible : Visibility.Collapsed;
            NetworkGrid.Visibility = Visibility.Collapsed;
            LegalDocumentsSection.Visibility =
                accountVisible ? Visibility.Visible : Visibility.Collapsed;
            AudioSettingsSection.Visibility =
                audioVisible ? Visibility.Visible : Visibility.Collapsed;
            UiSettingsSection.Visibility =
                uiVisible ? Visibility.Visible : Visibility.Collapsed;
            CheckConnectionBtn.Visibility =
                accountVisible ? Visibility.Visible : Visibility.Collapsed;
            DefaultBtn.Visibility =
                uiVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// First-time setup loads the common settings and starts watching recording settings but
        /// does not load audio options. The work is synchronous, so a completed task is returned.
        /// </summary>
        public Task InitializeAsync()
        {
            InitializeCommonSettings();
            SubscribeRecordingSettingChanges();
            return Task.CompletedTask;
        }

        public Task OnOpeningAsync()
        {
            try
            {
                // Bumping the version and setting the closed flag back to 0 before initializing
                // lets EnsureAudioOptionsInitializedAsync load audio options again after a
                // previous close. Errors are logged, not passed to the caller.
                Interlocked.Increment(ref _audioLifecycleVersion);
                Volatile.Write(ref _audioOptionsClosed, 0);
                InitializeCommonSettings();
                SubscribeRecordingSettingChanges();
                // Shown again from the tray the page raises no Loaded, so the active voice section
                // is set up here as on entering; a Loaded that follows shares the same load task.
                UserControlSetting_Loaded(this, null);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds every non-audio control from AppContext. initCompleted and
        /// commonSettingsInitialized go false first and become true only when every step succeeds.
        /// If a step throws, both stay false and the error is logged, so
        /// InitializeAudioOptionsAsync then leaves initCompleted false too.
        /// </summary>
        private void InitializeCommonSettings()
        {
            var initTimestamp = Stopwatch.GetTimestamp();
            try
            {
                initCompleted = false;
                commonSettingsInitialized = false;
                RefreshApplicationMode();
                UIOptionInit();
                RefreshProxySettingsFromAppContext();
                LanguageOptionInit();
                TranslateLanguageOptionInit();
                ChatGPTInit();
                ModelInit();
                GetUserInfo();

                // Lite users do not see the register button; a null user or any other version
                // shows it.
                if (AppContext.User?.Version == SchemaVersionEnum.Lite)
                {
                    RegistMyengineBtn.Visibility = Visibility.Collapsed;
                }
                else
                {
                    RegistMyengineBtn.Visibility = Visibility.Visible;
                }
                UpdateDiarizationRemainingTimeText();
                UpdateModeSpecificSettingsVisibility();

                commonSettingsInitialized = true;
                initCompleted = true;
                // Timing is recorded only on success, measured from the timestamp taken on entry.
                ZalreLia.Infrastructure.Logging.PerformanceDiagnostic.Record(
                    ZalreLia.Infrastructure.Logging.PerformanceScreen.Settings,
                    ZalreLia.Infrastructure.Logging.PerformanceStage.DataReady,
                    initTimestamp);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Returns the shared load task, so concurrent callers await the same work. Nothing happens
        /// in mixer mode, or when options are loaded and the screen is open. A new load starts only
        /// when there is no task or the last one finished; OnClosing leaves a completed task, so
        /// the first call after reopening starts fresh.
        /// </summary>
        private Task EnsureAudioOptionsInitializedAsync()
        {
            if (IsMixerModeActive) return Task.CompletedTask;
            if (audioOptionsInitialized && Volatile.Read(ref _audioOptionsClosed) == 0)
            {
                return Task.CompletedTask;
            }

            if (audioOptionsInitializationTask == null ||
                audioOptionsInitializationTask.IsCompleted)
            {
                audioOptionsInitializationTask = InitializeAudioOptionsAsync();
            }

            return audioOptionsInitializationTask;
        }

        private async Task InitializeAudioOptionsAsync()
        {
            var version = Volatile.Read(ref _audioLifecycleVersion);
            try
            {
                // While device lists refresh, initCompleted stays false, _isLoading stays true and
                // the selection handlers are detached, so filling the combo boxes triggers no
                // saves.
                initCompleted = false;
                _isLoading = true;
                DetachSelectionHandlers();
                await RefreshAudioOptionsAsync();
                // If the screen closed or reopened during the await, it returns before subscribing
                // to device and setting notifications.
                if (Volatile.Read(ref _audioOptionsClosed) != 0 ||
                    version != Volatile.Read(ref _audioLifecycleVersion))
                {
                    return;
                }

                SubscribeDeviceNotifications();
                SubscribeRecordingSettingChanges();
                UpdateDiarizationRemainingTimeText();
                audioOptionsInitialized = true;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            finally
            {
                // After a close or reopen, the handlers stay detached and initCompleted stays
                // false, matching the state OnClosing left. Otherwise initCompleted ends true only
                // if the common settings also finished.
                if (Volatile.Read(ref _audioOptionsClosed) == 0 &&
                    version == Volatile.Read(ref _audioLifecycleVersion))
                {
                    AttachSelectionHandlers();
                    initCompleted = commonSettingsInitialized;
                }
                // _isLoading is cleared in every case, including after a close or an error.
                _isLoading = false;
            }
        }

        public void OnClosing()
        {
            try
            {
                Interlocked.Increment(ref _audioLifecycleVersion);
                // The closed flag is set first, so a load still in flight sees it when its await
                // returns. Clearing audioOptionsInitialized and the task means the next open
                // reloads the options.
                Volatile.Write(ref _audioOptionsClosed, 1);
                StopSystemOutputPreview();
                audioOptionsInitialized = false;
                audioOptionsInitializationTask = Task.CompletedTask;
                DetachSelectionHandlers();
                UnsubscribeDeviceNotifications();
                UnsubscribeRecordingSettingChanges();
                // The microphone preview stop runs without being awaited;
                // ObserveAudioLifecycleAsync logs any failure from it.
                ObserveAudioLifecycleAsync(StopAudioOptionsAsync());
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        public void RefreshLanguageSettingsFromAppContext()
        {
            // Can be called from any thread: off the UI thread it re-enters itself through
            // Dispatcher.Invoke and waits for the result. The language lists are rebuilt with
            // initCompleted held false, and the flag is restored even on failure.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(RefreshLanguageSettingsFromAppContext); return; }
            var initialized = initCompleted;
            initCompleted = false;
            try
            {
                LanguageOptionInit();
                TranslateLanguageOptionInit();
            }
            finally
            {
                initCompleted = initialized;
            }
        }

        /// <summary>
        /// 設定情報を再初期化するメソッド
        /// </summary>
        internal async Task ReloadSettingAsync()
        {
            // Audio options reload only if they were loaded before. Clearing the flag forces
            // EnsureAudioOptionsInitializedAsync to start a new load instead of returning early.
            InitializeCommonSettings();
            if (audioOptionsInitialized)
            {
                audioOptionsInitialized = false;
                await EnsureAudioOptionsInitializedAsync();
            }
            SubscribeRecordingSettingChanges();
        }

        private async Task StopAudioOptionsAsync()
        {
            // The gate serializes stopping with anything else waiting on _audioLifecycleGate and
            // is released even if stopping throws.
            await _audioLifecycleGate.WaitAsync();
            try
            {
                await StopMicrophonePreviewCoreAsync();
            }
            finally
            {
                _audioLifecycleGate.Release();
            }
        }

        /// <summary>
        /// Awaits a task that nobody else awaits, so its exception is logged instead of going
        /// unobserved.
        /// </summary>
        private static async Task ObserveAudioLifecycleAsync(Task task)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Called on every open and reload so the observer follows the current RecordingSetting
        /// object. The observer is created once, with the dispatcher and ApplyAiSettingChange as
        /// its callback, and is reused afterwards.
        /// </summary>
        private void SubscribeRecordingSettingChanges()
        {
            recordingSettingChangeObserver ??= new RecordingSettingChangeObserver(
                Dispatcher,
                ApplyAiSettingChange,
                RecordingSettingUiProperties.AiAndAudioEventOptions);
            recordingSettingChangeObserver.Observe(AppContext.Settings?.RecordingSetting);
            recordingSettingChangeObserver.Refresh();
        }

        private void UnsubscribeRecordingSettingChanges()
        {
            // Passing null detaches the observer from any settings object but keeps it, so a later
            // subscribe reuses it.
            recordingSettingChangeObserver?.Observe(null);
        }

        /// <summary>
        /// Copies one changed RecordingSetting property into its toggle. The
        /// isApplyingRecordingSettingChange flag drops calls that arrive while one is already being
        /// applied. initCompleted is held false so the toggle's own handler does not act on the
        /// code-driven change.
        /// </summary>
        private void ApplyAiSettingChange(string propertyName)
        {
            if (isApplyingRecordingSettingChange || AppContext.Settings?.RecordingSetting == null)
            {
                return;
            }

            isApplyingRecordingSettingChange = true;
            var initialized = initCompleted;
            try
            {
                initCompleted = false;
                var setting = AppContext.Settings.RecordingSetting;
                // Property names not listed here change no toggle and only refresh the audio event
                // recognition availability.
                if (propertyName == nameof(RecordingSetting.IsChatGPTSummarize))
                {
                    ChatGPTSummarize.IsChecked = setting.IsChatGPTSummarize;
                }
                else if (propertyName == nameof(RecordingSetting.IsAutoCorrect))
                {
                    AutoCorrect.IsChecked = setting.IsAutoCorrect;
                }
                else if (propertyName == nameof(RecordingSetting.IsAudioEventRecognitionEnabled))
                {
                    AudioEventRecognitionToggle.IsChecked = setting.IsAudioEventRecognitionEnabled;
                }
                else if (propertyName == nameof(RecordingSetting.IsBatterySaveMode))
                {
                    BatterySaveModeToggle.IsChecked = setting.IsBatterySaveMode;
                }
                UpdateAudioEventRecognitionAvailability();
            }
            finally
            {
                initCompleted = initialized;
                isApplyingRecordingSettingChange = false;
            }
        }

        private bool IsReceptionModeActive =>
            ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception);

        private bool IsMixerModeActive =>
            ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer);

        /// <summary>
        /// True when the user may use either ChatGPT or auto-correct; a null user counts as
        /// unavailable.
        /// </summary>
        private bool IsAiAssistantAvailable =>
            AppContext.User?.isUseChatGPT == true ||
            AppContext.User?.isUseAutoCorrect == true;

        /// <summary>
        /// Recomputes input widths only for width changes of this screen's own scroll viewer.
        /// Scroll events from nested viewers also reach here and are skipped by the OriginalSource
        /// check. Example: a viewport of 500.7 floors to 500, leaving 498 available, so the input
        /// width is 248 and the proxy width 143. At a viewport of 300, the input width clamps to
        /// 160 and the proxy width to 100.
        /// </summary>
        private void SettingsViewportChanged(
            object sender,
            ScrollChangedEventArgs e)
        {
            if (!ReferenceEquals(e.OriginalSource, _scrollViewer) ||
                e.ViewportWidthChange == 0 ||
                _scrollViewer.ViewportWidth <= 0)
            {
                return;
            }
            var available = Math.Floor(_scrollViewer.ViewportWidth) - 2;
            Resources["SettingsInputWidth"] =
                Math.Clamp(available - 250, 160, 320);
            Resources["SettingsProxyInputWidth"] =
                Math.Clamp(available - 355, 100, 300);
        }

        private async void UserControlSetting_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshApplicationMode();
            // Audio options load on load only when the active section (Account if none is stored)
            // is voice recognition and neither reception nor mixer mode is active.
            var activeSectionKey = selectedSettingsSection ?? SettingsSectionKey.Account;
            if (activeSectionKey == SettingsSectionKey.VoiceRecognition && !IsReceptionModeActive && !IsMixerModeActive)
            {
                await EnsureAudioOptionsInitializedAsync();
            }
        }

        private async void SectionNavigationItem_Click(object sender, RoutedEventArgs e)
        {
            // Section items carry their key in Tag; any other sender is ignored.
            if (sender is not NavigationViewItem navigationItem ||
                navigationItem.Tag is not SettingsSectionKey section)
            {
                return;
            }

            // The clicked item is highlighted first. ShowSettingsSection may then redirect to
            // another section and highlight that one instead.
            ActivateSectionNavigationItem(navigationItem);
            ShowSettingsSection(section);
            // Audio options load on demand the first time the voice recognition section is chosen
            // outside mixer mode.
            if (section == SettingsSectionKey.VoiceRecognition && !IsMixerModeActive)
            {
                await EnsureAudioOptionsInitializedAsync();
            }
        }

        private void SectionNavigationSplitter_DragCompleted(
            object sender,
            System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Dragging the splitter below SectionNavigationCollapseThreshold collapses the pane
            // completely instead of leaving a narrow column.
            if (SectionNavigationColumn.ActualWidth < SectionNavigationCollapseThreshold)
            {
                CollapseSectionNavigation();
            }
        }

        private void SectionNavigationExpandButton_Click(object sender, RoutedEventArgs e)
        {
            RestoreSectionNavigation();
        }

        /// <summary>
        /// Sets the pane column to zero and keeps only a handle-width splitter column; the splitter
        /// is hidden and the expand button takes its place.
        /// </summary>
        private void CollapseSectionNavigation()
        {
            SectionNavigation.IsPaneOpen = false;
            SectionNavigation.IsPaneToggleVisible = false;
            SectionNavigationPane.Visibility = Visibility.Collapsed;
            SectionNavigationColumn.Width =
                new GridLength(CollapsedSectionNavigationWidth);
            SectionNavigationSplitterColumn.Width =
                new GridLength(
                    CollapsedSectionNavigationHandleWidth);
            SectionNavigationSplitter.Visibility = Visibility.Collapsed;
            SectionNavigationExpandButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Restores the default width and a 6-unit splitter column; the pane is set open only after
        /// its column is visible again.
        /// </summary>
        private void RestoreSectionNavigation()
        {
            SectionNavigationPane.Visibility = Visibility.Visible;
            SectionNavigationColumn.Width =
                new GridLength(DefaultSectionNavigationWidth);
            SectionNavigationSplitterColumn.Width = new GridLength(6);
            SectionNavigationSplitter.Visibility = Visibility.Visible;
            SectionNavigationExpandButton.Visibility = Visibility.Collapsed;
            SectionNavigation.IsPaneOpen = true;
            SectionNavigation.IsPaneToggleVisible = false;
        }

        private void ShowSettingsSection(SettingsSectionKey section)
        {
            // Keywords has no panel of its own and is shown under Background.
            if (section == SettingsSectionKey.Keywords)
            {
                section = SettingsSectionKey.Background;
            }

            // The section is then mapped for the mode, which may turn it into Account. It is
            // stored with the User category, so ShowSettingsCategory and the load handler see it.
            section = ResolveSettingsSectionForCurrentMode(section);
            UpdateSectionNavigationForCurrentMode();
            selectedSettingsSection = section;
            selectedSettingsCategory = SettingsCategory.User;
            ActivateSectionNavigationItem(GetSectionNavigationItem(section));
            SettingsPageTitle.Text =
                GetSectionNavigationItem(section)?.Content?.ToString() ??
                Properties.Resources.UserInformation;
            UserInformationSection.Visibility =
                section == SettingsSectionKey.Account
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            AppSettingsSection.Visibility =
                section == SettingsSectionKey.Account
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            AudioSettingsSection.Visibility =
                section == SettingsSectionKey.VoiceRecognition
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            AIAssistantGrid.Visibility =
                section == SettingsSectionKey.AiAssistant
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            // SubtitleBoard and TextSettings share UiSettingsSection and its default button, and
            // differ only in which pane is shown and how the grid is laid out.
            var subtitleBoardFamily =
                section is SettingsSectionKey.SubtitleBoard or
                           SettingsSectionKey.TextSettings;
            BackgroundSettingsSection.Visibility =
                section == SettingsSectionKey.Background
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            UiSettingsSection.Visibility =
                subtitleBoardFamily
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            SubtitleBoardSettingsContent.Visibility =
                section == SettingsSectionKey.SubtitleBoard
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            TextSettingsContent.Visibility =
                section == SettingsSectionKey.TextSettings
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            // The active pane of the two spans both grid columns, and TextSettings moves to column
            // 0 when it is shown, so it fills the row.
            SubtitleBoardSettingsContent.SetValue(
                Grid.ColumnSpanProperty,
                section == SettingsSectionKey.SubtitleBoard ? 2 : 1);
            Grid.SetColumn(
                TextSettingsContent,
                section == SettingsSectionKey.TextSettings ? 0 : 1);
            TextSettingsContent.SetValue(
                Grid.ColumnSpanProperty,
                section == SettingsSectionKey.TextSettings ? 2 : 1);
            SubtitleOrTextSettingsIcon.Symbol =
                section == SettingsSectionKey.TextSettings
                    ? Wpf.Ui.Controls.SymbolRegular.TextFont24
                    : Wpf.Ui.Controls.SymbolRegular.SlideText24;
            SubtitleOrTextSettingsTitle.Text =
                section == SettingsSectionKey.TextSettings
                    ? Properties.Resources.PanelText
                    : Properties.Resources.DesktopSubtitleSettings;
            NetworkGrid.Visibility =
                section == SettingsSectionKey.Network
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            LegalDocumentsSection.Visibility =
                section == SettingsSectionKey.Account
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            // In this section view the connection check button belongs to Network, while the
            // category view ties it to the User category.
            CheckConnectionBtn.Visibility = section == SettingsSectionKey.Network
                ? Visibility.Visible
                : Visibility.Collapsed;
            DefaultBtn.Visibility = subtitleBoardFamily
                ? Visibility.Visible
                : Visibility.Collapsed;
            ResetBackgroundBtn.Visibility =
                section == SettingsSectionKey.Background
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            // Every section change scrolls back to the top.
            _scrollViewer?.ScrollToHome();
        }

        private SettingsSectionKey ResolveSettingsSectionForCurrentMode(SettingsSectionKey section)
        {
            // The mixer menu policy runs first. The result then becomes Account when reception
            // mode hides voice recognition, or when mixer mode hides the AI assistant from a user
            // with neither ChatGPT nor auto-correct. Example: in mixer mode, a request for
            // AiAssistant from such a user resolves to Account.
            section = MixerMenuPolicy.ResolveSection(IsMixerModeActive, section);
            return (IsReceptionModeActive && section == SettingsSectionKey.VoiceRecognition) ||
                   (IsMixerModeActive && !IsAiAssistantAvailable && section == SettingsSectionKey.AiAssistant)
                ? SettingsSectionKey.Account
                : section;
        }
    }
}

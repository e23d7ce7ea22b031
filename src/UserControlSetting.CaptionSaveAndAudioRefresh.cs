/*
 * Keeps the caption panel settings in step with the page's controls and manages microphone and
 * system-output capture for the audio tab. Caption handlers all lead to ChangeTriggerCore, which
 * reads every control, clamps the numeric boxes, writes the values into the panel settings, saves
 * them and repaints any open caption panels. The reset path writes the stored defaults into the
 * controls first and then saves through that same path. Audio refreshes are queued from
 * device-change events or run directly after a microphone change, and are serialized by a gate and
 * a lifecycle version. The initCompleted and _isLoading flags are shared by both tabs and suppress
 * saving while controls are being filled from code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ZalreLia.Audio.Capture;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Settings;
using ZalreLia.Services.Settings;
using AudioDevicePresentationModel = ZalreLia.UI.Settings.AudioDevicePresentation;
using AppResources = ZalreLia.Properties.Resources;

namespace ZalreLia;

public partial class UserControlSetting
{

    #region Captions Tab

    /// <summary>
    /// Does nothing until initCompleted is set, so clicks during page setup are not persisted.
    /// </summary>
    private void ShowTaskbarWhenMaximizedClick(object sender, RoutedEventArgs e)
    {
        if (initCompleted)
        {
            ChangeTrigger(true);
        }
    }

    private void FullScreenQuietModeClick(object sender, RoutedEventArgs e)
    {
        if (initCompleted)
        {
            ChangeTrigger(true);
        }
    }

    /// <summary>
    /// Colour changes raised while the page is still initialising are dropped by the initCompleted
    /// guard and do not start a save.
    /// </summary>
    private void StrokeColorPickerChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
    {
        if (initCompleted)
        {
            ChangeTrigger(true);
        }
    }

    /// <summary>
    /// Saves without recolouring accounts. Only callers that need automatic colours reassigned go
    /// to ChangeTriggerCore directly with true.
    /// </summary>
    void ChangeTrigger(bool isAllowSave)
    {
        ChangeTriggerCore(isAllowSave, false);
    }

    private void ChangeTriggerCore(bool isAllowSave, bool reassignAutomaticColors)
    {
        // RefreshAudioOptionsAsync sets initCompleted false and _isLoading true while it
        // repopulates controls, so any caption event raised in that window is dropped here instead
        // of saving half-filled state.
        if (!initCompleted || _isLoading)
        {
            return;
        }

        // We clamp the control and reflect the corrected value back so the user sees it.
        int remarkMarginValue = ClampNumberBoxValue(RemarkMarginSize, minimum: 0, maximum: 256, fallback: 5);
        // For example, a font size typed as 300 is stored as 256 and the box then shows 256, while
        // an empty box stores and shows the fallback of 20.
        int fontSizeValue = ClampNumberBoxValue(TextFontSize, minimum: 1, maximum: 256, fallback: 20);
        int translateFontSize = ClampNumberBoxValue(TranslateTextFontSize, minimum: 1, maximum: 256, fallback: 20);

        SaveBackgroundSettings();

        // Colours are stored as the Color's hex text, which is the same form ColorConverter parses
        // back in SetPanelDefault.
        AppContext.Settings.StreammingPanelProperties.BackgroundColor = ColorPicker.SelectedColor.ToString();
        // Convert.ToInt32 rounds halves to even, so a slider value of 50.5 stores 50 and 51.5
        // stores 52.
        AppContext.Settings.StreammingPanelProperties.Opacity = Convert.ToInt32(Slider.Value);
        AppContext.Settings.StreammingPanelProperties.AllowHeader = AllowHeader.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.AllowUserName = AllowUserName.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.AllowSpliteLine = AllowSpliteLine.IsChecked.GetValueOrDefault();
        // Multi-colour is stored as true only when colour coding is available, so a checked box is
        // saved as false while the feature is unavailable.
        AppContext.Settings.StreammingPanelProperties.AllowMultiColor = IsColorCodingAvailable && AllowMultiColor.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.AllowBgDarkColor = DarkColor.IsChecked.GetValueOrDefault();
        // This must follow the AllowMultiColor write above, because it tests the value just stored
        // rather than the checkbox.
        if (reassignAutomaticColors && AppContext.Settings.StreammingPanelProperties.AllowMultiColor)
        {
            AccountColorPalette.ReassignAutomaticColors();
        }
        // Inverted: a checked DisableEditColor box stores IsDisableEditColor as false.
        AppContext.Settings.StreammingPanelProperties.IsDisableEditColor = !DisableEditColor.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.ShowTaskbarWhenMaximized = ShowTaskbarWhenMaximized.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.FullScreenQuietMode = FullScreenQuietMode.IsChecked.GetValueOrDefault();
        // In mixer mode the stored voice and speed are left unchanged rather than overwritten from
        // these selectors.
        if (!IsMixerModeActive)
        {
            AppContext.Settings.StreammingPanelProperties.Voice = Convert.ToString(SynthVoice.SelectedValue);
            AppContext.Settings.StreammingPanelProperties.VoiceSpeed = Convert.ToString(SynthVoiceSpeed.SelectedValue);
        }
        AppContext.Settings.StreammingPanelProperties.Font = Convert.ToString(FontsSelection.SelectedValue);
        AppContext.Settings.StreammingPanelProperties.TextColor = TextColorPicker.SelectedColor.ToString();
        AppContext.Settings.StreammingPanelProperties.FontSize = fontSizeValue;
        AppContext.Settings.StreammingPanelProperties.AllowOpacity = NoneAllowOpacity.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.AllowStroke = AllowStroke.IsChecked.GetValueOrDefault();
        // Orientation index 0 stores both flags false, 1 stores vertical only, and 2 stores
        // vertical plus manuscript paper. SetPanelDefault applies the reverse mapping.
        AppContext.Settings.StreammingPanelProperties.IsVerticalText = CaptionOrientationSelection.SelectedIndex > 0;
        AppContext.Settings.StreammingPanelProperties.IsManuscriptPaper = CaptionOrientationSelection.SelectedIndex == 2;
        AppContext.Settings.StreammingPanelProperties.AllowRuby = AllowRuby.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.AllowTranslateRuby = AllowTranslateRuby.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.AllowWhiteBoard = AllowWhiteBoard.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.StrokeColor = StrokeColorPicker.SelectedColor.ToString();
        AppContext.Settings.StreammingPanelProperties.TranslateFont = Convert.ToString(TranslateFontsSelection.SelectedValue);
        AppContext.Settings.StreammingPanelProperties.TranslateTextColor = TranslateTextColorPicker.SelectedColor.ToString();
        AppContext.Settings.StreammingPanelProperties.TranslateFontSize = translateFontSize;
        AppContext.Settings.StreammingPanelProperties.AllowTranslateOpacity = NoneAllowTranslateOpacity.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.AllowTranslateStroke = AllowTranslateStroke.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.TranslateStrokeColor = TranslateStrokeColorPicker.SelectedColor.ToString();
        AppContext.Settings.StreammingPanelProperties.AllowEmoji = AllowEmoji.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.RemarkMargin = remarkMarginValue;
        AppContext.Settings.StreammingPanelProperties.IsDiableEditBoard = HideEditingWindowMode.IsChecked.GetValueOrDefault();

        // Saves once, after every property is written, so the stored settings always hold one
        // complete set from the controls.
        AppContext.SaveSettings();

        if (mainWindow != null)
        {
            RefreshOpenedPanelUIs();
        }
    }

    private void RefreshOpenedPanelUIs()
    {
        if (mainWindow == null)
        {
            return;
        }

        mainWindow.RefreshPrimaryTranscriptionBoardUI();

        // Null entries in the secondary panel list are skipped.
        foreach (var panel in mainWindow.GetSecondaryPanelsSnapshot())
        {
            panel?.UpdateUI(false);
        }

        mainWindow.ph?.UpdateUI(false);
    }

    /// <summary>
    /// Returns the clamped whole-number value and writes it back into the box, so what is saved and
    /// what is shown always match.
    /// </summary>
    private static int ClampNumberBoxValue(Wpf.Ui.Controls.NumberBox numberBox, int minimum, int maximum, int fallback)
    {
        // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4. A null value uses
        // the fallback before clamping.
        int value = numberBox.Value.HasValue ? (int)Math.Round(numberBox.Value.Value) : fallback;
        if (value < minimum)
        {
            value = minimum;
        }

        if (value > maximum)
        {
            value = maximum;
        }

        numberBox.Value = value;
        return value;
    }

    /// <summary>
    /// The user must be online, hold a session token and then confirm the dialog. Only after
    /// confirmation are the controls reset, the board moved back to its default location and the
    /// result saved.
    /// </summary>
    private async void DefaultLocationClick(object sender, RoutedEventArgs e)
    {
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

        bool result = await AppDialogService.ConfirmAsync(mainWindow, MessageDefault.PanelSettingSetDefaultMessage, AppResources.InitializeSettings, AppResources.Cancel, null, false);

        if (result)
        {
            SetPanelDefault();
            mainWindow.ResetPrimaryBoardDefaultLocation();
            // This must come after SetPanelDefault, because ChangeTrigger reads the controls
            // rather than the default settings object.
            ChangeTrigger(true);
        }
    }

    /// <summary>
    /// Writes the defaults into the controls only. The ruby preferences are the exception and are
    /// written straight into the live settings. Persisting the rest is left to the caller's
    /// ChangeTrigger.
    /// </summary>
    private void SetPanelDefault()
    {
        LoadBackgroundSettings(AppContext.Settings.StreammingPanelPropertiesDefault);
        // A default colour string that ColorConverter cannot parse throws here, and the rest of
        // the reset is then skipped.
        ColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelPropertiesDefault.BackgroundColor);
        Slider.Value = Convert.ToInt32(Convert.ToDouble(AppContext.Settings.StreammingPanelPropertiesDefault.Opacity));
        // The label is set from the slider's rounded value, so a default opacity of 85 shows as
        // "85%".
        OpacityValue.Text = Convert.ToInt32(Slider.Value) + "%";
        TextColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelPropertiesDefault.TextColor);
        StrokeColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelPropertiesDefault.StrokeColor);
        TextFontSize.Value = Convert.ToInt32(AppContext.Settings.StreammingPanelPropertiesDefault.FontSize);
        RemarkMarginSize.Value = Convert.ToInt32(AppContext.Settings.StreammingPanelPropertiesDefault.RemarkMargin);
        TranslateTextFontSize.Value = Convert.ToInt32(AppContext.Settings.StreammingPanelPropertiesDefault.TranslateFontSize);
        AllowHeader.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowHeader);
        // Split line and DisableEditColor are set to fixed values rather than taken from the
        // defaults object.
        AllowSpliteLine.IsChecked = false;
        NoneAllowOpacity.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowOpacity);
        AllowStroke.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowStroke);

        // This is the reverse of the orientation mapping in ChangeTriggerCore: vertical with
        // manuscript paper gives index 2, vertical alone gives 1, and horizontal gives 0.
        CaptionOrientationSelection.SelectedIndex = AppContext.Settings.StreammingPanelPropertiesDefault.IsVerticalText
            ? (AppContext.Settings.StreammingPanelPropertiesDefault.IsManuscriptPaper ? 2 : 1)
            : 0;

        AllowRuby.IsChecked = AppContext.Settings.StreammingPanelPropertiesDefault.AllowRuby;
        AllowTranslateRuby.IsChecked = AppContext.Settings.StreammingPanelPropertiesDefault.AllowTranslateRuby;
        // ChangeTriggerCore does not write RubyPreference or TranslateRubyPreference, so they are
        // copied from the just-reset checkboxes here.
        AppContext.Settings.StreammingPanelProperties.RubyPreference = AllowRuby.IsChecked.GetValueOrDefault();
        AppContext.Settings.StreammingPanelProperties.TranslateRubyPreference = AllowTranslateRuby.IsChecked.GetValueOrDefault();

        AllowWhiteBoard.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowWhiteBoard);
        AllowMultiColor.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowMultiColor);
        UpdateColorCodingAvailability();

        // Only DarkColor.IsChecked is read back when saving.
        if (Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowBgDarkColor))
        {
            DarkColor.IsChecked = true;
        }
        else
        {
            LightColor.IsChecked = true;
        }

        AllowUserName.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowUserName);
        AllowEmoji.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowEmoji);
        DisableEditColor.IsChecked = true;
        ShowTaskbarWhenMaximized.IsChecked = AppContext.Settings.StreammingPanelPropertiesDefault.ShowTaskbarWhenMaximized;
        FullScreenQuietMode.IsChecked = AppContext.Settings.StreammingPanelPropertiesDefault.FullScreenQuietMode;

        ColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        StrokeColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        TextColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));

        FontsSelection.SelectedValue = Convert.ToString(AppContext.Settings.StreammingPanelPropertiesDefault.Font);
        TranslateFontsSelection.SelectedValue = Convert.ToString(AppContext.Settings.StreammingPanelPropertiesDefault.TranslateFont);
        TranslateTextColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelPropertiesDefault.TranslateTextColor);
        NoneAllowTranslateOpacity.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowTranslateOpacity);
        AllowTranslateStroke.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelPropertiesDefault.AllowTranslateStroke);
        TranslateStrokeColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelPropertiesDefault.TranslateStrokeColor);
        TranslateTextColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        TranslateStrokeColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
    }
    #endregion

    #region MicphoneAudio Tab

    /// <summary>
    /// The "null" string is used as the no-microphone marker. Handlers test for both empty and
    /// "null" before touching a device.
    /// </summary>
    private string micId { get; set; }
    private string micName { get; set; }
    private string systemOutId { get; set; }
    private string systemOutName { get; set; }
    /// <summary>
    /// The id lists run parallel to the combo box items. A selection index of -1 falls back to
    /// index 0, so a list must hold at least one entry when its handler fires.
    /// </summary>
    private List<string> micIds { get; set; }
    private List<string> systemOutIds { get; set; }

    /// <summary>
    /// The delegates are cached and removed before being added, so running this twice still leaves
    /// exactly one subscription per combo box.
    /// </summary>
    private void AttachSelectionHandlers()
    {
        _selMicHandler ??= MicOptionChangeHandle;
        _selSystemHandler ??= SystemOutChangeHandle;
        MicSelection.SelectionChanged -= _selMicHandler;
        SystemOutSelection.SelectionChanged -= _selSystemHandler;
        MicSelection.SelectionChanged += _selMicHandler;
        SystemOutSelection.SelectionChanged += _selSystemHandler;
    }

    /// <summary>
    /// Called at the start of a refresh, so that repopulating the combo boxes from code does not
    /// run the selection handlers.
    /// </summary>
    private void DetachSelectionHandlers()
    {
        if (_selMicHandler != null)
        {
            MicSelection.SelectionChanged -= _selMicHandler;
        }

        if (_selSystemHandler != null)
        {
            SystemOutSelection.SelectionChanged -= _selSystemHandler;
        }
    }

    private void SubscribeDeviceNotifications()
    {
        // Unsubscribing first keeps a single subscription however many times this runs.
        UnsubscribeDeviceNotifications();
        AudioDeviceSettingsService.Instance.SettingsChanged += AudioDeviceSettingsService_SettingsChanged;
    }

    private void UnsubscribeDeviceNotifications()
    {
        AudioDeviceSettingsService.Instance.SettingsChanged -= AudioDeviceSettingsService_SettingsChanged;
    }

    private void AudioDeviceSettingsService_SettingsChanged(object? sender, AudioDeviceSettingsChangedEventArgs e)
    {
        // No work is done here. The refresh is queued so that a burst of device events collapses
        // into one.
        QueueRefreshAudioOptions();
    }


    /// <summary>
    /// Stores the chosen endpoint, passes it to the service only after setup, then runs a full
    /// refresh that restarts capture on it. The refresh detaches this handler while it repopulates,
    /// so it does not recurse.
    /// </summary>
    private async void MicOptionChangeHandle(object sender, SelectionChangedEventArgs e)
    {
        micId = micIds[MicSelection.SelectedIndex == -1 ? 0 : MicSelection.SelectedIndex];

        if (initCompleted)
        {
            AudioDeviceSettingsService.Instance.SelectMicrophone(micId);
        }

        try
        {
            await RefreshAudioOptionsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// Reads the buffer as 16-bit samples and keeps the largest magnitude scaled to 0–1, then
    /// converts it to dBFS. A peak sample of 16384 gives 0.5, which is about -6.02 dBFS, and
    /// silence gives negative infinity.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Records that capture is still delivering data. The same timestamp is reset when a new
        // capture is installed.
        lastDataTimestamp = DateTime.UtcNow;

        float peak = 0f;

        for (int i = 0; i < e.BytesRecorded; i += 2)
        {
            float sample = BitConverter.ToInt16(e.Buffer, i) / 32768f;

            if (sample < 0) sample = -sample;

            if (sample > peak) peak = sample;
        }

        double dbfs = peak <= 0
            ? double.NegativeInfinity
            : 20.0 * Math.Log10(peak);

        // Invoke blocks the capture callback until the UI thread has restarted _vuStopwatch. The
        // meter redraw is only queued at Background priority, so it yields to input and rendering.
        Dispatcher.Invoke(() =>
        {
            _vuStopwatch.Restart();
            _ = Dispatcher.BeginInvoke(
                new Action(() => UpdateMicVolumeMeter(dbfs)),
                DispatcherPriority.Background);
        });
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // The field is cleared only if the stopped capture is still the current one, so a newer
        // capture installed meanwhile is kept.
        if (ReferenceEquals(waveIn, sender))
        {
            waveIn = null;
        }

        if (sender is WaveInEvent stoppedWaveIn)
        {
            // Disposal runs on the thread pool, so this callback returns without waiting for it.
            _ = Task.Run(() => StopAndDisposeWaveIn(stoppedWaveIn));
        }
    }

    private void MicValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The guard skips slider moves made by code during loading, and also skips them when there
        // is no microphone.
        if (_isLoading || string.IsNullOrEmpty(micId) || micId == "null")
        {
            return;
        }

        using MMDevice? device = TryGetDevice(micId);
        if (device is null)
        {
            return;
        }

        // The slider's 0–100 range is mapped to the endpoint's 0–1 scalar, so 75 sets 0.75 and the
        // label shows "75".
        device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)e.NewValue / 100f;
        MicVolumeText.Text = Convert.ToInt32(e.NewValue).ToString();
    }

    private void SystemOutChangeHandle(object sender, SelectionChangedEventArgs e)
    {
        // Unlike a microphone change, this updates only the output preview and the service,
        // without a full refresh or a capture restart.
        systemOutId = systemOutIds[SystemOutSelection.SelectedIndex == -1 ? 0 : SystemOutSelection.SelectedIndex];
        UpdateSystemOutputPreview();

        if (initCompleted)
        {
            AudioDeviceSettingsService.Instance.SelectSystemOut(systemOutId);
        }
    }

    private void AudioDeviceAutoFollowOSClick(object sender, RoutedEventArgs e)
    {
        if (!initCompleted)
        {
            return;
        }

        bool isEnabled = AudioDeviceAutoFollowOS.IsChecked.GetValueOrDefault();
        AudioDeviceSettingsService.Instance.SetAutoFollowOs(isEnabled);
    }

    private MMDevice? TryGetDevice(string id)
    {
        return AudioDeviceLookup.GetDevice(App.DeviceEnumerator, id);
    }

    private static string ExtractGuid(string endpointId)
    {
        return AudioDevicePresentationModel.ExtractGuid(endpointId);
    }

    /// <summary>
    /// Lifecycle-guarded audio refresh. Device scanning, source selection, capture startup,
    /// stop/dispose calls, and VU event subscriptions are serialized so a rapid close/reopen
    /// cannot make them race a disposal or leak a newly started WaveInEvent. Control state is
    /// still updated on the WPF dispatcher, and the async method observes cancellation after
    /// each awaited phase before publishing state that would touch a torn-down control.
    /// </summary>
    private async Task RefreshAudioOptionsAsync()
    {
        // The version is read before waiting on the gate. If the page is closed or reopened while
        // this call waits, the versions differ and the call returns without touching anything.
        int lifecycleVersion = Volatile.Read(in _audioLifecycleVersion);
        await _audioLifecycleGate.WaitAsync().ConfigureAwait(true);
        // The caller's flag values are saved so the finally block restores them exactly, rather
        // than forcing them to true.
        bool previousInitCompleted = initCompleted;
        bool previousLoading = _isLoading;

        try
        {
            if (Volatile.Read(in _audioOptionsClosed) != 0
                || lifecycleVersion != Volatile.Read(in _audioLifecycleVersion))
            {
                return;
            }

            // Use the established reentrancy boundary while device discovery and
            // snapshot construction are awaited off the UI thread. The finally block
            // restores these values after the refresh reaches its own exit point.
            initCompleted = false;
            _isLoading = true;
            DetachSelectionHandlers();
            StopSystemOutputPreview();
            // The old capture is fully stopped before devices are scanned, so at most one
            // WaveInEvent is open at a time.
            await StopMicrophonePreviewCoreAsync().ConfigureAwait(true);

            // Resolve the persisted endpoint identities off the WPF thread before
            // the snapshot is built.
            await Task.Run(AudioDeviceStartupResolver.EnsureResolved).ConfigureAwait(true);

            // These values are read after EnsureResolved, so they reflect the resolved endpoint
            // identities. They are passed to the background build as plain values.
            var recording = AppContext.Settings.RecordingSetting;
            string requestedMicId = recording.Id;
            string requestedMicName = recording.MicName;
            string requestedSystemOutId = recording.SystemOutId;
            string requestedSystemOutName = recording.SystemOutName;
            bool isAutoFollowOS = recording.IsAudioDeviceAutoFollowOS;
            string noneText = AppResources.None;

            AudioOptionsSnapshot snapshot = await Task
                .Run(() => BuildAudioOptionsSnapshot(
                    requestedMicId,
                    requestedMicName,
                    requestedSystemOutId,
                    requestedSystemOutName,
                    isAutoFollowOS,
                    noneText))
                .ConfigureAwait(true);

            // Closing during the background build stops the refresh here, before controls are
            // touched. The finally block still runs.
            if (Volatile.Read(in _audioOptionsClosed) != 0
                || lifecycleVersion != Volatile.Read(in _audioLifecycleVersion))
            {
                return;
            }

            // The combo boxes are filled while their handlers are detached and initCompleted is
            // false, so no selection handler or save runs.
            ApplyAudioOptionsSnapshot(snapshot, noneText);

            // When the snapshot holds the "null" no-microphone marker, no capture is started and
            // the meter keeps the reset left by the stop above.
            if (snapshot.MicId != "null")
            {
                WaveInEvent newWaveIn = await Task
                    .Run(() => CreateAndStartWaveIn(snapshot.WaveInDeviceNumber))
                    .ConfigureAwait(true);

                if (Volatile.Read(in _audioOptionsClosed) != 0
                    || lifecycleVersion != Volatile.Read(in _audioLifecycleVersion))
                {
                    // Nothing else holds the capture started just now, so it is stopped and
                    // disposed here when the page closed during startup.
                    await Task.Run(() => StopAndDisposeWaveIn(newWaveIn)).ConfigureAwait(true);
                    return;
                }

                // The field is published only after the final check, so the close path's
                // StopMicrophonePreviewCoreAsync finds and stops it.
                waveIn = newWaveIn;
                lastDataTimestamp = DateTime.UtcNow;
                StartWaveInWatchdog();
            }
        }
        finally
        {
            try
            {
                // Handlers are reattached only while the page is open, so closed controls are left
                // without selection callbacks.
                if (Volatile.Read(in _audioOptionsClosed) == 0)
                {
                    AttachSelectionHandlers();
                }

                // The flags are restored on every exit, including early returns and exceptions, so
                // the page never stays stuck with saving suppressed.
                initCompleted = previousInitCompleted;
                _isLoading = previousLoading;
            }
            finally
            {
                // The gate is released in an inner finally, so it is freed even if reattaching
                // handlers throws. Otherwise every later refresh would wait forever.
                _audioLifecycleGate.Release();
            }
        }
    }

    /// <summary>
    /// Coalesces device change notifications. Only one refresh is in flight/queued, and it
    /// is dispatched at background priority on the WPF dispatcher.
    /// </summary>
    private void QueueRefreshAudioOptions()
    {
        if (Volatile.Read(in _audioOptionsClosed) != 0)
        {
            return;
        }

        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        // The flag goes from 0 to 1 only for the first caller. If three events arrive in a burst,
        // the first queues a refresh and the other two return here. The flag clears only when that
        // refresh ends, so events during it are dropped rather than queued again.
        if (Interlocked.CompareExchange(ref _audioOptionsRefreshQueued, 1, 0) != 0)
        {
            return;
        }

        // Passing an async method to InvokeAsync yields an operation whose task completes once the
        // method starts, and which carries the refresh's own task.
        DispatcherOperation<Task> operation = dispatcher.InvokeAsync(
            RefreshAudioOptionsAsync,
            DispatcherPriority.Background);

        _ = ObserveRefreshAudioOptionsAsync(operation.Task);
    }

    private async Task ObserveRefreshAudioOptionsAsync(Task<Task> operationTask)
    {
        try
        {
            // The outer await finishes when the dispatcher has started the refresh, and the inner
            // await finishes when the refresh itself ends.
            await (await operationTask.ConfigureAwait(true)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        finally
        {
            // Cleared even when the refresh fails, so later device changes can queue again.
            Interlocked.Exchange(ref _audioOptionsRefreshQueued, 0);
        }
    }

    /// <summary>
    /// Retires the watchdog before a new capture can be installed, detaches events first
    /// so no stopping-thread callback can mutate disposed controls, then performs the
    /// potentially blocking device stop/dispose once for the whole generation replacement or
    /// close. The UI-only meter reset is scheduled after the lifecycle continuation.
    /// </summary>
    private async Task StopMicrophonePreviewCoreAsync()
    {
        // The watchdog fields are swapped out before cancelling, so a watchdog installed later by
        // a new refresh is never cancelled by this call.
        CancellationTokenSource? watchdogTokenToDispose = watchdogToken;
        Task watchdogTaskToObserve = watchdogTask;
        watchdogToken = null;
        watchdogTask = Task.CompletedTask;
        watchdogTokenToDispose?.Cancel();

        WaveInEvent? currentWaveIn = waveIn;
        waveIn = null;
        var stopDeviceTask = Task.CompletedTask;

        if (currentWaveIn is not null)
        {
            // Events are detached before stopping, so this capture posts no more meter updates and
            // its RecordingStopped does not schedule a second dispose.
            currentWaveIn.DataAvailable -= OnDataAvailable;
            currentWaveIn.RecordingStopped -= OnRecordingStopped;
            stopDeviceTask = Task.Run(() => StopAndDisposeWaveIn(currentWaveIn));
        }

        try
        {
            // Cancellation is the expected way the watchdog exits, so only
            // OperationCanceledException is absorbed. Other exceptions propagate to the caller.
            await watchdogTaskToObserve.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Caller-requested retirement of the watchdog's polling delay.
        }
        finally
        {
            // The token source is disposed only after the watchdog task has finished, so the
            // watchdog never observes a disposed source.
            watchdogTokenToDispose?.Dispose();
        }

        // The meter is reset only after the device has stopped, so a late sample cannot redraw it
        // afterwards.
        await stopDeviceTask.ConfigureAwait(true);
        await Dispatcher.InvokeAsync(ResetMicVolumeMeter);
    }

    #endregion
}

/*
 * Manages two parts of a settings screen: audio capture with device selection and a live
 * microphone level meter, and the display board's background and idle screen.
 * BuildAudioOptionsSnapshot reads the active devices into a snapshot without touching any control,
 * and ApplyAudioOptionsSnapshot then writes that snapshot into the combo boxes, the shared
 * RecordingSetting and the level meter. A WaveInEvent records from the chosen microphone, and a
 * watchdog asks for a device refresh once that feed stalls. The background controls are filled
 * from settings inside a loading flag, so their change handlers do not save the values back. After
 * a real edit, PersistBackgroundSettings rebuilds the settings object, saves it and bumps a
 * version number that makes any open media-history menu ignore clicks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

using MessageBox = System.Windows.MessageBox;

using ZalreLia;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Speech;
using ZalreLia.UI;
using ZalreLia.UI.Settings;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia
{
    /// <summary>
    /// UserControlSetting.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControlSetting : UserControl
    {
        /// <summary>
        /// Stops and disposes one WaveInEvent at most once, however many callers reach it. A null
        /// argument does nothing.
        /// </summary>
        private void StopAndDisposeWaveIn(WaveInEvent waveInToStop)
        {
            if (waveInToStop is null)
            {
                return;
            }

            // waveInDisposalStates hands back the same state object for the same instance,
            // creating it on the first request, so concurrent callers share one flag.
            var disposalState = waveInDisposalStates.GetValue(
                waveInToStop,
                static _ => new WaveInDisposalState());
            // Interlocked.Exchange sets the flag and returns its old value in one atomic step, so
            // only the first caller sees 0 and goes on; later callers return at once.
            if (Interlocked.Exchange(ref disposalState.IsDisposingOrDisposed, 1) != 0)
            {
                return;
            }

            // Signalled by OnStopped once the device reports that recording has ended; the using
            // disposes it when the method returns.
            using var recordingStoppedSignal = new ManualResetEventSlim(false);
            void OnStopped(object? _, StoppedEventArgs __)
            {
                recordingStoppedSignal.Set();
            }
            try
            {
                // The class's own handlers are removed before stopping, so the final buffers and
                // the stop event this call causes never reach OnDataAvailable or
                // OnRecordingStopped.
                waveInToStop.DataAvailable -= OnDataAvailable;
                waveInToStop.RecordingStopped -= OnRecordingStopped;
                waveInToStop.RecordingStopped += OnStopped;
                waveInToStop.StopRecording();
                // Waits at most two seconds for the stop to complete. A timeout is only logged,
                // and the device is disposed anyway in the finally block.
                if (!recordingStoppedSignal.Wait(TimeSpan.FromSeconds(2)))
                {
                    ClsLog.Warn("WaveInEvent stop completion timed out; disposing after the wait period.");
                }
            }
            catch (Exception exception)
            {
                ClsLog.Warn(exception.ToString());
            }
            finally
            {
                // Unsubscribing here, before the using disposes the signal, keeps a late
                // RecordingStopped from setting an event that no longer exists.
                waveInToStop.RecordingStopped -= OnStopped;
                // Dispose has its own try so that its failure is logged rather than thrown out of
                // the finally block.
                try
                {
                    waveInToStop.Dispose();
                }
                catch (Exception exception)
                {
                    ClsLog.Warn(exception.ToString());
                }
            }
        }

        /// <summary>
        /// Returns a WaveInEvent that is already recording on the given WaveIn device number. The
        /// caller owns it and must release it through StopAndDisposeWaveIn.
        /// </summary>
        private WaveInEvent CreateAndStartWaveIn(int deviceNumber)
        {
            var created = new WaveInEvent { DeviceNumber = deviceNumber };
            try
            {
                created.DataAvailable += OnDataAvailable;
                created.RecordingStopped += OnRecordingStopped;
                created.StartRecording();
                return created;
            }
            catch
            {
                created.DataAvailable -= OnDataAvailable;
                created.RecordingStopped -= OnRecordingStopped;
                StopAndDisposeWaveIn(created);
                throw;
            }
        }

        /// <summary>
        /// Lists the active capture and render endpoints and settles which one of each is selected.
        /// It also reads the chosen microphone's volume and WaveIn number. It reads no controls and
        /// no fields, so all results travel in the returned snapshot.
        /// </summary>
        private AudioOptionsSnapshot BuildAudioOptionsSnapshot(
            string requestedMicId,
            string requestedMicName,
            string requestedSystemOutId,
            string requestedSystemOutName,
            bool isAutoFollowOS,
            string noneText)
        {
            var snapshot = new AudioOptionsSnapshot
            {
                MicId = requestedMicId,
                MicName = requestedMicName,
                SystemOutId = requestedSystemOutId,
                SystemOutName = requestedSystemOutName,
                IsAutoFollowOS = isAutoFollowOS
            };

            // One enumerator serves both listings and the default-device lookups, and the using
            // disposes it on return.
            using var deviceEnumerator = new MMDeviceEnumerator();
            var microphones = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            foreach (var device in microphones)
            {
                snapshot.Microphones.Add(
                    AudioDevicePresentation.Create(
                        device,
                        AudioDeviceLookup.GetFriendlyName(device, UnknownDeviceName),
                        DataFlow.Capture));
            }

            // A saved microphone that is no longer listed is replaced by the default console
            // capture device, or by "null" when there is no default.
            var resolvedMicrophone = ResolveSelectedDevice(
                deviceEnumerator,
                DataFlow.Capture,
                snapshot.Microphones,
                snapshot.MicId,
                snapshot.MicName,
                noneText);
            snapshot.MicId = resolvedMicrophone.Id;
            snapshot.MicName = resolvedMicrophone.Name;

            var outputs = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            foreach (var device in outputs)
            {
                snapshot.SystemOutputs.Add(
                    AudioDevicePresentation.Create(
                        device,
                        AudioDeviceLookup.GetFriendlyName(device, UnknownDeviceName),
                        DataFlow.Render));
            }

            var resolvedOutput = ResolveSelectedDevice(
                deviceEnumerator,
                DataFlow.Render,
                snapshot.SystemOutputs,
                snapshot.SystemOutId,
                snapshot.SystemOutName,
                noneText);
            snapshot.SystemOutId = resolvedOutput.Id;
            snapshot.SystemOutName = resolvedOutput.Name;

            // "null" is the string sentinel for "no device", so volume and WaveIn number are
            // looked up only for a real selection.
            if (snapshot.MicId != "null")
            {
                // The match ignores case to agree with ResolveSelectedDevice. If the ID came from
                // a default that was not listed as active, nothing is found and MicVolume and
                // WaveInDeviceNumber stay as the snapshot's initial values.
                var selectedDevice = microphones.FirstOrDefault(device =>
                    string.Equals(device.ID, snapshot.MicId, StringComparison.OrdinalIgnoreCase));
                if (selectedDevice is not null)
                {
                    try
                    {
                        // MasterVolumeLevelScalar runs from 0 to 1, so it is scaled to the
                        // slider's 0–100 range; for example, 0.42 becomes 42.
                        snapshot.MicVolume = selectedDevice.AudioEndpointVolume.MasterVolumeLevelScalar * 100f;
                    }
                    catch (Exception exception)
                    {
                        // A failed volume read is only logged, so MicVolume keeps its initial
                        // value and the apply step shows the volume controls only when a float is
                        // present.
                        ClsLog.Warn(exception.ToString());
                    }

                    // Core Audio endpoint IDs and WaveIn device numbers are separate numberings,
                    // so the endpoint's friendly name is used to find the WaveIn number to record
                    // from.
                    snapshot.WaveInDeviceNumber = FindWaveInDeviceNumber(
                        AudioDeviceLookup.GetFriendlyName(selectedDevice, UnknownDeviceName));
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Keeps the saved selection when it is the "null" sentinel or an ID still among the
        /// options, compared without regard to case. Otherwise it falls back to the default console
        /// endpoint for the flow.
        /// </summary>
        private static (string Id, string Name) ResolveSelectedDevice(
            MMDeviceEnumerator deviceEnumerator,
            DataFlow flow,
            List<AudioDeviceOption> options,
            string selectedId,
            string selectedName,
            string noneText)
        {
            var selectedDeviceStillExists = string.Equals(selectedId, "null", StringComparison.OrdinalIgnoreCase) || options.Any(option =>
                string.Equals(option.Id, selectedId, StringComparison.OrdinalIgnoreCase));
            // An empty ID never counts as a selection, so a first run with no saved device gets
            // the system default.
            if (!string.IsNullOrEmpty(selectedId) && selectedDeviceStillExists)
            {
                return (selectedId, selectedName);
            }

            try
            {
                var defaultDevice = deviceEnumerator.GetDefaultAudioEndpoint(flow, Role.Console);
                return (defaultDevice.ID, AudioDeviceLookup.GetFriendlyName(defaultDevice, noneText));
            }
            catch
            {
                return ("null", noneText);
            }
        }

        /// <summary>
        /// Maps a friendly name to a WaveIn device number by checking whether each device's
        /// ProductName appears inside the name. It returns -1 for an empty name or when nothing
        /// matches.
        /// </summary>
        private static int FindWaveInDeviceNumber(string? selectedFriendlyName)
        {
            if (string.IsNullOrEmpty(selectedFriendlyName))
            {
                return -1;
            }

            var waveInDeviceNumber = -1;
            // The scan starts at -1 so that index -1 is checked too. Every match overwrites the
            // previous one, so the highest matching index wins; for example, if indexes 0 and 2
            // both match, the result is 2.
            for (var waveInIndex = -1; waveInIndex < WaveInEvent.DeviceCount; waveInIndex++)
            {
                var capabilities = WaveInEvent.GetCapabilities(waveInIndex);
                if (selectedFriendlyName.Contains(capabilities.ProductName))
                {
                    waveInDeviceNumber = waveInIndex;
                }
            }

            return waveInDeviceNumber;
        }

        /// <summary>
        /// Writes a snapshot to the UI and to the shared recording settings. It also updates the
        /// board's device caption and shows or hides the volume controls. It touches controls, so
        /// it has to run on the UI thread.
        /// </summary>
        private void ApplyAudioOptionsSnapshot(AudioOptionsSnapshot snapshot, string noneText)
        {
            AudioDeviceAutoFollowOS.IsChecked = snapshot.IsAutoFollowOS;
            MicSelection.Items.Clear();
            SystemOutSelection.Items.Clear();

            // Each ID list starts with "null" at index 0, matching the None item added first to
            // its combo box, so a list index always equals the combo box index.
            micIds = new List<string> { "null" };
            systemOutIds = new List<string> { "null" };

            MicSelection.Items.Add(AudioDevicePresentation.None(noneText));
            SystemOutSelection.Items.Add(AudioDevicePresentation.None(noneText));

            foreach (var microphone in snapshot.Microphones)
            {
                micIds.Add(microphone.Id);
                MicSelection.Items.Add(microphone);
            }

            foreach (var output in snapshot.SystemOutputs)
            {
                systemOutIds.Add(output.Id);
                SystemOutSelection.Items.Add(output);
            }

            micId = snapshot.MicId;
            micName = snapshot.MicName;
            systemOutId = snapshot.SystemOutId;
            systemOutName = snapshot.SystemOutName;

            // The resolved devices are written into the in-memory settings here, and each Enable
            // flag is true exactly when its ID is not the sentinel. Nothing is saved to disk at
            // this point.
            var recordingSetting = AppContext.Settings.RecordingSetting;
            recordingSetting.Id = micId;
            recordingSetting.MicName = micName;
            recordingSetting.IsMicEnable = micId != "null";
            recordingSetting.SystemOutId = systemOutId;
            recordingSetting.SystemOutName = systemOutName;
            recordingSetting.IsSystemOutEnable = systemOutId != "null";

            // IndexOf gives -1 when the ID is not in the list, which leaves the combo box with no
            // selection.
            MicSelection.SelectedIndex = micIds.IndexOf(micId);
            SystemOutSelection.SelectedIndex = systemOutIds.IndexOf(systemOutId);

            UpdateSystemOutputPreview();
            MainWindow.Instance?.SetPrimaryBoardAudioInformation(
                string.Format(Properties.Resources.DeviceInfo, micName, systemOutName));

            // The volume controls appear only for a real microphone whose volume could be read.
            // Both branches reset the meter so no earlier level stays on screen.
            if (snapshot.MicId != "null" && snapshot.MicVolume is float microphoneVolume)
            {
                MicVolumeText.Text = Convert.ToInt32(microphoneVolume).ToString();
                MicVolumeSlider.Value = microphoneVolume;
                MicVolumeMeterPanel.Visibility = Visibility.Visible;
                MicVolumeLabel.Visibility = Visibility.Visible;
                MicVolumeText.Visibility = Visibility.Visible;
                MicVolumeSlider.Visibility = Visibility.Visible;
                ResetMicVolumeMeter();
            }
            else
            {
                MicVolumeText.Text = "0";
                MicVolumeSlider.Value = 0;
                MicVolumeMeterPanel.Visibility = Visibility.Collapsed;
                MicVolumeLabel.Visibility = Visibility.Collapsed;
                MicVolumeText.Visibility = Visibility.Collapsed;
                MicVolumeSlider.Visibility = Visibility.Collapsed;
                ResetMicVolumeMeter();
            }
        }

        /// <summary>
        /// Draws a level in dBFS as a filled bar. The value is clamped between MicPreviewMinDbfs
        /// and 0, so negative infinity (digital silence) draws an empty bar and anything above 0
        /// draws a full one.
        /// </summary>
        private void UpdateMicVolumeMeter(double dbfs)
        {
            if (MicVolumeFill is null)
            {
                return;
            }

            var clampedDbfs = double.IsNegativeInfinity(dbfs)
                ? MicPreviewMinDbfs
                : Math.Max(MicPreviewMinDbfs, Math.Min(MicPreviewMaxDbfs, dbfs));
            // The ratio is the clamped level's distance above the minimum divided by 60, and it
            // scales the track's current ActualWidth.
            var ratio = (clampedDbfs - MicPreviewMinDbfs) / 60;
            MicVolumeFill.Width = ratio * MicVolumeMeterTrack.ActualWidth;
            MicVolumeFill.Background = GetMicVolumeMeterBrush(clampedDbfs);
        }

        private void ResetMicVolumeMeter()
        {
            if (MicVolumeFill is null)
            {
                return;
            }

            MicVolumeFill.Width = 0;
            MicVolumeFill.Background = MicPreviewLowBrush;
        }

        /// <summary>
        /// Below the recommended minimum the bar uses the low brush, up to and including the
        /// recommended maximum the recommended brush, and above that the high brush.
        /// </summary>
        private static Brush GetMicVolumeMeterBrush(double dbfs)
        {
            if (dbfs < MicPreviewRecommendedMinDbfs)
            {
                return MicPreviewLowBrush;
            }

            if (dbfs <= MicPreviewRecommendedMaxDbfs)
            {
                return MicPreviewRecommendedBrush;
            }

            return MicPreviewHighBrush;
        }

        /// <summary>
        /// Starts a background loop that checks once a second whether audio data is still arriving.
        /// It queues one device refresh and ends the first time the feed has been silent for three
        /// seconds or more.
        /// </summary>
        private void StartWaveInWatchdog()
        {
            try
            {
                // Each call creates a new token source and stores it in watchdogToken, so
                // cancelling the current one stops this loop.
                watchdogToken = new CancellationTokenSource();
                var token = watchdogToken.Token;

                watchdogTask = Task.Run(async () =>
                {
                    try
                    {
                        var checkInterval = TimeSpan.FromSeconds(1);
                        while (!token.IsCancellationRequested)
                        {
                            await Task.Delay(checkInterval, token);

                            // lastDataTimestamp is in UTC and compared with UtcNow. Volatile.Read
                            // is used because this check runs on a thread-pool thread while waveIn
                            // is replaced elsewhere, and with no recorder present a silence does
                            // not count as a stall.
                            if ((DateTime.UtcNow - lastDataTimestamp).TotalSeconds >= 3 && Volatile.Read(ref waveIn) is not null)
                            {
                                QueueRefreshAudioOptions();
                                // The loop returns after queuing a refresh, so one stall triggers
                                // exactly one refresh request from this watchdog.
                                return;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // 正常終了
                    }
                }, token);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Copies the stored background settings into the controls while loadingBackgroundSettings
        /// is true. That flag makes the change handlers skip saving, so loading never writes the
        /// values straight back.
        /// </summary>
        private void LoadBackgroundSettings(
            StreammingPanelProperties properties)
        {
            // An open media-history menu is closed, and the version bump on the next line makes
            // clicks on menus built before this load do nothing.
            boardMediaHistoryMenu?.IsOpen = false;

            backgroundSelectionVersion++;

            loadingBackgroundSettings = true;

            try
            {
                var background = properties.Background
                    ?? new BoardBackgroundSettings();

                // Image and Video share combo box index 1 because the kind is worked out again
                // from the file extension when saving; every other kind shows as index 0.
                BackgroundKindSelector.SelectedIndex =
                    background.Kind
                    is BoardBackgroundKind.Image
                    or BoardBackgroundKind.Video
                        ? 1
                        : 0;

                BackgroundMediaPath.Text = background.MediaPath ?? string.Empty;

                // Enum values that are not defined, for example from an edited settings file, fall
                // back to a default so that no out-of-range index is set.
                BackgroundMediaLayoutSelector.SelectedIndex =
                    Enum.IsDefined(background.MediaLayout)
                        ? (int)background.MediaLayout
                        : (int)BoardMediaLayout.Cover;

                SleepDisplaySelector.SelectedValue =
                    Enum.IsDefined(background.SleepDisplay)
                        ? background.SleepDisplay
                        : BoardSleepDisplay.None;

                SleepMediaPath.Text = background.SleepMediaPath ?? string.Empty;

                SleepMediaLayoutSelector.SelectedIndex =
                    Enum.IsDefined(background.SleepMediaLayout)
                        ? (int)background.SleepMediaLayout
                        : (int)BoardMediaLayout.Cover;

                SleepAfterSecondsBox.Value = background.EffectiveSleepAfterSeconds;

                ClearMessagesOnSleepSwitch.IsChecked =
                    background.ClearMessagesOnSleep;

                ClockTimeFormatSelector.SelectedIndex =
                    Enum.IsDefined(background.ClockTimeFormat)
                        ? (int)background.ClockTimeFormat
                        : (int)BoardClockTimeFormat.Hhmm;

                ClockDateFormatSelector.SelectedIndex =
                    Enum.IsDefined(background.ClockDateFormat)
                        ? (int)background.ClockDateFormat
                        : (int)BoardClockDateFormat.None;

                ClockProtectionSelector.SelectedIndex =
                    Enum.IsDefined(background.ClockProtection)
                        ? (int)background.ClockProtection
                        : (int)BoardClockProtection.Standard;

                // The saved font is added if absent, so that SelectedItem can match it before the
                // installed-font list has loaded.
                if (!ClockFontSelector.Items.Contains(
                        background.EffectiveClockFontFamily))
                {
                    ClockFontSelector.Items.Add(
                        background.EffectiveClockFontFamily);
                }

                ClockFontSelector.SelectedItem =
                    background.EffectiveClockFontFamily;

                // ??= starts the font enumeration only once for the control's lifetime, and later
                // loads reuse the same task.
                clockFontsLoading ??= PopulateClockFontsAsync();

                UpdateBackgroundOptionsVisibility();
            }
            finally
            {
                loadingBackgroundSettings = false;
            }
        }

        /// <summary>
        /// Rebuilds the background settings object from the current controls and replaces the
        /// stored one. It does nothing while controls are being filled.
        /// </summary>
        private void SaveBackgroundSettings()
        {
            if (loadingBackgroundSettings)
            {
                return;
            }

            // The combo box indexes are cast straight to the enums, so each combo box's item order
            // must follow its enum's value order.
            AppContext.Settings.StreammingPanelProperties.Background =
                new BoardBackgroundSettings
                {
                    Kind =
                        BackgroundKindSelector.SelectedIndex == 1
                            ? BoardBackgroundView.IsVideo(
                                BackgroundMediaPath.Text)
                                ? BoardBackgroundKind.Video
                                : BoardBackgroundKind.Image
                            : BoardBackgroundKind.None,

                    MediaPath = BackgroundMediaPath.Text,

                    MediaLayout =
                        BackgroundMediaLayoutSelector.SelectedIndex >= 0
                            ? (BoardMediaLayout)
                              BackgroundMediaLayoutSelector.SelectedIndex
                            : BoardMediaLayout.Cover,

                    SleepDisplay =
                        SelectedSleepDisplay,

                    SleepMediaPath =
                        SleepMediaPath.Text,

                    SleepMediaLayout =
                        SleepMediaLayoutSelector.SelectedIndex >= 0
                            ? (BoardMediaLayout)
                              SleepMediaLayoutSelector.SelectedIndex
                            : BoardMediaLayout.Cover,

                    SleepAfterSeconds =
                        ClampNumberBoxValue(
                            SleepAfterSecondsBox,
                            5,
                            24 * 60 * 60,
                            60),

                    ClearMessagesOnSleep =
                        ClearMessagesOnSleepSwitch.IsChecked ?? false,

                    ClockTimeFormat =
                        (BoardClockTimeFormat)Math.Max(
                            0,
                            ClockTimeFormatSelector.SelectedIndex),

                    ClockDateFormat =
                        (BoardClockDateFormat)Math.Max(
                            0,
                            ClockDateFormatSelector.SelectedIndex),

                    ClockFontFamily =
                        SelectedClockFontFamily,

                    ClockProtection =
                        ClockProtectionSelector.SelectedIndex >= 0
                            ? (BoardClockProtection)
                              ClockProtectionSelector.SelectedIndex
                            : BoardClockProtection.Standard,

                    MediaHistory =
                        AppContext.Settings.StreammingPanelProperties.Background?.GetMediaHistory()
                        ?? new List<string>()
                };
        }

        /// <summary>
        /// Shows only the rows that matter for the current choices: the media row for a non-None
        /// background, the sleep media row for Media, and the timeout for any idle screen. The
        /// clear-messages option appears for Media or Clock, and the clock settings for Clock only.
        /// </summary>
        private void UpdateBackgroundOptionsVisibility()
        {
            BackgroundMediaRow.Visibility =
                BackgroundKindSelector.SelectedIndex > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            var sleepDisplay = SelectedSleepDisplay;

            SleepMediaRow.Visibility =
                sleepDisplay == BoardSleepDisplay.Media
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            SleepTimeoutRow.Visibility =
                sleepDisplay == BoardSleepDisplay.None
                    ? Visibility.Collapsed
                    : Visibility.Visible;

            ClearMessagesOnSleepRow.Visibility =
                sleepDisplay is BoardSleepDisplay.Media or BoardSleepDisplay.Clock
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            ClockSettingsRow.Visibility =
                sleepDisplay == BoardSleepDisplay.Clock
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            // The clock preview is drawn for one fixed sample moment, so only the chosen formats
            // and font change what it shows.
            ClockPreview.SetFontFamily(SelectedClockFontFamily);
            ClockPreview.Update(
                new DateTime(2026, 10, 23, 15, 5, 0),
                (BoardClockTimeFormat)ClockTimeFormatSelector.SelectedIndex,
                (BoardClockDateFormat)ClockDateFormatSelector.SelectedIndex);
        }

        /// <summary>
        /// Handles changes from the background combo boxes. It ignores changes made before
        /// initialisation ends or while settings are being loaded, so programmatic updates are not
        /// saved back.
        /// </summary>
        private void BackgroundSelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (!initCompleted || loadingBackgroundSettings)
            {
                return;
            }

            UpdateBackgroundOptionsVisibility();
            PersistBackgroundSettings();
        }

        /// <summary>
        /// Anything that is not a BoardSleepDisplay, including no selection, reads as None.
        /// </summary>
        private BoardSleepDisplay SelectedSleepDisplay
            => SleepDisplaySelector.SelectedValue is BoardSleepDisplay display
                ? display
                : BoardSleepDisplay.None;

        /// <summary>
        /// Falls back to Segoe UI when nothing is selected or the selected item is not a string.
        /// </summary>
        private string SelectedClockFontFamily
            => ClockFontSelector.SelectedItem as string ?? "Segoe UI";

        /// <summary>
        /// Fills the font combo box with the installed font families while keeping the current
        /// choice selected. The enumeration runs on a thread-pool thread, and the control updates
        /// run after the await on the calling context.
        /// </summary>
        private async Task PopulateClockFontsAsync()
        {
            var installedFonts = await Task.Run(() =>
                GetFontFamiliesSafe().Keys.ToArray());
            // Stops if the dispatcher is shutting down while the fonts are being enumerated, so
            // controls are not touched during shutdown.
            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }

            // The earlier flag value is restored afterwards instead of being cleared, so a load
            // already in progress stays suppressed. Setting the flag stops the clear-and-refill
            // from counting as a user change.
            var wasLoading = loadingBackgroundSettings;
            loadingBackgroundSettings = true;
            try
            {
                var selected = SelectedClockFontFamily;
                ClockFontSelector.Items.Clear();
                // The current choice and Segoe UI are appended so both are always present.
                // Distinct keeps one entry per name regardless of case, and the list is sorted the
                // same way.
                foreach (var family in installedFonts
                    .Append(selected)
                    .Append("Segoe UI")
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase))
                {
                    ClockFontSelector.Items.Add(family);
                }

                // First cannot fail because the selected name was appended above. The
                // case-insensitive match finds whichever casing Distinct kept.
                ClockFontSelector.SelectedItem = ClockFontSelector.Items
                    .Cast<string>()
                    .First(name =>
                        string.Equals(
                            name,
                            selected,
                            StringComparison.CurrentCultureIgnoreCase));
            }
            finally
            {
                loadingBackgroundSettings = wasLoading;
            }
        }

        /// <summary>
        /// Opens a modal clock preview owned by this control's window, using the same fallbacks as
        /// saving for missing selections. Without a picked colour the preview background is black.
        /// </summary>
        private void ClockMotionPreviewClick(object sender, RoutedEventArgs e)
        {
            var previewWindow = new ClockMotionPreviewWindow(
                new SolidColorBrush(
                    this.ColorPicker.SelectedColor ?? Colors.Black),
                (BoardClockTimeFormat)Math.Max(
                    0,
                    ClockTimeFormatSelector.SelectedIndex),
                (BoardClockDateFormat)Math.Max(
                    0,
                    ClockDateFormatSelector.SelectedIndex),
                ClockProtectionSelector.SelectedIndex >= 0
                    ? (BoardClockProtection)
                      ClockProtectionSelector.SelectedIndex
                    : BoardClockProtection.Standard,
                SelectedClockFontFamily,
                null)
            {
                Owner = Window.GetWindow(this)
            };
            previewWindow.ShowDialog();
        }

        /// <summary>
        /// Number-box edits are saved only after initialisation and outside loading, so values set
        /// by LoadBackgroundSettings are not written back.
        /// </summary>
        private void SleepAfterSecondsChanged(object sender, EventArgs e)
        {
            if (initCompleted && !loadingBackgroundSettings)
            {
                PersistBackgroundSettings();
            }
        }

        private void ClearMessagesOnSleepClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted && !loadingBackgroundSettings)
            {
                PersistBackgroundSettings();
            }
        }

        /// <summary>
        /// Saves the background settings after a user change. It returns at once during page
        /// loading or settings loading, which also stops a re-entrant call.
        /// </summary>
        private void PersistBackgroundSettings()
        {
            if (_isLoading || loadingBackgroundSettings)
            {
                return;
            }

            // The flag is raised while the sleep timeout is clamped to between 5 and 86,400
            // seconds, so the value change caused by clamping does not re-enter through
            // SleepAfterSecondsChanged.
            loadingBackgroundSettings = true;
            try
            {
                ClampNumberBoxValue(
                    SleepAfterSecondsBox,
                    5,
                    24 * 60 * 60,
                    60);
            }
            finally
            {
                loadingBackgroundSettings = false;
            }

            // Bumping the version makes history menus built before this save ignore clicks.
            backgroundSelectionVersion++;

            // The steps run in order: build the settings object, write the settings to storage,
            // then refresh the open panels so they show what was saved.
            SaveBackgroundSettings();
            AppContext.SaveSettings();
            RefreshOpenedPanelUIs();
        }

        private void ChooseBackgroundMediaClick(
            object sender,
            RoutedEventArgs e)
        {
            ChooseBoardMedia(sleep: false);
        }

        private void ChooseSleepMediaClick(
            object sender,
            RoutedEventArgs e)
        {
            ChooseBoardMedia(sleep: true);
        }

        private void ChooseBackgroundHistoryClick(
            object sender,
            RoutedEventArgs e)
        {
            ShowBoardMediaHistory((Button)sender, sleep: false);
        }

        private void ChooseSleepHistoryClick(
            object sender,
            RoutedEventArgs e)
        {
            ShowBoardMediaHistory((Button)sender, sleep: true);
        }

        /// <summary>
        /// Replaces any open history menu with a new one built from the current history and opens
        /// it just below the clicked button.
        /// </summary>
        private void ShowBoardMediaHistory(
            Button button,
            bool sleep)
        {
            boardMediaHistoryMenu?.IsOpen = false;
            boardMediaHistoryMenu = CreateBoardMediaHistoryMenu(sleep);
            boardMediaHistoryMenu.PlacementTarget = button;
            boardMediaHistoryMenu.Placement = PlacementMode.Bottom;
            boardMediaHistoryMenu.IsOpen = true;
        }

        /// <summary>
        /// Builds a menu of previously chosen media, or one disabled line when there is no history.
        /// Each item applies its path as the background or idle-screen media depending on sleep.
        /// </summary>
        private ContextMenu CreateBoardMediaHistoryMenu(bool sleep)
        {
            var menu = new ContextMenu
            {
                MaxHeight = 400,
                MaxWidth = 480
            };

            var history = AppContext.Settings
                .StreammingPanelProperties
                .Background
                ?.GetMediaHistory();

            if (history is null || history.Count == 0)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = "履歴はありません",
                    IsEnabled = false
                });
                return menu;
            }

            // The settings version and the signed-in user are captured when the menu is built, so
            // each item click can check they have not changed since.
            var version = backgroundSelectionVersion;
            var sessionUser = AppContext.User;

            foreach (var path in history)
            {
                var header = new StackPanel
                {
                    MaxWidth = 420
                };

                header.Children.Add(
                    new TextBlock
                    {
                        Text =
                            (BoardBackgroundView.IsVideo(path)
                                ? "動画："
                                : "画像：")
                            + Path.GetFileName(path),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                header.Children.Add(
                    new TextBlock
                    {
                        Text = path,
                        FontSize = 11,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                // Tag and ToolTip both hold the full path, since the two header lines are trimmed
                // with an ellipsis.
                var item = new MenuItem
                {
                    Header = header,
                    ToolTip = path,
                    Tag = path
                };

                item.Click += async (_, _) =>
                {
                    // A click is dropped if the settings section is hidden or still initialising
                    // or loading, if settings were reloaded or saved since the menu was built, or
                    // if a different user object is now signed in.
                    if (!BackgroundSettingsSection.IsVisible ||
                        !initCompleted ||
                        _isLoading ||
                        version != backgroundSelectionVersion ||
                        !ReferenceEquals(
                            sessionUser,
                            AppContext.User))
                    {
                        return;
                    }

                    await SetBoardMediaAsync(path, sleep);
                };

                menu.Items.Add(item);
            }

            return menu;
        }
    }
}

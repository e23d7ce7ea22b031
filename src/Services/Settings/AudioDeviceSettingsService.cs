/*
 * Holds the microphone (capture) and system-output (render) choices in
 * AppContext.Settings.RecordingSetting. It keeps them valid as the user picks devices, toggles
 * following the OS defaults, or as Windows adds, removes or re-routes devices. Every change to the
 * setting happens under syncRoot. SettingsChanged is raised afterwards, outside the lock, on the
 * WPF dispatcher thread, with flags for whether recognition must restart, whether the selection
 * changed and whether a system notification caused it. Add, remove and state events are coalesced:
 * each one bumps a version counter and waits 100 ms, and only the last of a burst resolves the
 * devices. Initialize must run after App.Notification exists, or no system events are seen.
 */
using NAudio.CoreAudioApi;
using System;
using System.Threading.Tasks;
using System.Windows;
using ZalreLia.Audio.Capture;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Properties;

namespace ZalreLia.Services.Settings
{
    /// <summary>
    /// Payload for SettingsChanged. IsSystemNotification separates changes driven by the OS from
    /// user actions.
    /// </summary>
    public sealed class AudioDeviceSettingsChangedEventArgs : EventArgs
    {
        public bool RequiresRecognitionRestart { get; }
        public bool DeviceSelectionChanged { get; }
        public bool IsSystemNotification { get; }

        public AudioDeviceSettingsChangedEventArgs(bool requiresRecognitionRestart, bool deviceSelectionChanged, bool isSystemNotification)
        {
            RequiresRecognitionRestart = requiresRecognitionRestart;
            DeviceSelectionChanged = deviceSelectionChanged;
            IsSystemNotification = isSystemNotification;
        }
    }

    public sealed class AudioDeviceSettingsService
    {
        /// <summary>
        /// Process-wide instance wired to AudioDeviceStartupResolver.ApplyDefaultDevices and
        /// AppContext.SaveSettings.
        /// </summary>
        public static AudioDeviceSettingsService Instance { get; } = new AudioDeviceSettingsService();

        public event EventHandler<AudioDeviceSettingsChangedEventArgs> SettingsChanged;

        private readonly object syncRoot = new object();
        private bool initialized;
        /// <summary>
        /// Incremented by every topology event and by Dispose. A delayed handler that finds a
        /// different value after its wait gives up.
        /// </summary>
        private int topologyChangeVersion;
        /// <summary>
        /// ORed across a burst of topology events, so a hit on a selected device is not lost when
        /// only the last handler proceeds. Reset once consumed.
        /// </summary>
        private bool selectedDeviceAffected;
        private readonly Func<bool> applyDefaultDevices;
        private readonly Action saveSettings;

        private AudioDeviceSettingsService()
            : this(AudioDeviceStartupResolver.ApplyDefaultDevices, AppContext.SaveSettings)
        {
        }

        /// <summary>
        /// Lets the default-device step and the save be replaced. The bool from applyDefaultDevices
        /// is treated as "different devices were applied".
        /// </summary>
        internal AudioDeviceSettingsService(Func<bool> applyDefaultDevices, Action saveSettings)
        {
            this.applyDefaultDevices = applyDefaultDevices;
            this.saveSettings = saveSettings;
        }

        public void Initialize()
        {
            lock (syncRoot)
            {
                // Idempotent. When App.Notification is still null, it returns without setting
                // initialized, so a later call can still subscribe.
                if (initialized || App.Notification == null)
                {
                    return;
                }

                App.Notification.DeviceAdded += Notification_DeviceAdded;
                App.Notification.DeviceRemoved += Notification_DeviceRemoved;
                App.Notification.DeviceStateChanged += Notification_DeviceStateChanged;
                App.Notification.DefaultDeviceChanged += Notification_DefaultDeviceChanged;
                initialized = true;
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                if (!initialized || App.Notification == null)
                {
                    return;
                }

                App.Notification.DeviceAdded -= Notification_DeviceAdded;
                App.Notification.DeviceRemoved -= Notification_DeviceRemoved;
                App.Notification.DeviceStateChanged -= Notification_DeviceStateChanged;
                App.Notification.DefaultDeviceChanged -= Notification_DefaultDeviceChanged;
                // Bumping the version makes any handler still waiting in
                // HandleTopologyChangedAsync return without acting.
                topologyChangeVersion++;
                selectedDeviceAffected = false;
                initialized = false;
            }
        }

        public void SelectMicrophone(string deviceId)
        {
            ApplyManualSelection(DataFlow.Capture, deviceId);
        }

        public void SelectSystemOut(string deviceId)
        {
            ApplyManualSelection(DataFlow.Render, deviceId);
        }

        public void SetAutoFollowOs(bool isAutoFollow)
        {
            bool requiresRestart;
            bool deviceSelectionChanged;
            lock (syncRoot)
            {
                var setting = AppContext.Settings?.RecordingSetting;
                if (setting == null)
                {
                    return;
                }

                var changed = setting.IsAudioDeviceAutoFollowOS != isAutoFollow;
                setting.IsAudioDeviceAutoFollowOS = isAutoFollow;
                // applyDefaultDevices runs only when enabling. Example: turning auto-follow on
                // while the OS defaults differ from the stored devices raises SettingsChanged with
                // restart true and selection true. Turning it off when it is already off returns
                // with no event.
                var appliedDifferentDevices = isAutoFollow && applyDefaultDevices();
                var hasChanges = changed || appliedDifferentDevices;
                deviceSelectionChanged = appliedDifferentDevices;
                requiresRestart = appliedDifferentDevices;
                if (!hasChanges)
                {
                    return;
                }

                // Saved here only when just the flag changed. When devices were applied, this
                // method does not save.
                if (!appliedDifferentDevices)
                {
                    saveSettings();
                }
            }

            RaiseSettingsChanged(requiresRestart, deviceSelectionChanged, false);
        }

        private void ApplyManualSelection(DataFlow flow, string deviceId)
        {
            bool requiresRestart;
            lock (syncRoot)
            {
                var setting = AppContext.Settings?.RecordingSetting;
                if (setting == null)
                {
                    return;
                }

                // The device is resolved first, then auto-follow is forced off, since a manual
                // pick always overrides following the OS.
                var deviceChanged = ApplyManualDevice(setting, flow, deviceId);
                // Holds the previous flag value, so true means auto-follow was on and is now being
                // turned off. Example: re-selecting the current mic while auto-follow was on still
                // saves, and raises restart false with selection true.
                var autoFollowChanged = setting.IsAudioDeviceAutoFollowOS;
                setting.IsAudioDeviceAutoFollowOS = false;
                var hasChanges = deviceChanged || autoFollowChanged;
                requiresRestart = deviceChanged;
                if (!hasChanges)
                {
                    return;
                }

                saveSettings();
            }

            RaiseSettingsChanged(requiresRestart, true, false);
        }

        /// <summary>
        /// HandleTopologyChangedAsync catches every exception inside its body, so nothing escapes
        /// this async void handler.
        /// </summary>
        private async void Notification_DeviceAdded(object sender, AudioDeviceEventArgs e)
        {
            await HandleTopologyChangedAsync(e?.DeviceId);
        }

        private async void Notification_DeviceRemoved(object sender, AudioDeviceEventArgs e)
        {
            await HandleTopologyChangedAsync(e?.DeviceId);
        }

        private async void Notification_DeviceStateChanged(object sender, AudioDeviceEventArgs e)
        {
            await HandleTopologyChangedAsync(e?.DeviceId);
        }

        private void Notification_DefaultDeviceChanged(object sender, AudioDeviceEventArgs e)
        {
            // Only default changes for the Console role with a known flow are handled. Multimedia
            // and Communications role changes are ignored.
            if (e?.DeviceRole != Role.Console || !e.Flow.HasValue)
            {
                return;
            }

            bool changed;
            lock (syncRoot)
            {
                changed = AudioDeviceStartupResolver.ResolveDefaultDeviceChanged(e.Flow.Value);
            }

            // Raised even when nothing changed, with the selection and system flags always true.
            // Restart follows whether the resolver reported a change.
            RaiseSettingsChanged(changed, true, true);
        }

        private async Task HandleTopologyChangedAsync(string deviceId)
        {
            try
            {
                int version;
                lock (syncRoot)
                {
                    // Each event takes a new version. The affected check compares the event's
                    // device against the selection as it stood before the wait.
                    version = ++topologyChangeVersion;
                    selectedDeviceAffected |= IsSelectedDeviceAffected(AppContext.Settings?.RecordingSetting, deviceId);
                }

                // The delay lets a burst of related notifications settle. Only the handler whose
                // version is still current afterwards continues.
                await Task.Delay(100);

                bool deviceChanged;
                bool deviceSelectionChanged;
                lock (syncRoot)
                {
                    if (version != topologyChangeVersion)
                    {
                        return;
                    }
                    deviceSelectionChanged = selectedDeviceAffected;
                    selectedDeviceAffected = false;
                    // Resolved under the lock, so manual picks cannot change the settings at the
                    // same time.
                    deviceChanged = ResolveTopologyChange();
                }

                // Restart is requested if devices were re-resolved or a selected device was
                // touched. The selection flag reflects only the re-resolution.
                RaiseSettingsChanged(deviceChanged || deviceSelectionChanged, deviceChanged, true);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        internal static bool IsSelectedDeviceAffected(RecordingSetting setting, string deviceId)
        {
            if (setting == null || string.IsNullOrWhiteSpace(deviceId))
            {
                return false;
            }

            // The comparison is case-insensitive and only counts a side that is enabled. A blank
            // id or a missing setting returns false.
            return (setting.IsMicEnable && string.Equals(setting.Id, deviceId, StringComparison.OrdinalIgnoreCase))
                || (setting.IsSystemOutEnable && string.Equals(setting.SystemOutId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        private bool ResolveTopologyChange()
        {
            var setting = AppContext.Settings?.RecordingSetting;
            if (setting == null)
            {
                return false;
            }

            // With auto-follow on, the OS defaults are applied again. Otherwise
            // AudioDeviceStartupResolver.ResolveMissingDevices decides, and its result is returned
            // as the change flag.
            if (setting.IsAudioDeviceAutoFollowOS)
            {
                return applyDefaultDevices();
            }

            return AudioDeviceStartupResolver.ResolveMissingDevices();
        }

        private static bool ApplyManualDevice(RecordingSetting setting, DataFlow flow, string deviceId)
        {
            // A blank id or the literal "null", in any case, clears the selection. So does an id
            // that cannot be found or belongs to the other flow, such as a render id passed to
            // SelectMicrophone.
            if (string.IsNullOrWhiteSpace(deviceId) || string.Equals(deviceId, "null", StringComparison.OrdinalIgnoreCase))
            {
                return ApplyNoneDevice(setting, flow);
            }

            using (var device = TryGetDevice(deviceId))
            {
                if (device == null || device.DataFlow != flow)
                {
                    return ApplyNoneDevice(setting, flow);
                }

                return ApplyDevice(setting, flow, device.ID, GetSafeFriendlyName(device), true);
            }
        }

        private static bool ApplyNoneDevice(RecordingSetting setting, DataFlow flow)
        {
            // A cleared side is stored as id "null", the localized None name and disabled, which
            // matches the marker checked above.
            return ApplyDevice(setting, flow, "null", Resources.None, false);
        }

        private static bool ApplyDevice(RecordingSetting setting, DataFlow flow, string id, string name, bool enabled)
        {
            if (flow == DataFlow.Capture)
            {
                // All three fields are compared before being overwritten, so the result is true
                // only if at least one of them actually differs.
                var changed = setting.Id != id || setting.MicName != name || setting.IsMicEnable != enabled;
                setting.Id = id;
                setting.MicName = name;
                setting.IsMicEnable = enabled;
                return changed;
            }

            var systemOutChanged = setting.SystemOutId != id || setting.SystemOutName != name || setting.IsSystemOutEnable != enabled;
            setting.SystemOutId = id;
            setting.SystemOutName = name;
            setting.IsSystemOutEnable = enabled;
            return systemOutChanged;
        }

        private static MMDevice TryGetDevice(string deviceId)
        {
            try
            {
                // Returns null when the enumerator is unavailable. A lookup that throws is logged
                // and also yields null.
                return App.DeviceEnumerator?.GetDevice(deviceId);
            }
            catch (Exception ex)
            {
                ClsLog.Warn($"Audio device lookup failed. deviceId={deviceId}: {ex}");
                return null;
            }
        }

        private static string GetSafeFriendlyName(MMDevice device)
        {
            try
            {
                // FriendlyName is read inside try because reading it can throw. A blank or failing
                // name falls back to Resources.None.
                return string.IsNullOrWhiteSpace(device?.FriendlyName) ? Resources.None : device.FriendlyName;
            }
            catch (Exception ex)
            {
                ClsLog.Warn(ex.ToString());
                return Resources.None;
            }
        }

        private void RaiseSettingsChanged(bool requiresRecognitionRestart, bool deviceSelectionChanged, bool isSystemNotification)
        {
            // Takes a snapshot of the delegate, so a handler detaching during the call cannot
            // cause a null invocation.
            var handlers = SettingsChanged;
            if (handlers == null)
            {
                return;
            }

            var args = new AudioDeviceSettingsChangedEventArgs(requiresRecognitionRestart, deviceSelectionChanged, isSystemNotification);
            var dispatcher = Application.Current?.Dispatcher;
            // With no WPF application, or when already on its thread, the handlers run
            // synchronously. Otherwise they are queued with BeginInvoke, and the caller does not
            // wait for them.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                handlers(this, args);
                return;
            }

            dispatcher.BeginInvoke(new Action(() => handlers(this, args)));
        }
    }
}

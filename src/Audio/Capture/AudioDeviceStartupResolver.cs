/*
 * Keeps the saved microphone and system-output selections in RecordingSetting pointing at usable
 * endpoints, falling back to the OS console default or to the None entry. EnsureResolved repairs
 * both selections once per process, and ResolveMissingDevices repairs them on every call.
 * ResolveDefaultDeviceChanged handles one flow after an OS default change, and ApplyDefaultDevices
 * forces both flows to their defaults. All four take one lock, so settings are never rewritten
 * concurrently, and they save only when a field actually changed.
 */
using NAudio.CoreAudioApi;
using ZalreLia.Infrastructure;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Properties;

namespace ZalreLia.Audio.Capture;

/// <summary>
/// Resolves startup or hot-unplugged device selections without selecting a
/// different audio source while the user has already chosen None.
/// </summary>
internal static class AudioDeviceStartupResolver
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Set before resolving, so a resolution that changes nothing still counts as done, and later
    /// EnsureResolved calls return false.
    /// </summary>
    private static bool resolvedForCurrentProcess;

    public static bool EnsureResolved()
    {
        lock (SyncRoot)
        {
            if (resolvedForCurrentProcess) return false;

            resolvedForCurrentProcess = true;
            return ResolveMissingDevicesCore(saveChanges: true);
        }
    }

    public static bool ResolveMissingDevices()
    {
        lock (SyncRoot)
        {
            return ResolveMissingDevicesCore(saveChanges: true);
        }
    }

    public static bool ResolveDefaultDeviceChanged(DataFlow flow)
    {
        lock (SyncRoot)
        {
            if (flow != DataFlow.Capture && flow != DataFlow.Render) return false;
            if (AppContext.Settings?.RecordingSetting == null || App.DeviceEnumerator == null) return false;

            RecordingSetting setting = AppContext.Settings.RecordingSetting;
            // With auto-follow on, the new OS default replaces the selection; otherwise a
            // still-active selection is kept and only a missing one is replaced.
            bool changed = setting.IsAudioDeviceAutoFollowOS
                ? ApplyDefaultDevice(setting, flow)
                : ResolveMissingDevice(setting, flow);

            if (changed)
            {
                AppContext.SaveSettings();
            }

            return changed;
        }
    }

    public static bool ApplyDefaultDevices()
    {
        lock (SyncRoot)
        {
            if (AppContext.Settings?.RecordingSetting == null || App.DeviceEnumerator == null) return false;

            RecordingSetting setting = AppContext.Settings.RecordingSetting;
            // The non-short-circuit | ensures render is applied even when capture already changed.
            bool changed = ApplyDefaultDevice(setting, DataFlow.Capture)
                         | ApplyDefaultDevice(setting, DataFlow.Render);

            if (changed)
            {
                AppContext.SaveSettings();
            }

            return changed;
        }
    }

    private static bool ResolveMissingDevicesCore(bool saveChanges)
    {
        if (AppContext.Settings?.RecordingSetting == null || App.DeviceEnumerator == null) return false;

        RecordingSetting setting = AppContext.Settings.RecordingSetting;
        bool changed = ResolveMic(setting) | ResolveSystemOut(setting);

        if (changed && saveChanges)
        {
            AppContext.SaveSettings();
        }

        return changed;
    }

    private static bool ResolveMissingDevice(RecordingSetting setting, DataFlow flow)
    {
        if (flow == DataFlow.Capture) return ResolveMic(setting);
        if (flow == DataFlow.Render) return ResolveSystemOut(setting);
        return false;
    }

    private static bool ResolveMic(RecordingSetting setting)
    {
        // A blank id means nothing has been chosen yet and takes the default. The literal id
        // "null", in any letter case, means None and is only normalised to the None name with the
        // mic disabled.
        if (string.IsNullOrWhiteSpace(setting.Id))
        {
            return ApplyDefaultDevice(setting, DataFlow.Capture);
        }

        if (string.Equals(setting.Id, "null", StringComparison.OrdinalIgnoreCase))
        {
            return ApplyNoneDevice(setting, DataFlow.Capture);
        }

        bool exists = IsActiveDevice(setting.Id, DataFlow.Capture);
        // Example: a saved USB microphone that was unplugged is no longer active, so the console
        // default capture device replaces it, or None if there is no default.
        return !exists && ApplyDefaultDevice(setting, DataFlow.Capture);
    }

    private static bool ResolveSystemOut(RecordingSetting setting)
    {
        if (string.IsNullOrWhiteSpace(setting.SystemOutId))
        {
            return ApplyDefaultDevice(setting, DataFlow.Render);
        }

        if (string.Equals(setting.SystemOutId, "null", StringComparison.OrdinalIgnoreCase))
        {
            return ApplyNoneDevice(setting, DataFlow.Render);
        }

        bool exists = IsActiveDevice(setting.SystemOutId, DataFlow.Render);
        return !exists && ApplyDefaultDevice(setting, DataFlow.Render);
    }

    private static bool IsActiveDevice(string deviceId, DataFlow flow)
    {
        try
        {
            MMDeviceCollection devices = App.DeviceEnumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
            return devices.Any(device => string.Equals(device.ID, deviceId, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // A failed enumeration counts as missing, so the selection falls back to the default.
            return false;
        }
    }

    /// <summary>
    /// Always uses the Console-role default, for both capture and render.
    /// </summary>
    private static bool ApplyDefaultDevice(RecordingSetting setting, DataFlow flow)
    {
        using MMDevice defaultDevice = TryGetDefaultEndpoint(flow, Role.Console);
        if (defaultDevice != null)
        {
            return ApplyDevice(setting,
                               flow,
                               defaultDevice.ID,
                               GetSafeFriendlyName(defaultDevice));
        }

        // With no default endpoint, or one that cannot be read, the selection becomes None rather
        // than staying unchanged.
        return ApplyNoneDevice(setting, flow);
    }

    private static bool ApplyNoneDevice(RecordingSetting setting, DataFlow flow)
    {
        return ApplyDevice(setting, flow, "null", Resources.None, enabled: false);
    }

    private static bool ApplyDevice(RecordingSetting setting,
                                    DataFlow flow,
                                    string id,
                                    string name,
                                    bool enabled = true)
    {
        if (flow == DataFlow.Capture)
        {
            // Compared before assigning, so the result is true only when the id, name or enabled
            // flag differs; callers use it to decide whether to save.
            bool changed = setting.Id != id
                        || setting.MicName != name
                        || setting.IsMicEnable != enabled;
            setting.Id = id;
            setting.MicName = name;
            setting.IsMicEnable = enabled;
            return changed;
        }

        bool outChanged = setting.SystemOutId != id
                       || setting.SystemOutName != name
                       || setting.IsSystemOutEnable != enabled;
        setting.SystemOutId = id;
        setting.SystemOutName = name;
        setting.IsSystemOutEnable = enabled;
        return outChanged;
    }

    private static MMDevice TryGetDefaultEndpoint(DataFlow flow, Role role)
    {
        try
        {
            return App.DeviceEnumerator.GetDefaultAudioEndpoint(flow, role);
        }
        catch
        {
            return null;
        }
    }

    private static string GetSafeFriendlyName(MMDevice device)
    {
        try
        {
            // A device whose name cannot be read is stored with the None label instead of failing
            // the resolution.
            return device?.FriendlyName ?? Resources.None;
        }
        catch
        {
            return Resources.None;
        }
    }
}

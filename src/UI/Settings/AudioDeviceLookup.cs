/*
 * Endpoint lookups that never throw: a missing enumerator or device gives null, and an unreadable
 * name gives the fallback text.
 */
using NAudio.CoreAudioApi;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.UI.Settings;

internal static class AudioDeviceLookup
{
    internal static MMDevice? GetDevice(MMDeviceEnumerator? enumerator, string id)
    {
        if (enumerator == null || string.IsNullOrEmpty(id) || id == AudioDevicePresentation.NoneId) return null;
        try
        {
            return enumerator.GetDevice(id);
        }
        catch (Exception ex)
        {
            ClsLog.Warn($"Audio device lookup failed. deviceId={id}: {ex}");
            return null;
        }
    }

    internal static string GetFriendlyName(MMDevice? device, string fallback)
    {
        try
        {
            return string.IsNullOrWhiteSpace(device?.FriendlyName) ? fallback : device.FriendlyName;
        }
        catch (Exception ex)
        {
            ClsLog.Warn(ex.ToString());
            return fallback;
        }
    }
}

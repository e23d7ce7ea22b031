/*
 * Finds the user's chosen capture or render endpoint among the currently active Core Audio
 * devices, and for capture also maps it by name to a WaveIn device number. ResolveCaptureDevice
 * returns the device, the number and a diagnostic line that lists the active endpoints and WaveIn
 * devices, so a failed match can be traced from the log.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ZalreLia.Properties;

namespace ZalreLia.Audio.Capture;

internal sealed class CaptureDeviceResolution
{
    public MMDevice SelectedDevice { get; set; }
    public int DeviceNumber { get; set; }
    public string DiagnosticMessage { get; set; }
}

internal static class AudioDeviceResolver
{
    public static CaptureDeviceResolution ResolveCaptureDevice(string selectedDeviceId, string selectedDeviceName)
    {
        // -1 remains the result whenever no device is found or no WaveIn name matches.
        CaptureDeviceResolution resolution = new()
        {
            DeviceNumber = -1
        };

        using var deviceEnumerator = new MMDeviceEnumerator();
        List<MMDevice> activeCaptureDevices = deviceEnumerator
            .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();
        var activeCaptureList = activeCaptureDevices.Select(x => $"{x.FriendlyName} [{x.ID}]").ToList();
        var waveInDevices = GetWaveInDeviceNames();

        if (activeCaptureDevices.Count <= 0)
        {
            resolution.DiagnosticMessage = "MicTrace[SpeechToTextRENLANOR.GetDeviceNumber] no active capture devices were found.";
            return resolution;
        }

        // Ids are compared with ordinal, case-sensitive equality.
        MMDevice selectedDevice = activeCaptureDevices.FirstOrDefault(x => x.ID.Equals(selectedDeviceId));
        foreach (MMDevice device in activeCaptureDevices.Where(x => x != selectedDevice)) device.Dispose();
        resolution.SelectedDevice = selectedDevice;

        if (selectedDevice == null)
        {
            resolution.DiagnosticMessage =
                $"MicTrace[SpeechToTextRENLANOR.GetDeviceNumber] selected MMDevice not found. micId='{selectedDeviceId}' micName='{selectedDeviceName}' activeCaptureDevices=[{string.Join(", ", activeCaptureList)}] waveInDevices=[{string.Join(", ", waveInDevices)}]";
            return resolution;
        }

        resolution.DeviceNumber = ResolveWaveInDeviceNumber(selectedDevice);
        resolution.DiagnosticMessage =
            $"MicTrace[SpeechToTextRENLANOR.GetDeviceNumber] selectedFriendlyName='{selectedDevice.FriendlyName}' selectedId='{selectedDevice.ID}' resolvedDeviceNumber={resolution.DeviceNumber} activeCaptureDevices=[{string.Join(", ", activeCaptureList)}] waveInDevices=[{string.Join(", ", waveInDevices)}]";

        return resolution;
    }

    public static MMDevice ResolveRenderDevice(string selectedDeviceId)
    {
        using var deviceEnumerator = new MMDeviceEnumerator();
        MMDeviceCollection activeRenderDevices = deviceEnumerator
            .EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

        if (activeRenderDevices.Count <= 0) return null;
        return activeRenderDevices.FirstOrDefault(x => x.ID.Equals(selectedDeviceId));
    }

    private static List<string> GetWaveInDeviceNames()
    {
        var waveInDevices = new List<string>();

        for (int i = 0; i < WaveInEvent.DeviceCount; i++)
        {
            try
            {
                WaveInCapabilities caps = WaveInEvent.GetCapabilities(i);
                waveInDevices.Add($"#{i}:{caps.ProductName}");
            }
            catch (Exception ex)
            {
                // A device whose capabilities cannot be read is listed with its error text instead
                // of failing the whole listing.
                waveInDevices.Add($"#{i}:<cap-error:{ex.Message}>");
            }
        }

        return waveInDevices;
    }

    private static int ResolveWaveInDeviceNumber(MMDevice selectedDevice)
    {
        int deviceNumber = -1;

        // Starts at -1 so that the entry WaveIn reports for -1 is compared too; every match
        // overwrites the previous one, so the highest matching index wins. Matching is by
        // substring because the WaveIn product name can be a shortened form of the friendly name,
        // e.g. 'Microphone (USB Audio)' inside 'Microphone (USB Audio Device)'. Unlike the listing
        // above, a GetCapabilities failure here propagates to the caller.
        for (int i = -1; i < WaveInEvent.DeviceCount; i++)
        {
            WaveInCapabilities caps = WaveInEvent.GetCapabilities(i);
            if (selectedDevice.FriendlyName.Contains(caps.ProductName))
            {
                deviceNumber = i;
            }
        }

        return deviceNumber;
    }
}

/*
 * Builds the combo-box entries for audio endpoints and reads the GUID part of an endpoint id
 * ("{0.0.1.00000000}.{guid}").
 */
using NAudio.CoreAudioApi;

namespace ZalreLia.UI.Settings;

internal static class AudioDevicePresentation
{
    internal const string NoneId = "null";

    internal static AudioDeviceOption None(string noneText) => new(NoneId, noneText);

    /// <summary>
    /// The flow only tells capture from render when the name is blank, so an unnamed endpoint
    /// still shows which kind it is with its GUID.
    /// </summary>
    internal static AudioDeviceOption Create(MMDevice device, string friendlyName, DataFlow flow)
    {
        string name = string.IsNullOrWhiteSpace(friendlyName)
            ? (flow == DataFlow.Capture ? "Microphone " : "Speaker ") + ExtractGuid(device.ID)
            : friendlyName;
        return new AudioDeviceOption(device.ID, name);
    }

    internal static string ExtractGuid(string endpointId)
    {
        if (string.IsNullOrEmpty(endpointId)) return string.Empty;
        int start = endpointId.LastIndexOf('{');
        int end = endpointId.LastIndexOf('}');
        return start >= 0 && end > start ? endpointId.Substring(start + 1, end - start - 1) : endpointId;
    }
}

/*
 * Builds the recording setting for one mixer input from a shared common setting. It clones the
 * common setting so the original is never changed, points the clone at the input's endpoint, and
 * forces plain microphone capture with translation, auto-detection, diarization, audio events and
 * device following turned off.
 */
using ZalreLia.Models;
using ZalreLia.Audio.Mixer;

namespace ZalreLia.Services.Settings;

internal static class MixerInputSessionSettings
{
    public static RecordingSetting Create(RecordingSetting common, MixerInput input)
    {
        RecordingSetting recordingSetting = common.Clone();
        recordingSetting.Id = input.EndpointId;
        // Endpoint "1" is replaced by the default "0" and the custom-engine fields are cleared, as
        // ApplyEndpointSelection does for "0". Trim means surrounding whitespace is ignored.
        if (recordingSetting.SelectedSpeechEndpointId?.Trim() == "1")
        {
            recordingSetting.SelectedSpeechEndpointId = "0";
            recordingSetting.IsUseMyEngine = false;
            recordingSetting.MyEngineEndpointId = string.Empty;
        }
        recordingSetting.IsSpeakTranslatedText = false;
        recordingSetting.Lang = MixerLanguageCatalog.Source(input, common.Lang);
        recordingSetting.IsTranslationEnable = false;
        recordingSetting.IsAutoLangDetect = false;
        recordingSetting.IsMicEnable = true;
        recordingSetting.IsSystemOutEnable = false;
        recordingSetting.IsDiarization = false;
        recordingSetting.IsAudioEventRecognitionEnabled = false;
        recordingSetting.IsAudioDeviceAutoFollowOS = false;
        return recordingSetting;
    }
}

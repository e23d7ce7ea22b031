/*
 * RecordingSetting property names that the settings pages mirror into their toggles when the
 * settings change elsewhere.
 */
using ZalreLia.Models;

namespace ZalreLia.UI.Shared;

internal static class RecordingSettingUiProperties
{
    internal static readonly string[] AiOptions =
    {
        nameof(RecordingSetting.IsChatGPTSummarize),
        nameof(RecordingSetting.IsAutoCorrect)
    };

    internal static readonly string[] AiAndAudioEventOptions =
    {
        nameof(RecordingSetting.IsChatGPTSummarize),
        nameof(RecordingSetting.IsAutoCorrect),
        nameof(RecordingSetting.IsAudioEventRecognitionEnabled),
        nameof(RecordingSetting.IsBatterySaveMode)
    };
}

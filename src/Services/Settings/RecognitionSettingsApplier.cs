/*
 * Copies the main window's recognition options into the saved recording and panel settings and
 * reports what changed. Apply computes its change flags from the old values before it writes
 * anything. Endpoint choice goes through ApplyEndpointSelection, which keeps the endpoint id,
 * auto-detection and custom-engine fields consistent with each other.
 */
using ZalreLia.Models;

namespace ZalreLia.Services.Settings;

public static class RecognitionSettingsApplier
{
    private const string DefaultEndpointId = "0";

    public static RecognitionSettingsChange Apply(SettingsRoot settings, RecognitionSettingsInput input)
    {
        var recording = settings.RecordingSetting;
        var panel = settings.StreammingPanelProperties;
        var endpointId = NormalizeEndpointId(input.SelectedEndpointId);
        var common = input.PreserveMixerExcludedSettings;
        // The flags compare old values against new ones because nothing has been written yet. In
        // common mode, device and diarization changes are never reported, since those fields are
        // not written.
        var change = new RecognitionSettingsChange
        {
            MicrophoneChanged = !common && (recording.Id != input.MicrophoneId || recording.SystemOutId != input.SystemOutputId),
            ModelChanged = recording.SelectedSpeechEndpointId != endpointId,
            DiarizationChanged = !common && recording.IsDiarization != input.IsDiarization,
            SeparationChanged = recording.Separation != input.Separation
        };

        if (!common)
        {
            recording.Id = input.MicrophoneId;
            recording.SystemOutId = input.SystemOutputId;
            recording.IsSpeakTranslatedText = input.IsSpeakTranslatedText;
            // Endpoint "1" never allows auto language detection, whatever the window asked for.
            recording.IsAutoLangDetect = endpointId != "1" && input.IsAutoLanguageDetect;
            recording.IsDiarization = input.IsDiarization;
            recording.IsAudioEventRecognitionEnabled = input.IsAudioEventRecognitionEnabled;
            recording.IsAudioDeviceAutoFollowOS = input.IsAudioDeviceAutoFollowOs;
        }
        recording.Lang = input.LanguageIndex;
        recording.IsTranslationEnable = input.TranslationLanguageIndex != 0;
        recording.TranslationLang = input.TranslationLanguageIndex == 0 ? 0 : input.TranslationLanguageIndex - 1;
        recording.IsOnlyTranslate = input.IsOnlyTranslate;
        recording.IsChatGPTSummarize = input.IsChatGptSummarize;
        recording.IsAutoCorrect = input.IsAutoCorrect;
        recording.IsVoicePrintScoreTestMode = input.IsVoicePrintScoreTestMode;
        recording.VoicePrintMatchThresholdPercent = input.VoicePrintMatchThresholdPercent;
        recording.Separation = input.Separation;
        // In common mode the endpoint fields are rewritten only when the model actually changed,
        // so existing custom-engine fields survive an unchanged selection.
        if (!common || change.ModelChanged) ApplyEndpointSelection(recording, endpointId);
        panel.IsChatGPTShowOnlyOnExtractionBoard = input.IsChatGptExtractionOnly;
        panel.IsHideEditingWindowMode = input.IsHideEditingWindowMode;
        panel.IsDisableEditColor = input.IsDisableEditColor;
        return change;
    }

    public static void ApplyEndpointSelection(RecordingSetting recording, string endpointId)
    {
        endpointId = NormalizeEndpointId(endpointId);
        recording.SelectedSpeechEndpointId = endpointId;
        if (endpointId == "1") recording.IsAutoLangDetect = false;
        // Any id other than "0" and "1" counts as a custom engine. For example, " 7 " is trimmed
        // to "7", sets IsUseMyEngine and stores "7" as MyEngineEndpointId. Both "0" and "1" clear
        // these fields.
        var custom = endpointId != DefaultEndpointId && endpointId != "1";
        recording.IsUseMyEngine = custom;
        recording.MyEngineEndpointId = custom ? endpointId : string.Empty;
    }

    /// <summary>
    /// Null, empty or whitespace ids become "0".
    /// </summary>
    private static string NormalizeEndpointId(string? endpointId)
        => string.IsNullOrWhiteSpace(endpointId) ? DefaultEndpointId : endpointId.Trim();
}

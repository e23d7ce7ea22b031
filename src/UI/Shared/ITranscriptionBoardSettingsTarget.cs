/*
 * Collects board settings hooks: apply a speech change by kind, set audio info, refresh several
 * controls, reset the location, and lower then restore topmost around the settings dialog.
 */
namespace ZalreLia.UI.Shared;

/// <summary>
/// 文字起こしボード設定の遅延操作を提供する。
/// </summary>
internal interface ITranscriptionBoardSettingsTarget
{
    void ApplySpeechConfigurationChange(SpeechConfigurationChange change);
    void SetAudioInformation(string text);
    string GetOrInitializeRecognitionUsageTimeText();
    void RefreshTranslationSpeechAvailability();
    void RefreshLanguageButton();
    void RefreshSpeakerControls();
    void RefreshAudioEventRecognition();
    void ResetDefaultLocation();
    void LowerForSettingsDialog();
    void RestoreTopmostAfterSettingsDialog();
}

/*
 * These are the values the main window hands to RecognitionSettingsApplier.Apply, and the flags
 * Apply returns so the caller knows which settings changed.
 */
using ZalreLia.Models;

namespace ZalreLia.Services.Settings;

public sealed class RecognitionSettingsInput
{
    /// <summary>
    /// When true, Apply writes the common settings used for the mixer. It leaves devices,
    /// diarization, spoken translation, auto-detection, audio events and device following
    /// untouched.
    /// </summary>
    public bool PreserveMixerExcludedSettings { get; set; }
    public string MicrophoneId { get; set; }
    public string SystemOutputId { get; set; }
    public int LanguageIndex { get; set; }
    /// <summary>
    /// Zero means translation is off. Any other value is one above the stored TranslationLang, so 3
    /// stores 2.
    /// </summary>
    public int TranslationLanguageIndex { get; set; }
    public string SelectedEndpointId { get; set; }
    public int Separation { get; set; }
    public bool IsOnlyTranslate { get; set; }
    public bool IsSpeakTranslatedText { get; set; }
    public bool IsAutoLanguageDetect { get; set; }
    public bool IsChatGptSummarize { get; set; }
    public bool IsChatGptExtractionOnly { get; set; }
    public bool IsHideEditingWindowMode { get; set; }
    public bool IsDisableEditColor { get; set; }
    public bool IsAutoCorrect { get; set; }
    public bool IsDiarization { get; set; }
    public bool IsVoicePrintScoreTestMode { get; set; }
    public double VoicePrintMatchThresholdPercent { get; set; }
    public bool IsAudioEventRecognitionEnabled { get; set; }
    public bool IsAudioDeviceAutoFollowOs { get; set; }
}

public sealed class RecognitionSettingsChange
{
    public bool MicrophoneChanged { get; set; }
    public bool ModelChanged { get; set; }
    public bool DiarizationChanged { get; set; }
    public bool SeparationChanged { get; set; }
}

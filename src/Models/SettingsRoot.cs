/*
 * Defines the root of the saved settings and the sections it holds: startup and panel choices,
 * window sizes, recording options, the reception-mode conversation window, secondary panels and
 * consents. Most sections start as default instances, so one missing from the JSON is not null;
 * StartupMode and MainPanelDisplaySetting stay null when absent. TransparentConversationSetting
 * derives its effective design and display mode from stored values with fallbacks, and matches
 * per-microphone gains to device ids without regard to case.
 */
using ZalreLia.Audio.Mixer;

namespace ZalreLia.Models;

public sealed class SettingsRoot
{
    public ApplicationStartupMode? StartupMode { get; set; }
    public SecondaryPanelSetting? MainPanelDisplaySetting { get; set; }
    public AccountColorSettings AccountColors { get; set; } = new();
    public AppVersion Version { get; set; } = new();
    public KeywordMediaSettings KeywordMedia { get; set; } = new();
    public StreammingPanelProperties StreammingPanelProperties { get; set; } = new();
    public StreammingPanelProperties StreammingPanelPropertiesDefault { get; set; } = new();
    public WindowSizeInfo Size { get; set; } = new();
    public WindowSizeInfo DefaultSize { get; set; } = new();
    public RecordingSetting RecordingSetting { get; set; } = new();
    public TransparentConversationSetting TransparentConversation { get; set; } = new();
    public List<SecondaryPanelSetting> SecondaryPanelSettings { get; set; } = new();
    public List<PolicyConsent> PolicyConsents { get; set; } = new();
    public ToolCenterSetting ToolCenter { get; set; } = new();
    public CloseBehaviorSetting CloseBehavior { get; set; } = new();
}

/// <summary>Remembered user choice for the tool-center grid.</summary>
public sealed class ToolCenterSetting
{
    public List<string> PinnedToolIds { get; set; } = [];
    public bool LegacyReceptionShortcutMigrated { get; set; }
    public bool LegacyMixerShortcutMigrated { get; set; }
}

/// <summary>Remembered user choice for the main window close action.</summary>
public sealed class CloseBehaviorSetting
{
    public bool RememberChoice { get; set; }

    /// <summary>
    /// False means close to tray. True means exit the application.
    /// Used only when RememberChoice is true.
    /// </summary>
    public bool ExitApplication { get; set; }
}

/// <summary>State for the transparent conversation window.</summary>
public sealed class TransparentConversationSetting
{
    public bool IsReceptionModeEnabled { get; set; }
    public WindowSizeInfo? WindowSize { get; set; }
    public string MicrophoneAId { get; set; } = string.Empty;
    public string MicrophoneAName { get; set; } = string.Empty;
    public string MicrophoneBId { get; set; } = string.Empty;
    public string MicrophoneBName { get; set; } = string.Empty;
    public int LanguageA { get; set; }
    public int LanguageB { get; set; } = 1;
    public bool IsTranslationMirrorEnabled { get; set; }
    public ReceptionDisplayMode? DisplayMode { get; set; }
    public ReceptionDesign Design { get; set; }
    /// <summary>Software gain per device ID.</summary>
    public Dictionary<string, double> MicrophoneSoftwareGains { get; set; } = new();

    /// <summary>
    /// A stored number that no enum member has falls back to Simple.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public ReceptionDesign EffectiveDesign =>
        Enum.IsDefined(Design) ? Design : ReceptionDesign.Simple;

    /// <summary>
    /// A defined DisplayMode wins. Otherwise IsTranslationMirrorEnabled picks MirrorTranslation,
    /// else Normal. Example: DisplayMode null with the flag true gives MirrorTranslation, but
    /// DisplayMode Normal with the flag true gives Normal.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public ReceptionDisplayMode EffectiveDisplayMode =>
        DisplayMode.HasValue && Enum.IsDefined(DisplayMode.Value)
            ? DisplayMode.Value
            : IsTranslationMirrorEnabled
                ? ReceptionDisplayMode.MirrorTranslation
                : ReceptionDisplayMode.Normal;

    /// <summary>
    /// True for both mirror modes, including the one with the source footer.
    /// </summary>
    internal bool ShouldMirrorTranslation =>
        EffectiveDisplayMode is ReceptionDisplayMode.MirrorTranslation
            or ReceptionDisplayMode.MirrorTranslationWithSourceFooter;

    /// <summary>
    /// Scans every entry instead of indexing, because the dictionary may compare keys
    /// case-sensitively, so "MIC-1" would miss a "Mic-1" key. The first case-insensitive match is
    /// clamped by MicrophoneSoftwareGainPolicy.
    /// </summary>
    public double GetMicrophoneSoftwareGain(string microphoneId)
    {
        if (!string.IsNullOrWhiteSpace(microphoneId) && MicrophoneSoftwareGains != null)
        {
            foreach (var gain in MicrophoneSoftwareGains)
            {
                if (string.Equals(
                        gain.Key,
                        microphoneId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return Audio.Settings.MicrophoneSoftwareGainPolicy.Clamp(gain.Value);
                }
            }
        }

        // This default of 3 is returned unclamped when the id is blank, the dictionary is null or
        // no key matches.
        return 3d;
    }

    public void SetMicrophoneSoftwareGain(string microphoneId, double gain)
    {
        if (string.IsNullOrWhiteSpace(microphoneId))
            return;

        MicrophoneSoftwareGains ??= new(StringComparer.Ordinal);
        string? existingKey = null;
        foreach (var key in MicrophoneSoftwareGains.Keys)
        {
            if (string.Equals(key, microphoneId, StringComparison.OrdinalIgnoreCase))
            {
                existingKey = key;
                break;
            }
        }
        // Removes a key that differs only in case so the device keeps one entry. With "Mic-1"
        // stored, setting "MIC-1" removes "Mic-1" and stores the value under "MIC-1". Only the
        // first such key found is removed.
        if (existingKey != null && existingKey != microphoneId)
            MicrophoneSoftwareGains.Remove(existingKey);

        // The value is clamped on write as well as on read.
        MicrophoneSoftwareGains[microphoneId] =
            Audio.Settings.MicrophoneSoftwareGainPolicy.Clamp(gain);
    }
}

/// <summary>
/// Nullable members can tell "not set" apart from false or zero. IsDeleted and
/// SpeakerNameOnChangeOnly are plain bools that default to false.
/// </summary>
public sealed class SecondaryPanelSetting
{
    public string? Name { get; set; }
    public bool IsDeleted { get; set; }
    public bool? IsTranslationEnable { get; set; }
    public int? TranslationLang { get; set; }
    public bool? IsOnlyTranslate { get; set; }
    public bool? IsLanguageFlagVisible { get; set; }
    public int? FontSize { get; set; }
    public string? Font { get; set; }
    public int? TranslateFontSize { get; set; }
    public string? TranslateFont { get; set; }
    public string? TextColor { get; set; }
    public string? TranslateTextColor { get; set; }
    public List<int>? SelectedMixerInputs { get; set; }
    public MixerDisplayMode? MixerLayout { get; set; }
    public bool SpeakerNameOnChangeOnly { get; set; }
    public bool? ShowOtherParticipants { get; set; }
    public WindowSizeInfo? WindowBounds { get; set; }

    public SecondaryPanelSetting Clone()
    {
        // MemberwiseClone shares references, so the mixer-input list and window bounds are copied
        // below. Without that, edits to a clone's list or bounds would change this panel too.
        // Strings are immutable and can stay shared.
        var clone = (SecondaryPanelSetting)MemberwiseClone();
        clone.SelectedMixerInputs = SelectedMixerInputs?.ToList();
        if (WindowBounds != null)
        {
            clone.WindowBounds = new WindowSizeInfo
            {
                Left = WindowBounds.Left,
                Top = WindowBounds.Top,
                Width = WindowBounds.Width,
                Height = WindowBounds.Height,
                MinWidth = WindowBounds.MinWidth,
                MinHeight = WindowBounds.MinHeight
            };
        }
        return clone;
    }
}

public sealed class AppVersion
{
    /// <summary>
    /// Starts as the running app's version; a value present in loaded JSON replaces it.
    /// </summary>
    public string SoftwereVersion { get; set; } = Contanst.AppConfig.Version;
}

/*
 * Maps short keys to localized strings by adding the prefix MultiWindow and looking them up in the
 * project's Resources manager for Resources.Culture. Each property is a fresh lookup on every read
 * with nothing cached, so a culture change applies on the next access. A missing entry returns the
 * short key itself, which makes untranslated entries visible in the UI.
 */
using ZalreLia.Properties;

namespace ZalreLia.UI.MultiWindow;

/// <summary>Resolves feature-local strings without changing the shared settings/command resources.</summary>
public static class MultiWindowText
{
    /// <summary>Looks up a culture-aware string; a missing key is returned as is instead of crashing UI.</summary>
    public static string Get(string key)
        => Resources.ResourceManager.GetString("MultiWindow" + key, Resources.Culture) ?? key;

    /// <summary>
    /// Each property passes its own name as the key. For example, PresetLimit looks up
    /// MultiWindowPresetLimit, and if that entry is missing it shows the bare text PresetLimit.
    /// </summary>
    public static string PresetLimit => Get("PresetLimit");
    public static string PresetTitle => Get("PresetTitle");
    public static string PresetOpen => Get("PresetOpen");
    public static string PresetOpened => Get("PresetOpened");
    public static string PresetActivate => Get("PresetActivate");
    public static string PresetEmpty => Get("PresetEmpty");
    public static string PresetSettings => Get("PresetSettings");
    public static string Visible => Get("Visible");
    public static string Hidden => Get("Hidden");
    public static string WindowLimit => Get("WindowLimit");
    public static string Title => Get("Title");
    public static string Description => Get("Description");
    public static string Features => Get("Features");
    public static string Add => Get("Add");
    public static string Main => Get("Main");
    public static string Additional => Get("Additional");
    public static string Name => Get("Name");
    public static string Show => Get("Show");
    public static string Hide => Get("Hide");
    public static string Duplicate => Get("Duplicate");
    public static string Remove => Get("Remove");
    public static string CopySuffix => Get("CopySuffix");
    public static string AllInputs => Get("AllInputs");
    public static string ChooseInputs => Get("ChooseInputs");
    public static string Others => Get("Others");
    public static string Layout => Get("Layout");
    public static string Integrated => Get("Integrated");
    public static string Split => Get("Split");
    public static string Language => Get("Language");
    public static string Original => Get("Original");
    public static string Inherit => Get("Inherit");
    public static string ShowOriginal => Get("ShowOriginal");
    public static string Flags => Get("Flags");
    public static string SpeakerNameOnChangeOnly => Get("SpeakerNameOnChangeOnly");
    public static string SpeakerNameOnChangeHint => Get("SpeakerNameOnChangeHint");
    public static string TextSettings => Get("TextSettings");
    public static string UseCommon => Get("UseCommon");
    public static string OriginalText => Get("OriginalText");
    public static string Translation => Get("Translation");
    public static string Preview => Get("Preview");
    public static string MeetingRequired => Get("MeetingRequired");
    public static string Note => Get("Note");
    public static string StandardMode => Get("StandardMode");
    public static string MixerMode => Get("MixerMode");
    public static string Settings => Get("Settings");
    public static string WindowSettings => Get("WindowSettings");
    public static string AllSpeech => Get("AllSpeech");
    public static string WindowList => Get("WindowList");
    public static string MainRequired => Get("MainRequired");
}

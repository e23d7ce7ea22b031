/*
 * Exposes every Tool Center label as a static property that looks up a localized resource on each
 * read, so a change of Resources.Culture shows on the next access without any cache. All but one
 * property go through Get, which prefixes the key; GraphicRecording reads a key without the prefix
 * and has its own fallback. ToolCard uses a subset of these texts for its action, scope, pin and
 * availability strings.
 */
namespace ZalreLia.UI.ToolCenter;

/// <summary>
/// Tool Center strings - backed by Resources.resx keys prefixed with ToolCenter.
/// </summary>
public static class ToolCenterText
{
    /// <summary>
    /// When no resource exists, GetString returns null and the key without its prefix is returned,
    /// so a missing entry shows as a readable key such as InUse instead of failing. A null
    /// Resources.Culture makes the ResourceManager use the current UI culture.
    /// </summary>
    private static string Get(string key)
        => ZalreLia.Properties.Resources.ResourceManager.GetString(
               "ToolCenter" + key,
               ZalreLia.Properties.Resources.Culture) ?? key;

    /// <summary>
    /// Mode and card status texts; InUse, NextStartup, SwitchAndRestart, RestartRequired, AllModes
    /// and StandardAndMixer are the values ToolCard chooses between for its action and scope lines.
    /// </summary>
    public static string ChangeModeInCenter => Get("ChangeModeInCenter");
    public static string OpenModeControls => Get("OpenModeControls");
    public static string Diagnostics => Get("Diagnostics");
    public static string Modes => Get("Modes");
    public static string Features => Get("Features");
    public static string StandardDescription => Get("StandardDescription");
    public static string StandardFeatures => Get("StandardFeatures");
    public static string InUse => Get("InUse");
    public static string NextStartup => Get("NextStartup");
    public static string CurrentMode => Get("CurrentMode");
    public static string NextMode => Get("NextMode");
    public static string SwitchAndRestart => Get("SwitchAndRestart");
    public static string RestartRequired => Get("RestartRequired");
    public static string Pin => Get("Pin");
    public static string Unpin => Get("Unpin");
    public static string AllModes => Get("AllModes");
    public static string StandardAndMixer => Get("StandardAndMixer");
    /// <summary>
    /// RequiresStandardOrMixer and RequiresMeeting are blockers returned by
    /// ToolCard.AvailabilityText, and either one makes a card unable to open.
    /// </summary>
    public static string RequiresStandardOrMixer => Get("RequiresStandardOrMixer");
    public static string RequiresMeeting => Get("RequiresMeeting");
    public static string ModeHint => Get("ModeHint");
    public static string FeatureHint => Get("FeatureHint");

    /// <summary>
    /// Labels for the tool list, pin management and mode exit actions; each call repeats the
    /// resource lookup.
    /// </summary>
    public static string Tools => Get("Tools");
    public static string Connections => Get("Connections");
    public static string Add => Get("Add");
    public static string Open => Get("Open");
    public static string Added => Get("Added");
    public static string Details => Get("Details");
    public static string Remove => Get("Remove");
    public static string Manage => Get("Manage");
    public static string ManagerTitle => Get("ManagerTitle");
    public static string ManagerHint => Get("ManagerHint");
    public static string Undo => Get("Undo");
    public static string Removed => Get("Removed");
    public static string Capacity => Get("Capacity");
    public static string MoveUp => Get("MoveUp");
    public static string MoveDown => Get("MoveDown");
    public static string Close => Get("Close");
    public static string ReturnToStandard => Get("ReturnToStandard");
    public static string ExitReception => Get("ExitReception");
    public static string ExitMixer => Get("ExitMixer");
    /// <summary>
    /// SwitchHint replaces the card description as the action tooltip on a mode card that is not
    /// the active mode.
    /// </summary>
    public static string SwitchHint => Get("SwitchHint");
    public static string Preview => Get("Preview");
    public static string ReceptionFeatures => Get("ReceptionFeatures");
    public static string MixerFeatures => Get("MixerFeatures");
    public static string EditorFeatures => Get("EditorFeatures");
    public static string ConversationSlide => Get("ConversationSlide");
    public static string MicrophoneSlide => Get("MicrophoneSlide");
    public static string TranslationSlide => Get("TranslationSlide");
    public static string ConfirmSlide => Get("ConfirmSlide");
    public static string ScriptSlide => Get("ScriptSlide");
    public static string GraphicCreateSlide => Get("GraphicCreateSlide");
    public static string GraphicSaveSlide => Get("GraphicSaveSlide");
    public static string EmptyPins => Get("EmptyPins");
    public static string More => Get("More");
    public static string PreviousImage => Get("PreviousImage");
    public static string NextImage => Get("NextImage");
    public static string Title => Get("Title");
    public static string Tagline => Get("Tagline");
    public static string Search => Get("Search");
    public static string All => Get("All");
    public static string Conversation => Get("Conversation");
    public static string Audio => Get("Audio");
    public static string Editing => Get("Editing");
    public static string Reception => Get("Reception");
    public static string ReceptionDescription => Get("ReceptionDescription");
    public static string Mixer => Get("Mixer");
    public static string ModeSwitchPrompt => Get("ModeSwitchPrompt");
    public static string MixerDescription => Get("MixerDescription");
    public static string Editor => Get("Editor");
    /// <summary>
    /// Reads the title key without the ToolCenter prefix, so Get cannot be used, and the fallback
    /// is a fixed literal rather than the key.
    /// </summary>
    public static string GraphicRecording
        => ZalreLia.Properties.Resources.ResourceManager.GetString(
               "GraphicRecordingTitle",
               ZalreLia.Properties.Resources.Culture) ?? "AIグラレコ";
    public static string GraphicRecordingDescription => Get("GraphicRecordingDescription");
    public static string GraphicRecordingFeatures => Get("GraphicRecordingFeatures");
    public static string GraphicRecordingMeetingRequired => Get("GraphicRecordingMeetingRequired");
    public static string GraphicRecordingStandardModeRequired => Get("GraphicRecordingStandardModeRequired");
    /// <summary>
    /// Returned by ToolCard when a graphic recording card has a meeting but no AI access.
    /// </summary>
    public static string GraphicRecordingUnavailable => Get("GraphicRecordingUnavailable");
    public static string EditorMeetingRequired => Get("EditorMeetingRequired");
    public static string EditorStandardModeRequired => Get("EditorStandardModeRequired");
    public static string EditorDescription => Get("EditorDescription");
    /// <summary>
    /// ComingSoon serves as the action, tooltip, scope and availability text for any card that is
    /// not available.
    /// </summary>
    public static string ComingSoon => Get("ComingSoon");
    public static string Empty => Get("Empty");
}

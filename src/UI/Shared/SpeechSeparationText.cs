/*
 * Labels of the speech-separation (pause length) setting, its presets editor and its Tool Center
 * card. Each read looks up the resource key "SpeechSeparation" + key in the current resource
 * culture, with built-in English text when the resources hold no such key.
 */
using ZalreLia.Properties;

namespace ZalreLia.UI.Shared;

public static class SpeechSeparationText
{
    private static readonly Dictionary<string, string> Fallbacks = new()
    {
        ["Short"] = "Short",
        ["Long"] = "Long",
        ["Edit"] = "Edit presets",
        ["Add"] = "Add language",
        ["Languages"] = "Per-language presets",
        ["Common"] = "Common setting",
        ["LiveHint"] = "Changes apply to the recognition in progress.",
        ["FineTune"] = "Fine tune",
        ["AboveNormal"] = "Longer than normal",
        ["BelowNormal"] = "Shorter than normal",
        ["Description"] = "Sets how long a pause must last before a remark is split.",
        ["Features"] = "Short, normal and long presets, per-language values and fine tuning from 100 to 800 ms.",
        ["Help"] = "About speech separation",
        ["Explanation"] = "A pause of {0} ms or longer splits the remark.",
        ["Unsupported"] = "The selected recognition model does not support this setting.",
        ["Auto"] = "With automatic language detection the common setting applies.",
        ["SaveFailed"] = "The setting could not be saved.",
        ["Empty"] = "No language presets yet.",
        ["AddConfirm"] = "Add",
        ["Undo"] = "Undo",
        ["FallbackHint"] = "Used for languages without their own preset.",
        ["Remove"] = "Remove",
    };

    public static string Get(string key) =>
        Resources.ResourceManager.GetString("SpeechSeparation" + key, Resources.Culture)
        ?? (Fallbacks.TryGetValue(key, out var text) ? text : key);

    public static string Short => Get("Short");
    public static string Long => Get("Long");
    public static string Edit => Get("Edit");
    public static string Add => Get("Add");
    public static string Languages => Get("Languages");
    public static string Common => Get("Common");
    public static string LiveHint => Get("LiveHint");
    public static string FineTune => Get("FineTune");
}

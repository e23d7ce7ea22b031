/*
 * Labels of the speech-separation (pause length) setting, its presets editor and its Tool Center
 * card. Each read looks up the resource key "SpeechSeparation" + key in the current resource
 * culture; a key the resources lack shows as itself.
 */
using ZalreLia.Properties;

namespace ZalreLia.UI.Shared;

public static class SpeechSeparationText
{
    public static string Get(string key) =>
        Resources.ResourceManager.GetString("SpeechSeparation" + key, Resources.Culture)
        ?? key;

    public static string Short => Get("Short");
    public static string Long => Get("Long");
    public static string Edit => Get("Edit");
    public static string Add => Get("Add");
    public static string Languages => Get("Languages");
    public static string Common => Get("Common");
    public static string LiveHint => Get("LiveHint");
    public static string FineTune => Get("FineTune");
}

/*
 * Supplies the localized labels for the startup-mode setting. Each string is read from the app's
 * resource manager in the current resource culture, with built-in English text when a key has no
 * value.
 */
using System.Resources;
using ZalreLia.Properties;
using ZalreLia.Models;

namespace ZalreLia.UI.Shared;

public static class ApplicationModeText
{
    /// <summary>
    /// GetString returns null for a missing key, which selects the fallback. Keys come from nameof,
    /// so renaming a resource property also renames its key.
    /// </summary>
    private static string Get(string key, string fallback) =>
        Resources.ResourceManager.GetString(key, Resources.Culture) ?? fallback;
    public static string Title => Get(nameof(Resources.StartupModeTitle), "Next startup mode");
    public static string Standard => Get(nameof(Resources.StartupModeStandard), "Standard captions");
    public static string Reception => Get(nameof(Resources.StartupModeReception), "Reception");
    public static string Mixer => Get(nameof(Resources.StartupModeMixer), "Mixer (max 5 inputs)");
    public static string Note => Get(nameof(Resources.StartupModeNote), "Applied at the next startup/login. Recognition starts manually.");
    public static string CorporateOnly => Get(nameof(Resources.StartupModeCorporateOnly), "Reception and Mixer require a corporate edition login.");
    public static string Forced => Get(nameof(Resources.StartupModeForced), "This group requires reception mode.");
    public static string Restart => Get(nameof(Resources.StartupModeRestart), "The selected mode will be applied at the next startup. Restart now?");
    public static string Inputs => Get(nameof(Resources.StartupModeInputs), "Mixer input settings");

    /// <summary>
    /// Any mode other than Reception or Mixer, including undefined enum values, gets the Standard
    /// label.
    /// </summary>
    public static string Name(ApplicationStartupMode mode) => mode switch
    {
        ApplicationStartupMode.Reception => Reception,
        ApplicationStartupMode.Mixer => Mixer,
        _ => Standard
    };
}

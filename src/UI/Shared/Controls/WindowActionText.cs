/*
 * Labels of the boards' window actions that the resources may lack; each read looks the key up in
 * the current resource culture, with built-in English text as the fallback.
 */
namespace ZalreLia.UI.Shared.Controls;

internal static class WindowActionText
{
    public static string DisableAlwaysOnTop =>
        Properties.Resources.ResourceManager.GetString("DisableAlwaysOnTop", Properties.Resources.Culture) ?? "Stop displaying on top";
}

/*
 * Tooltip texts of the settings pages built in code. GetText reads the resource named key +
 * "Tooltip", else the key itself, in the current resource culture; with neither, the element gets
 * no tooltip.
 */
namespace ZalreLia.UI.Shared.Controls;

internal static class ToolTipTextExtension
{
    public static string? GetText(string key) =>
        Properties.Resources.ResourceManager.GetString(key + "Tooltip", Properties.Resources.Culture)
        ?? Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture);
}

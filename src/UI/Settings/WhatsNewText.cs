/*
 * What's New labels, looked up from resource keys prefixed with WhatsNew; a missing key shows as
 * the key itself, like the Tool Center texts.
 */
namespace ZalreLia.UI.Shared;

internal static class WhatsNewText
{
    private static string Get(string key)
        => Properties.Resources.ResourceManager.GetString("WhatsNew" + key, Properties.Resources.Culture) ?? key;

    internal static string Open => Get("Open");
    internal static string Title => Get("Title");
    /// <summary>Takes the release version as {0}.</summary>
    internal static string Body => Get("Body");
}

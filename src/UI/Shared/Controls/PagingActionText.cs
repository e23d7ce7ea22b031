/*
 * Exposes the pager's four action labels as static properties that look up the application's
 * resource strings on each access, using Resources.Culture.
 */
using ZalreLia.Properties;

namespace ZalreLia.UI.Shared.Controls;

/// <summary>
/// Supplies the documented names of the shared Material DataGrid pager's
/// four standard actions. Its strings live in the application resources.
/// </summary>
public static class PagingActionText
{
    public static string FirstPage => Get("PagingFirstPage");
    public static string PreviousPage => Get("PagingPreviousPage");
    public static string NextPage => Get("PagingNextPage");
    public static string LastPage => Get("PagingLastPage");

    /// <summary>
    /// The ! only silences the nullable warning; a missing key still yields null.
    /// </summary>
    private static string Get(string key) =>
        Resources.ResourceManager.GetString(key, Resources.Culture)!;
}

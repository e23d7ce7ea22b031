/*
 * Text shown for account identifiers on the settings page. A code keeps its first three and last
 * two characters and the rest becomes '*', so "BDP_76494" shows as "BDP****94"; codes of five
 * characters or fewer are masked whole.
 */
namespace ZalreLia.UI.Settings;

internal static class AccountDisplayFormatter
{
    internal static string MaskUserCode(string? code)
    {
        if (string.IsNullOrEmpty(code)) return string.Empty;
        if (code.Length <= 5) return new string('*', code.Length);
        return code.Substring(0, 3) + new string('*', code.Length - 5) + code.Substring(code.Length - 2);
    }
}

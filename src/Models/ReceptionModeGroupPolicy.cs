namespace ZalreLia.Models
{
    /// <summary>
    /// Pure reception-mode activation logic.
    /// GROUP_CD === "BDP_76494" force-enables it (overriding a persisted off).
    /// </summary>
    public static class ReceptionModeGroupPolicy
    {
        // Whether reception mode should be enabled: the forced group OR the local flag.
        public static bool IsEnabled(string? groupCode, bool localSettingEnabled) =>
            IsForced(groupCode) || localSettingEnabled;

        // true only for exactly "BDP_76494" (defensive: empty/other/null => false).
        public static bool IsForced(string? groupCode) =>
            string.Equals(groupCode, "BDP_76494", StringComparison.OrdinalIgnoreCase);
    }
}

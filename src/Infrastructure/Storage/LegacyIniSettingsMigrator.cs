/*
 * Moves settings from the file earlier versions kept (AppConfig.StoreFileName) into the current
 * settings object. That file holds the same settings tree as text; properties it lacks keep their
 * defaults, and a file that cannot be read as such gives false, so SettingsStore never replaces
 * it with defaults.
 */
using Newtonsoft.Json;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;

namespace ZalreLia.Infrastructure.Storage;

internal static class LegacyIniSettingsMigrator
{
    internal static bool TryMigrate(string path, out SettingsRoot? settings)
    {
        settings = null;
        try
        {
            settings = JsonConvert.DeserializeObject<SettingsRoot>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ClsLog.Error(ex);
        }
        return settings != null;
    }
}

/*
 * Keeps each user's saved meeting passwords in a JSON file of its own (AppConfig
 * ChannelSessionStorePath with the user code), the passwords encrypted like other stored
 * credentials. Only the signed-in user's file is kept: RemoveUnmatchedUserData deletes the others.
 */
using Newtonsoft.Json;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;

namespace ZalreLia.Infrastructure.Storage;

internal static class ChannelSessionStore
{
    private static string PathFor(string userCode) => string.Format(AppConfig.ChannelSessionStorePath, userCode);

    public static void Insert(string userCode, Dictionary<string, string> passwords)
    {
        try
        {
            var path = PathFor(userCode);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var encrypted = passwords.ToDictionary(pair => pair.Key, pair => EncryptionHelper.Encrypt(pair.Value));
            File.WriteAllText(path, JsonConvert.SerializeObject(encrypted));
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// A missing or unreadable file gives an empty map.
    /// </summary>
    public static Dictionary<string, string> Select(string userCode)
    {
        try
        {
            var path = PathFor(userCode);
            if (!File.Exists(path)) return new Dictionary<string, string>();
            var stored = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            return stored?.ToDictionary(pair => pair.Key, pair => EncryptionHelper.Decrypt(pair.Value)) ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return new Dictionary<string, string>();
        }
    }

    public static void RemoveUnmatchedUserData(string userCode)
    {
        try
        {
            var keep = Path.GetFullPath(PathFor(userCode));
            var directory = Path.GetDirectoryName(keep)!;
            if (!Directory.Exists(directory)) return;
            foreach (var file in Directory.GetFiles(directory, "*.json"))
            {
                if (!string.Equals(Path.GetFullPath(file), keep, StringComparison.OrdinalIgnoreCase)) File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }
}

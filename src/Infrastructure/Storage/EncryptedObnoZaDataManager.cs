/*
 * Keeps small data records as encrypted JSON files in a hidden system folder under the roaming
 * app data, one file per name. Load returns null when the file is missing or cannot be decrypted
 * or read, so a damaged file counts as no data. Update reads, changes and writes a record under
 * one lock, so two updates never lose each other's changes.
 */
using Newtonsoft.Json;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;

namespace ZalreLia.Infrastructure.Storage;

public static class EncryptedObnoZaDataManager
{
    private static readonly object Gate = new();

    internal static string FolderPath => Path.Combine(AppConfig.RoamingFileName, "data");

    public static void CreateSystemHiddenFolder()
    {
        var folder = Directory.CreateDirectory(FolderPath);
        folder.Attributes |= FileAttributes.Hidden | FileAttributes.System;
    }

    public static T? Load<T>(string name) where T : class
    {
        lock (Gate) return Read<T>(name);
    }

    /// <summary>
    /// A missing or unreadable record starts from a new instance.
    /// </summary>
    public static void Update<T>(string name, Action<T> update) where T : class, new()
    {
        lock (Gate)
        {
            var data = Read<T>(name) ?? new T();
            update(data);
            Directory.CreateDirectory(FolderPath);
            File.WriteAllText(FilePath(name), EncryptionHelper.encrypt2(JsonConvert.SerializeObject(data), KeyConst.LegacyEncryptionKey));
        }
    }

    public static void Update(string name, Action<ObnoZaSaveData> update) => Update<ObnoZaSaveData>(name, update);

    private static string FilePath(string name) => Path.Combine(FolderPath, name + ".dat");

    private static T? Read<T>(string name) where T : class
    {
        var path = FilePath(name);
        if (!File.Exists(path)) return null;
        try
        {
            var json = EncryptionHelper.decrypt2(File.ReadAllText(path), KeyConst.LegacyEncryptionKey);
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or IOException)
        {
            ClsLog.Error(ex);
            return null;
        }
    }
}

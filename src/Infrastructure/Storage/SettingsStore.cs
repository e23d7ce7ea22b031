/*
 * Persists the app's settings as one JSON file with a rolling backup, and every load and save runs
 * under one static lock. Loading tries the primary file, then the backup, then a legacy-format
 * file, and finally fresh defaults. Saving is allowed only after one of those paths has produced
 * settings. Each save normalizes the object, stamps the current version, encrypts the proxy
 * password on a separate copy, then writes a flushed temporary file and swaps it in, keeping the
 * old file as backup. Callers can capture snapshots without the lock, and SaveCaptured refuses or
 * skips stale ones by load generation and revision.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalreLia.Audio.Mixer;
using ZalreLia.Contanst;
using ZalreLia.Models;

namespace ZalreLia.Infrastructure.Storage;

internal class SettingsStore
{
    /// <summary>
    /// Used for both reading and writing, so the file never gains a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Guards every static field below. Loads and all save paths take it, while Capture relies only
    /// on Interlocked counters.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// False while the primary file is unread, unreadable or differs from what was loaded after
    /// board recovery. In that state SaveCore moves the existing file aside before replacing it.
    /// </summary>
    private static bool primarySettingsAreKnownValid;
    /// <summary>
    /// Gate for all writes. It is cleared at the start of each load and set only once a load path
    /// has produced settings, so a failed load never overwrites files with defaults.
    /// </summary>
    private static bool savingAllowed;
    /// <summary>
    /// Bumped on every load. A snapshot taken under an earlier generation is refused by
    /// SaveCaptured.
    /// </summary>
    private static long loadGeneration;
    /// <summary>
    /// Compact JSON of the state last known to be on disk, compared ordinally to skip unchanged
    /// saves. Null forces the next save.
    /// </summary>
    private static string? lastPersistedSnapshot;
    private static long nextSnapshotRevision;
    /// <summary>
    /// Revisions order snapshots: if revisions 3 and 4 are captured and 4 is saved first, this
    /// becomes 4 and snapshot 3 is then skipped.
    /// </summary>
    private static long lastSavedRevision;
    private static string FolderPath => AppConfig.RoamingFileName;
    private static string JsonPath => Path.Combine(FolderPath, "settings.json");
    private static string BackupPath => Path.Combine(FolderPath, "settings.json.bak");

    public static SettingsRoot LoadOrCreate()
    {
        return LoadWithRetry(() => Thread.Sleep(200));
    }

    /// <summary>
    /// Calls LoadOnce at most twice and calls waitBeforeRetry only between the two attempts. Only
    /// I/O, invalid-data, access and security exceptions are retried; anything else escapes at
    /// once. After two failures the last exception is wrapped in SettingsLoadException and saving
    /// stays disabled.
    /// </summary>
    internal static SettingsRoot LoadWithRetry(Action waitBeforeRetry)
    {
        lock (SyncRoot)
        {
            savingAllowed = false;
            primarySettingsAreKnownValid = false;
            Interlocked.Increment(ref loadGeneration);
            Exception? lastFailure = null;
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    return LoadOnce();
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // Cleared again because LoadOnce may already have enabled saving before its
                    // own SaveCore call threw.
                    savingAllowed = false;
                    primarySettingsAreKnownValid = false;
                    lastFailure = ex;
                    Infrastructure.Logging.ClsLog.Warn(
                        $"Settings load attempt {attempt + 1} failed ({ex.GetType().Name}, 0x{ex.HResult:X8}).");
                    if (attempt == 0)
                    {
                        waitBeforeRetry();
                    }
                }
            }
            throw new SettingsLoadException(lastFailure);
        }
    }

    /// <summary>
    /// Runs without the lock. It serializes the current state and records the proxy-password
    /// fallback fields beside the JSON, and SaveSnapshot.Settings puts those fields back when the
    /// snapshot is written.
    /// </summary>
    internal static SaveSnapshot Capture(SettingsRoot settings) =>
        new(
            Json: CreateSettingsSnapshot(settings),
            PasswordFallback: settings.RecordingSetting?.EncryptedProxyPasswordFallback,
            PreservePasswordFallback: settings.RecordingSetting?.PreserveEncryptedProxyPassword == true,
            Revision: Interlocked.Increment(ref nextSnapshotRevision),
            LoadGeneration: Interlocked.Read(ref loadGeneration));

    /// <summary>
    /// Returns false when saving is disabled or the snapshot predates the latest load. Returns true
    /// without writing when a newer revision was already saved, or when onlyIfChanged is set and
    /// the JSON matches the last persisted state. Otherwise it writes, and records the revision
    /// only if the write succeeds.
    /// </summary>
    internal static bool SaveCaptured(SaveSnapshot snapshot, bool onlyIfChanged)
    {
        lock (SyncRoot)
        {
            if (!savingAllowed || snapshot.LoadGeneration != loadGeneration)
            {
                return false;
            }
            if (snapshot.Revision < lastSavedRevision)
            {
                return true;
            }
            var skipUnchanged = onlyIfChanged && string.Equals(snapshot.Json, lastPersistedSnapshot, StringComparison.Ordinal);
            var success = skipUnchanged || SaveCapturedCore(snapshot.Settings, snapshot.Json);
            if (success)
            {
                lastSavedRevision = snapshot.Revision;
            }
            return success;
        }
    }

    /// <summary>
    /// Turns any save exception into a logged false, so callers get a result instead of an
    /// exception.
    /// </summary>
    private static bool SaveCapturedCore(SettingsRoot settings, string? json)
    {
        try
        {
            SaveCore(settings, json);
            return true;
        }
        catch (Exception ex)
        {
            Infrastructure.Logging.ClsLog.Error(ex);
            return false;
        }
    }

    /// <summary>
    /// Each fallback step runs only when the earlier files are definitively missing, never merely
    /// unreadable: primary, then backup, then legacy migration, then defaults.
    /// </summary>
    private static SettingsRoot LoadOnce()
    {
        Directory.CreateDirectory(FolderPath);
        var primaryResult = ReadSettingsCore(JsonPath, out var settings, useBackup: true, out _, out var boardRecovered);
        if (primaryResult == SettingsReadState.Valid)
        {
            // After board settings are rebuilt in memory, the file on disk no longer matches what
            // was loaded. It is therefore not marked valid and gets moved aside on the next write.
            primarySettingsAreKnownValid = !boardRecovered;
            savingAllowed = true;
            var persisted = true;
            // Rewrites at once when the data was repaired or carries another version, so the file
            // gets the current version stamp.
            if (boardRecovered || settings!.Version?.SoftwereVersion != AppConfig.Version)
            {
                persisted = SaveCapturedCore(settings!, null);
            }
            if (persisted)
            {
                RememberPersistedSnapshot(settings!);
            }
            else
            {
                // The write failed, so a null snapshot makes the next SaveIfChanged write even if
                // nothing changed.
                lastPersistedSnapshot = null;
            }
            return settings!;
        }
        // Unavailable becomes an IOException so LoadWithRetry tries again, instead of falling
        // through to the backup and bypassing a primary that may be fine.
        if (primaryResult == SettingsReadState.Unavailable)
        {
            throw new IOException("Primary settings are temporarily unreadable.");
        }

        var backupResult = ReadSettings(BackupPath, out settings);
        if (backupResult == SettingsReadState.Valid)
        {
            savingAllowed = true;
            // The primary is not marked known valid here, so SaveCore first moves a corrupt
            // primary to a settings.corrupt file and then writes the backup contents back as the
            // primary.
            SaveCore(settings!);
            Infrastructure.Logging.ClsLog.Info("設定(JSON)をバックアップから復旧しました。");
            return settings!;
        }
        // Any Invalid or Unavailable result stops the load here, so existing but unreadable files
        // are never replaced by legacy data or defaults.
        if (primaryResult != SettingsReadState.Missing || backupResult != SettingsReadState.Missing)
        {
            throw new InvalidDataException("No readable settings or backup.");
        }

        // Migration runs only when neither JSON file exists. A legacy file that fails to migrate
        // throws rather than starting over with defaults.
        if (FileExistsForLoad(AppConfig.StoreFileName))
        {
            if (!LegacyIniSettingsMigrator.TryMigrate(AppConfig.StoreFileName, out settings))
            {
                throw new InvalidDataException("Existing legacy settings could not be migrated.");
            }
            savingAllowed = true;
            SaveCore(settings!);
            return settings!;
        }

        settings = NormalizeSettings(new SettingsRoot());
        PolicyConsentBootstrap.ApplyFreshInstallDefaults(settings);
        savingAllowed = true;
        SaveCore(settings);
        return settings;
    }

    /// <summary>
    /// File.Exists reports false for any error, but here only a missing file or folder gives false.
    /// Access and I/O errors propagate and count as failures, not absence.
    /// </summary>
    private static bool FileExistsForLoad(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes unconditionally under the lock and logs on failure instead of throwing, including
    /// when saving is disabled. The existing file is left in place.
    /// </summary>
    public static void Save(SettingsRoot settings)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        lock (SyncRoot)
        {
            try
            {
                SaveCore(settings);
            }
            catch (Exception ex)
            {
                Infrastructure.Logging.ClsLog.Error("設定(JSON)の保存に失敗しました。既存ファイルは保持されます。");
                Infrastructure.Logging.ClsLog.Error(ex);
            }
        }
    }

    /// <summary>
    /// A null argument means nothing to save and returns true, and disabled saving returns false.
    /// Otherwise it writes only when the compact JSON differs from the last persisted snapshot.
    /// Errors are logged and reported as false.
    /// </summary>
    public static bool SaveIfChanged(SettingsRoot? settings)
    {
        if (settings == null) return true;
        lock (SyncRoot)
        {
            try
            {
                if (!savingAllowed) return false;
                var snapshot = CreateSettingsSnapshot(settings);
                if (string.Equals(snapshot, lastPersistedSnapshot, StringComparison.Ordinal))
                {
                    return true;
                }
                SaveCore(settings, snapshot);
                return true;
            }
            catch (Exception ex)
            {
                Infrastructure.Logging.ClsLog.Error("変更された設定(JSON)の自動保存に失敗しました。既存ファイルは保持されます。");
                Infrastructure.Logging.ClsLog.Error(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Throws when saving is disabled or RecordingSetting is null. Normalization and the version
    /// stamp are applied to the caller's object, so it changes in memory too.
    /// </summary>
    private static void SaveCore(SettingsRoot settings, string? capturedSnapshot = null)
    {
        if (!savingAllowed)
        {
            throw new SettingsLoadException(null);
        }
        if (settings?.RecordingSetting == null)
        {
            throw new InvalidDataException("Missing recording settings.");
        }
        Directory.CreateDirectory(FolderPath);
        settings = NormalizeSettings(settings);
        // A snapshot captured under another version would no longer match after stamping, so it is
        // dropped and the settings are serialized again.
        if (settings.Version.SoftwereVersion != AppConfig.Version)
        {
            capturedSnapshot = null;
        }
        settings.Version = new AppVersion { SoftwereVersion = AppConfig.Version };
        var json = capturedSnapshot ?? CreateSettingsSnapshot(settings);
        // Round-tripping the JSON gives a separate object, so encrypting the password never
        // touches the in-memory settings.
        var persistable = JsonConvert.DeserializeObject<SettingsRoot>(json) ??
            throw new InvalidDataException("Empty settings snapshot.");
        ProtectProxyPassword(settings.RecordingSetting, persistable.RecordingSetting);
        var persistedJson = JsonConvert.SerializeObject(persistable, Formatting.Indented);
        // A unique temporary name in the settings folder keeps the swap within one folder.
        var temporaryPath = Path.Combine(FolderPath, $"settings.{Guid.NewGuid():N}.tmp");
        try
        {
            WriteAllTextDurably(temporaryPath, persistedJson);

            // A primary that was not loaded intact is moved aside first. If that fails, the write
            // is aborted, so the file is neither overwritten nor rotated into the backup.
            if (FileExistsForLoad(JsonPath) && !primarySettingsAreKnownValid && !TryQuarantineInvalidPrimary())
            {
                throw new IOException("既存の設定JSONを安全に退避できませんでした。");
            }

            if (File.Exists(JsonPath))
            {
                try
                {
                    // Replace puts the new file in place and moves the old primary into the backup
                    // in one call. On IOException or platform refusal, the copy-then-move fallback
                    // does the same in two steps.
                    File.Replace(temporaryPath, JsonPath, BackupPath, ignoreMetadataErrors: true);
                }
                catch (PlatformNotSupportedException)
                {
                    ReplaceWithCopyFallback(temporaryPath);
                }
                catch (IOException)
                {
                    ReplaceWithCopyFallback(temporaryPath);
                }
            }
            else
            {
                File.Move(temporaryPath, JsonPath);
            }
            primarySettingsAreKnownValid = true;
            // Stores the compact JSON from before encryption, the same form CreateSettingsSnapshot
            // yields, so later comparisons match.
            lastPersistedSnapshot = json;
        }
        finally
        {
            // After a successful replace or move the temporary file is already gone, so this only
            // cleans up after failures.
            TryDeleteTemporaryFile(temporaryPath);
        }
    }

    private static void RememberPersistedSnapshot(SettingsRoot settings)
    {
        lastPersistedSnapshot = CreateSettingsSnapshot(settings);
    }

    /// <summary>
    /// Compact form used only for change comparisons and snapshots; the file itself is written
    /// indented.
    /// </summary>
    private static string CreateSettingsSnapshot(SettingsRoot settings) =>
        JsonConvert.SerializeObject(settings, Formatting.None);

    /// <summary>
    /// Replaces every null section with a new default so SaveCore and the rest of the app can
    /// dereference them. The object is changed in place and returned, and only a null input yields
    /// a new root. AllowWhiteBoard on the default panel properties is forced to true every time.
    /// </summary>
    private static SettingsRoot NormalizeSettings(SettingsRoot? settings)
    {
        settings ??= new SettingsRoot();
        settings.Version ??= new AppVersion();
        settings.AccountColors ??= new AccountColorSettings();
        settings.StreammingPanelProperties ??= new StreammingPanelProperties();
        settings.StreammingPanelPropertiesDefault ??= new StreammingPanelProperties();
        settings.StreammingPanelPropertiesDefault.AllowWhiteBoard = true;
        settings.Size ??= new WindowSizeInfo();
        settings.DefaultSize ??= new WindowSizeInfo();
        settings.RecordingSetting ??= new RecordingSetting();
        settings.RecordingSetting.Mixer ??= new MixerConfiguration();
        settings.SecondaryPanelSettings ??= new List<SecondaryPanelSetting>();
        settings.PolicyConsents ??= new List<PolicyConsent>();
        settings.CloseBehavior ??= new CloseBehaviorSetting();
        settings.ToolCenter ??= new ToolCenterSetting();
        settings.ToolCenter.PinnedToolIds ??= new List<string>();
        settings.TransparentConversation ??= new TransparentConversationSetting();
        settings.TransparentConversation.MicrophoneSoftwareGains ??= new Dictionary<string, double>();
        return settings;
    }

    private static SettingsReadState ReadSettings(string path, out SettingsRoot? settings)
    {
        return ReadSettingsCore(path, out settings, useBackup: false, out _, out _);
    }

    /// <summary>
    /// Reads one file and classifies it. Missing means an absent file or folder. Invalid means
    /// unparsable JSON or a RecordingSetting that is not an object. Unavailable means an I/O,
    /// access or security error, and anything else is Valid. With useBackup set, board repair may
    /// take values from the backup, which is read with useBackup off so there is no further
    /// recursion.
    /// </summary>
    private static SettingsReadState ReadSettingsCore(
        string path,
        out SettingsRoot? settings,
        bool useBackup,
        out JObject? document,
        out bool boardRecovered)
    {
        settings = null;
        document = null;
        boardRecovered = false;
        try
        {
            var json = File.ReadAllText(path, Utf8NoBom);
            document = JObject.Parse(json);
            if (document["RecordingSetting"] is not JObject)
            {
                return SettingsReadState.Invalid;
            }
            if (BoardSettingsRecovery.NeedsRecovery(document))
            {
                JObject? backupDocument = null;
                if (useBackup)
                {
                    var backupResult = ReadSettingsCore(
                        BackupPath,
                        out _,
                        useBackup: false,
                        out backupDocument,
                        out _);
                    // An unreadable backup makes the primary Unavailable too, so the load is
                    // retried rather than repaired without the backup.
                    if (backupResult == SettingsReadState.Unavailable)
                    {
                        return backupResult;
                    }
                    if (backupResult != SettingsReadState.Valid)
                    {
                        // A missing or invalid backup is not used, so Recover receives null.
                        backupDocument = null;
                    }
                }
                boardRecovered = BoardSettingsRecovery.Recover(document, backupDocument);
            }
            settings = document.ToObject<SettingsRoot>();
            if (settings == null)
            {
                return SettingsReadState.Invalid;
            }
            settings = NormalizeSettings(settings);
            // Legacy ruby flags are carried over only as an explicit false. For example, AllowRuby
            // false with no RubyPreference key sets RubyPreference to false, while AllowRuby true
            // leaves the deserialized value.
            if (document["StreammingPanelProperties"] is JObject rubyPrefSource)
            {
                var pref = settings.StreammingPanelProperties;

                // 新しいキーは【無い場合だけ】legacy を救済する。
                if (rubyPrefSource.Property(nameof(StreammingPanelProperties.RubyPreference)) == null)
                {
                    if ((bool?)rubyPrefSource["AllowRuby"] == false)
                    {
                        pref.RubyPreference = false;
                    }
                }
                if (rubyPrefSource.Property(nameof(StreammingPanelProperties.TranslateRubyPreference)) == null)
                {
                    if ((bool?)rubyPrefSource["AllowTranslateRuby"] == false)
                    {
                        pref.TranslateRubyPreference = false;
                    }
                }
            }
            // Decryption comes last, so every Valid result holds either the plaintext password or
            // a preserved fallback.
            UnprotectProxyPassword(settings.RecordingSetting);
            return SettingsReadState.Valid;
        }
        catch (FileNotFoundException)
        {
            return SettingsReadState.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            return SettingsReadState.Missing;
        }
        catch (JsonException)
        {
            // Parse and conversion errors from Json.NET derive from JsonException and mark the
            // file Invalid. Access problems are kept apart because they may be retried.
            settings = null;
            return SettingsReadState.Invalid;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            settings = null;
            return SettingsReadState.Unavailable;
        }
    }

    /// <summary>
    /// CreateNew refuses to overwrite an existing file. The writer leaves the stream open, so the
    /// writer is flushed first and the write-through stream is then flushed to disk before the file
    /// is swapped in.
    /// </summary>
    private static void WriteAllTextDurably(string path, string content)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        using var writer = new StreamWriter(stream, Utf8NoBom, bufferSize: 4096, leaveOpen: true);
        writer.Write(content);
        writer.Flush();
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Works only on the persistable copy. If decryption failed at load, the preserve flag is set,
    /// no new password was typed and a fallback exists, the original ciphertext is written back
    /// unchanged. Otherwise a non-empty password is encrypted and an empty one stays empty.
    /// </summary>
    private static void ProtectProxyPassword(RecordingSetting? source, RecordingSetting? persistable)
    {
        if (persistable == null) return;
        if (source?.PreserveEncryptedProxyPassword == true &&
            string.IsNullOrEmpty(source.ProxyPassword) &&
            !string.IsNullOrEmpty(source.EncryptedProxyPasswordFallback))
        {
            persistable.ProxyPassword = source.EncryptedProxyPasswordFallback;
            return;
        }
        if (!string.IsNullOrEmpty(persistable.ProxyPassword))
        {
            persistable.ProxyPassword = Infrastructure.Security.EncryptionHelper.Encrypt(persistable.ProxyPassword);
        }
    }

    /// <summary>
    /// Only values with the "dpapi:v1:" prefix are decrypted, and other values are left as read. On
    /// success the fallback is cleared. On failure the ciphertext becomes the fallback, the
    /// preserve flag is set and the password is blanked, and ProtectProxyPassword relies on those
    /// to write the ciphertext back.
    /// </summary>
    private static void UnprotectProxyPassword(RecordingSetting? recording)
    {
        if (recording == null || string.IsNullOrEmpty(recording.ProxyPassword) ||
            !recording.ProxyPassword!.StartsWith("dpapi:v1:", StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            recording.ProxyPassword = Infrastructure.Security.EncryptionHelper.Decrypt(recording.ProxyPassword);
            recording.PreserveEncryptedProxyPassword = false;
            recording.EncryptedProxyPasswordFallback = null;
        }
        catch (Exception ex)
        {
            Infrastructure.Logging.ClsLog.Error("保存されたプロキシパスワードを復号できませんでした。");
            Infrastructure.Logging.ClsLog.Error(ex);
            recording.EncryptedProxyPasswordFallback = recording.ProxyPassword;
            recording.PreserveEncryptedProxyPassword = true;
            recording.ProxyPassword = string.Empty;
        }
    }

    /// <summary>
    /// Used when File.Replace is unsupported or throws an IOException.
    /// </summary>
    private static void ReplaceWithCopyFallback(string temporaryPath)
    {
        // Copy before moving the temporary file into place. If an unexpected I/O
        // exception interrupts this path, the primary settings file remains valid.
        File.Copy(JsonPath, BackupPath, overwrite: true);
        File.Move(temporaryPath, JsonPath, overwrite: true);
    }

    /// <summary>
    /// A missing primary needs no quarantine. Otherwise the file is renamed with a millisecond
    /// timestamp, and any failure is logged and returned as false, which makes SaveCore abort.
    /// </summary>
    private static bool TryQuarantineInvalidPrimary()
    {
        if (!File.Exists(JsonPath))
        {
            return true;
        }
        try
        {
            var quarantinePath = Path.Combine(FolderPath, $"settings.corrupt.{DateTime.Now:yyyyMMddHHmmssfff}.json");
            File.Move(JsonPath, quarantinePath);
            Infrastructure.Logging.ClsLog.Warn($"読み込めない設定JSONを退避しました。path='{quarantinePath}'");
            return true;
        }
        catch (Exception ex)
        {
            Infrastructure.Logging.ClsLog.Error("読み込めない設定JSONの退避に失敗しました。");
            Infrastructure.Logging.ClsLog.Error(ex);
            return false;
        }
    }

    /// <summary>
    /// Best effort: failures are only logged, so they never mask the save's own result.
    /// </summary>
    private static void TryDeleteTemporaryFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Infrastructure.Logging.ClsLog.Info($"設定一時ファイルを削除できませんでした。path='{path}' message='{ex.Message}'");
        }
    }

    /// <summary>
    /// Produced by Capture. It carries the serialized state plus the revision and load generation
    /// that SaveCaptured checks.
    /// </summary>
    internal sealed record SaveSnapshot(
        string Json,
        string? PasswordFallback,
        bool PreservePasswordFallback,
        long Revision,
        long LoadGeneration)
    {
        /// <summary>
        /// Each access deserializes a fresh copy from Json, then restores the password fallback
        /// fields captured with it.
        /// </summary>
        internal SettingsRoot Settings
        {
            get
            {
                var settings = JsonConvert.DeserializeObject<SettingsRoot>(Json) ??
                    throw new InvalidDataException("Empty settings snapshot.");
                if (settings.RecordingSetting is { } recording)
                {
                    recording.PreserveEncryptedProxyPassword = PreservePasswordFallback;
                    recording.EncryptedProxyPasswordFallback = PasswordFallback;
                }
                return settings;
            }
        }
    }

    /// <summary>
    /// Loading continues to migration or defaults only when both files are Missing. An Invalid
    /// primary still falls back to the backup, while an Unavailable primary does not.
    /// </summary>
    private enum SettingsReadState
    {
        Missing,
        Valid,
        Invalid,
        Unavailable
    }
}

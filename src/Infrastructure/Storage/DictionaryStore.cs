/*
 * Downloads a signed-in group's dictionary files from S3 into a fresh staging folder, then swaps
 * them into the live dictionary folders, rolling back if any move fails. Login synchronization
 * runs on a background session: it first builds the merged local dictionary so callers can wait on
 * that, then downloads, converts CSV lists to XML and reports success. Concurrent calls for the
 * same user join the running task, while LoadingGate makes sure only one download-and-commit runs
 * at a time. Enable flags from the previous group files are read before the swap and reapplied to
 * the new entries, so a user's on/off choices survive a refresh.
 */
using Amazon.S3.Model;
using Microsoft.VisualBasic.FileIO;
using System.IO;
using System.Reflection;
using System.Text;
using ZalreLia.Extensions;
using ZalreLia.Services.Authentication;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Networking;
using ZalreLia.Speech.Text;
using ZalreLia.Contanst;

namespace ZalreLia.Infrastructure.Storage;

public class DictionaryStore
{
    /// <summary>
    /// Entries for the group's downloaded files, replaced as a whole by CloneS3Files after a commit
    /// and then renamed, filtered, sorted and numbered by ConvertToXml, which needs it to be
    /// non-null.
    /// </summary>
    public static List<DicModel> DicModels;

    /// <summary>
    /// Enable flags read from the group folder before the last commit; ConvertToXml copies them
    /// onto freshly converted CSV files with the same base name.
    /// </summary>
    public static List<OldDictionaryInfo> oldDictionarieInfoList = new List<OldDictionaryInfo>();
    /// <summary>
    /// Allows one cloud download-and-commit at a time, whether started by login synchronization or
    /// by DictionaryLoading.
    /// </summary>
    private static readonly SemaphoreSlim LoadingGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards synchronizationUser, synchronization and localPreparation so that starting, joining
    /// and cancelling a run see a consistent set.
    /// </summary>
    private static readonly object SynchronizationGate = new object();
    private static readonly LoginBackgroundTaskRunner SynchronizationRunner = new LoginBackgroundTaskRunner();
    /// <summary>
    /// The user object the current run was started for; compared by reference, so a new login
    /// object counts as a new user even with the same data.
    /// </summary>
    private static UserInfo synchronizationUser;
    private static Task<bool> synchronization;
    private static Task localPreparation = Task.CompletedTask;

    internal static Task WaitForLocalPreparationAsync(UserInfo user)
    {
        lock (SynchronizationGate)
        {
            // Only a caller holding the same user object waits; any other user, or no run at all,
            // gets a completed task at once.
            return ReferenceEquals(user, synchronizationUser) ? localPreparation : Task.CompletedTask;
        }
    }

    internal static Task<bool> SynchronizeForUserAsync(
        UserInfo user,
        bool atLogin,
        Action<LoginBackgroundTaskRunner.Session> onSynchronized = null,
        Func<bool, LoginBackgroundTaskRunner.Session, Task<bool>> synchronize = null)
    {
        lock (SynchronizationGate)
        {
            // A stale user object from an earlier login gets false without starting anything.
            if (user == null || !ReferenceEquals(user, AppContext.User))
            {
                return Task.FromResult(false);
            }

            // A call for the same user joins the existing task while it runs, and at login it
            // always joins; a later non-login call after completion starts a fresh run without
            // rebuilding the local dictionary first.
            bool startNewSynchronization = !ReferenceEquals(user, synchronizationUser);
            if (!startNewSynchronization && (atLogin || !synchronization.IsCompleted))
            {
                return synchronization;
            }

            // Only a run for a new user prepares the local dictionary first, so only then is there
            // a readiness signal to publish.
            TaskCompletionSource localReady = startNewSynchronization
                ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
                : null;
            var result = new TaskCompletionSource<bool>();
            LoginBackgroundTaskRunner.Session session = SynchronizationRunner.Start(
                () => ReferenceEquals(user, AppContext.User),
                ex => ClsLog.Error(ex),
                async current =>
                {
                    if (localReady is not null)
                    {
                        try
                        {
                            // The merged local dictionary is built before any download, and the
                            // signal is set in finally so waiters are released even if the build
                            // throws.
                            current.TryApply(BuildLocalDictionary);
                        }
                        finally
                        {
                            localReady.TrySetResult();
                        }
                    }

                    if (!current.IsCurrent)
                    {
                        return;
                    }

                    // The login run always passes true, so MeCab .dic files are downloaded too;
                    // the synchronize parameter can swap in a different download routine.
                    bool downloaded = await (synchronize ?? SynchronizeCloudDictionariesAsync)(true, current)
                        .ConfigureAwait(false);
                    if (downloaded && current.IsCurrent)
                    {
                        onSynchronized?.Invoke(current);
                    }

                    result.SetResult(downloaded);
                });

            synchronizationUser = user;
            if (localReady is not null)
            {
                // WhenAny also completes when the session ends before its body reaches the signal,
                // for example after a cancel, so waiters cannot hang.
                localPreparation = Task.WhenAny(localReady.Task, session.Completion);
            }

            // The returned task waits for the session itself rather than for result, because
            // result is never set when the body throws or returns early.
            return synchronization = GetSynchronizationResultAsync(session, result.Task);
        }
    }

    private static async Task<bool> GetSynchronizationResultAsync(
        LoginBackgroundTaskRunner.Session session,
        Task<bool> result)
    {
        await session.Completion.ConfigureAwait(false);
        // True only when the body finished, reported a download and the session is still the
        // current one; a cancelled or superseded run yields false.
        return result.IsCompletedSuccessfully && result.Result && session.IsCurrent;
    }

    internal static void CancelSynchronization()
    {
        lock (SynchronizationGate)
        {
            // Clearing the user makes the next SynchronizeForUserAsync call start a new run with
            // local preparation, and makes WaitForLocalPreparationAsync return at once.
            SynchronizationRunner.Cancel();
            synchronizationUser = null;
            localPreparation = Task.CompletedTask;
            synchronization = null;
        }
    }

    public static Task DictionaryLoading(bool mecabUpdate)
    {
        return DictionaryLoading(mecabUpdate, null);
    }

    /// <summary>
    /// With a session, the download and its results are applied only while that session is current;
    /// with null the results are applied directly.
    /// </summary>
    internal static Task DictionaryLoading(
        bool mecabUpdate,
        LoginBackgroundTaskRunner.Session session)
    {
        // prepareLocal true rebuilds the merged total dictionary after the download is applied,
        // even when nothing was downloaded.
        return SynchronizeCloudDictionariesAsync(mecabUpdate, session,
            prepareLocal: true);
    }

    private static Task<bool> SynchronizeCloudDictionariesAsync(
        bool mecabUpdate,
        LoginBackgroundTaskRunner.Session session)
    {
        return SynchronizeCloudDictionariesAsync(mecabUpdate, session, false);
    }

    /// <summary>
    /// Returns whether the cloud files were downloaded and committed, and false when the session
    /// went stale at any point.
    /// </summary>
    private static async Task<bool> SynchronizeCloudDictionariesAsync(
        bool mecabUpdate,
        LoginBackgroundTaskRunner.Session session,
        bool prepareLocal)
    {
        CancellationToken cancellationToken = session?.Token ?? CancellationToken.None;
        // Waiting for the gate can be cancelled through the session token; the session is checked
        // again after entry because another run may have held the gate for a long time.
        await LoadingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (session is not null && !session.IsCurrent)
            {
                return false;
            }

            bool downloaded = await CloneS3Files(mecabUpdate, session).ConfigureAwait(false);
            // CSV conversion runs only after a successful commit, since it reads DicModels and the
            // group folder that CloneS3Files has just replaced.
            Action applyResult = () =>
            {
                if (downloaded)
                {
                    ConvertToXml();
                }

                if (prepareLocal)
                {
                    BuildLocalDictionary();
                }
            };
            if (session is null)
            {
                applyResult();
            }
            else if (!session.TryApply(applyResult))
            {
                return false;
            }
            return downloaded;
        }
        finally
        {
            LoadingGate.Release();
        }
    }

    /// <summary>
    /// Makes sure the user, import and download files exist, creating each as an empty enabled
    /// group, then merges all three into AppConfig.totalDictionary and saves it to
    /// TotalDictionaryPath.
    /// </summary>
    private static void BuildLocalDictionary()
    {
        // Each missing file is created in its own try, so a failure on one is logged and the
        // others are still created.
        if (!File.Exists(AppConfig.UserDictionaryPath))
        {
            try
            {
                Dictionary dictionary = new Dictionary();
                dictionary.dictionaryGroup = new DictionaryGroup();
                dictionary.dictionaryGroup.enable = true;
                dictionary.dictionaryGroup.dictionary = new DictionaryGroupItem[0];
                XmlManager.Save(AppConfig.UserDictionaryPath, dictionary);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        if (!File.Exists(AppConfig.ImportDictionaryPath))
        {
            try
            {
                Dictionary importDictionary = new Dictionary();
                importDictionary.dictionaryGroup = new DictionaryGroup();
                importDictionary.dictionaryGroup.enable = true;
                importDictionary.dictionaryGroup.dictionary = new DictionaryGroupItem[0];
                XmlManager.Save(AppConfig.ImportDictionaryPath, importDictionary);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        // Create download directory dictionary file if it doesn't exist
        if (!File.Exists(AppConfig.DownloadDictionaryPath))
        {
            try
            {
                Dictionary downloadDictionary = new Dictionary();
                downloadDictionary.dictionaryGroup = new DictionaryGroup();
                downloadDictionary.dictionaryGroup.enable = true;
                downloadDictionary.dictionaryGroup.dictionary = new DictionaryGroupItem[0];
                XmlManager.Save(AppConfig.DownloadDictionaryPath, downloadDictionary);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        try
        {
            // The total starts empty on every rebuild, so entries that were removed from the
            // source files do not carry over.
            AppConfig.totalDictionary = new Dictionary();
            AppConfig.totalDictionary.dictionaryGroup = new DictionaryGroup();
            AppConfig.totalDictionary.dictionaryGroup.enable = true;
            AppConfig.totalDictionary.dictionaryGroup.dictionary = new DictionaryGroupItem[0];

            Dictionary userDictionary = new Dictionary();
            Dictionary importDict = new Dictionary();
            Dictionary downloadDict = new Dictionary();

            XmlManager.Load(AppConfig.UserDictionaryPath, ref userDictionary);
            XmlManager.Load(AppConfig.ImportDictionaryPath, ref importDict);
            XmlManager.Load(AppConfig.DownloadDictionaryPath, ref downloadDict);

            // Order matters: for a word already present, later sources add their readings and
            // overwrite its priority, so download entries win over import entries, which win over
            // user entries.
            AppConfig.totalDictionary = MergeDictionary(AppConfig.totalDictionary, userDictionary);
            AppConfig.totalDictionary = MergeDictionary(AppConfig.totalDictionary, importDict);
            AppConfig.totalDictionary = MergeDictionary(AppConfig.totalDictionary, downloadDict);

            XmlManager.Save(AppConfig.TotalDictionaryPath, AppConfig.totalDictionary);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// Merges dstDict's items into baseDict in place and returns baseDict; dstDict must have a
    /// group and an item array, otherwise the call throws and BuildLocalDictionary logs it.
    /// </summary>
    private static Dictionary MergeDictionary(Dictionary baseDict, Dictionary dstDict)
    {
        if (baseDict.dictionaryGroup == null)
        {
            baseDict.dictionaryGroup = new DictionaryGroup
            {
                enable = true,
            };
        }

        if (baseDict.dictionaryGroup.dictionary == null)
        {
            baseDict.dictionaryGroup.dictionary = new DictionaryGroupItem[0];
        }

        var baseItem = baseDict.dictionaryGroup.dictionary.ToList();

        foreach (var item in dstDict.dictionaryGroup.dictionary.ToList())
        {
            // Entries match on both word and enable, so an enabled and a disabled entry for the
            // same word stay separate items.
            int exist_index = baseItem.FindIndex(a => a.word == item.word && a.enable == item.enable);
            if (exist_index >= 0)
            {
                var baseitem = baseItem[exist_index];
                // Readings are comma-separated lists; with base "a,b" and incoming "b,c" only "c"
                // is new, giving "a,b,c".
                var stringArray = baseitem.reading.Split(',');

                var readingArray = item.reading.Split(',');
                foreach (var reading in readingArray)
                {
                    if (!stringArray.Contains(reading))
                    {
                        // An empty base reading takes the new reading without a leading comma.
                        baseitem.reading += (baseitem.reading != "" ? "," : "") + reading;
                    }

                    baseitem.priority = item.priority;
                    baseitem.enable = item.enable;
                }
            }
            else
            {
                // Unmatched items are cloned because matched base items are changed later in
                // place, which would otherwise alter the loaded source dictionary.
                baseItem.Add(CloneDictionaryItem(item));
            }
        }

        baseDict.dictionaryGroup.dictionary = baseItem.ToArray();
        return baseDict;
    }

    /// <summary>
    /// Copies every field, so the new item shares no object reference with the source other than
    /// the strings themselves.
    /// </summary>
    private static DictionaryGroupItem CloneDictionaryItem(DictionaryGroupItem item)
    {
        return new DictionaryGroupItem
        {
            word = item.word,
            reading = item.reading,
            priority = item.priority,
            enable = item.enable,
            isEnglish = item.isEnglish,
            partOfSpeech = item.partOfSpeech,
            color = item.color,
        };
    }

    public static Task CloneS3Files(bool mecabUpdate)
    {
        return CloneS3Files(mecabUpdate, null);
    }

    /// <summary>
    /// Returns false when no group is set, when the user changes during the download, when any
    /// listing or download fails, or when the session rejects the commit; in each case the live
    /// folders stay as they were.
    /// </summary>
    private static async Task<bool> CloneS3Files(
        bool mecabUpdate,
        LoginBackgroundTaskRunner.Session session)
    {
        UserInfo user = AppContext.User;
        if (user is null || string.IsNullOrEmpty(user.GroupCode))
        {
            return false;
        }

        string dictionaryRoot = AppConfig.DictionaryPath.DicPath;
        string groupDirectory = Path.Combine(dictionaryRoot, user.GroupCode);
        string dicDirectory = Path.Combine(dictionaryRoot, "dic");
        // A new GUID for each call keeps staging folders from different runs apart, and the
        // finally block always deletes this one.
        string stagingRoot = Path.Combine(dictionaryRoot, $".s3-sync-{Guid.NewGuid():N}");
        string stagingGroupDirectory = Path.Combine(stagingRoot, "group");
        string stagingDicDirectory = Path.Combine(stagingRoot, "dic");
        try
        {
            Directory.CreateDirectory(dictionaryRoot);
            Directory.CreateDirectory(stagingGroupDirectory);
            Directory.CreateDirectory(stagingDicDirectory);

            // The current group directory remains untouched until S3 listing
            // and every required download succeed.
            List<OldDictionaryInfo> preservedSettings = ReadOldDictionaryInfo(groupDirectory);

            List<S3Object> remoteObjects = await ListAllDictionaryObjects(user.GroupCode)
                .ConfigureAwait(false);
            var stagedModels = new List<DicModel>();
            bool downloadedMecabDictionary = false;

            foreach (S3Object obj in remoteObjects)
            {
                // Keys ending in a slash are folder markers in the bucket and have no content to
                // download.
                if (obj.Key.EndsWith("/", StringComparison.Ordinal))
                {
                    continue; // Skip directories
                }

                string fileName = obj.Key.Split('/').LastOrDefault();
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                // MeCab .dic files go to the shared dic staging folder, and only when mecabUpdate
                // is set; all other files go to the group staging folder.
                if (Path.GetExtension(fileName).Equals(".dic", StringComparison.OrdinalIgnoreCase))
                {
                    if (mecabUpdate)
                    {
                        await DownloadDictionaryObject(
                            obj.Key,
                            Path.Combine(stagingDicDirectory, fileName)).ConfigureAwait(false);
                        downloadedMecabDictionary = true;
                    }
                    continue;
                }

                await DownloadDictionaryObject(
                    obj.Key,
                    Path.Combine(stagingGroupDirectory, fileName)).ConfigureAwait(false);

                // Matching on the name without extension lets a remote "words.csv" pick up the
                // flag of the local "words.xml" it was converted to; a new file defaults to
                // enabled.
                OldDictionaryInfo previous = preservedSettings.FirstOrDefault(item =>
                    Path.GetFileNameWithoutExtension(item.fileName)
                        .Equals(Path.GetFileNameWithoutExtension(fileName), StringComparison.OrdinalIgnoreCase));
                stagedModels.Add(new DicModel
                {
                    FileName = fileName,
                    FileNameWithoutEx = Path.GetFileNameWithoutExtension(fileName),
                    FilePath = Path.Combine(groupDirectory, fileName),
                    DateTime = FormatDictionaryObjectTimestamp(obj),
                    IsEnabled = previous?.isEnabled ?? true,
                    GroupId = user.GroupCode,
                });
            }

            // The downloads awaited above may span a logout or a user switch; another user's files
            // must not be committed over the current user's.
            if (!ReferenceEquals(AppContext.User, user))
            {
                return false;
            }

            // No staging files are visible before every download has succeeded.
            // This commits the complete set of XML/DIC files and
            // updates dependent in-memory state together.
            Action applyResult = () =>
            {
                // The lock keeps code that shares MeCabUserDictionaryFiles.SyncRoot from seeing
                // the dic folder while files are half moved.
                lock (MeCabUserDictionaryFiles.SyncRoot)
                {
                    CommitStagedDictionaryFiles(
                        dictionaryRoot,
                        groupDirectory,
                        dicDirectory,
                        stagingGroupDirectory,
                        stagingDicDirectory);
                }

                oldDictionarieInfoList = preservedSettings;
                DicModels = stagedModels;
            };
            if (session is null)
            {
                applyResult();
            }
            else if (!session.TryApply(applyResult))
            {
                return false;
            }

            if (downloadedMecabDictionary)
            {
                // A null session counts as current; the ruby reader is told to reload only when
                // new .dic files were actually committed.
                if (session?.IsCurrent ?? true)
                {
                    JapaneseRubyReader.InvalidateConfiguration();
                }
            }

            return true;
        }
        catch (OperationCanceledException) when (session?.IsCurrent == false)
        {
            return false;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return false;
        }
        finally
        {
            TryDeleteDirectory(stagingRoot);
        }
    }

    /// <summary>
    /// Returns an empty list when the group folder does not exist yet, such as on the first
    /// download for a group.
    /// </summary>
    private static List<OldDictionaryInfo> ReadOldDictionaryInfo(string groupDirectory)
    {
        var result = new List<OldDictionaryInfo>();
        if (!Directory.Exists(groupDirectory))
        {
            return result;
        }

        foreach (var oldFile in new DirectoryInfo(groupDirectory).GetFiles("*.xml"))
        {
            try
            {
                // Files ending in .xml but holding HTML or CSV text are skipped; files that fail
                // to load are logged and skipped rather than stopping the scan.
                if (!IsProbablyXmlFile(oldFile.FullName))
                {
                    continue;
                }

                Dictionary dic = new Dictionary();
                XmlManager.Load(oldFile.FullName, ref dic);
                if (dic?.dictionaryGroup != null)
                {
                    result.Add(new OldDictionaryInfo
                    {
                        isEnabled = dic.dictionaryGroup.enable,
                        fileName = oldFile.Name,
                    });
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        return result;
    }

    private static string FormatDictionaryObjectTimestamp(S3Object item)
    {
        // A missing or MinValue modification time gives an empty string instead of a date.
        return item.LastModified is DateTime lastModified && lastModified != DateTime.MinValue
            ? lastModified.ToStrJapaneseDate()
            : string.Empty;
    }

    /// <summary>
    /// Collects every object under the group's prefix across all result pages; the trailing slash
    /// keeps group "AB" from also matching "ABC/".
    /// </summary>
    private static async Task<List<S3Object>> ListAllDictionaryObjects(string groupCode)
    {
        var objects = new List<S3Object>();
        string continuationToken = null;
        do
        {
            var response = await AwsS3OperationExecutor.ExecuteAsync(client => client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = "downloads.dictionary.example",
                Prefix = $"{groupCode}/",
                ContinuationToken = continuationToken,
            })).ConfigureAwait(false);
            if (response.S3Objects != null)
            {
                objects.AddRange(response.S3Objects);
            }
            // A truncated page without a token would end the loop early with a partial list, so it
            // is treated as an error and fails the whole download.
            if (response.IsTruncated == true && string.IsNullOrEmpty(response.NextContinuationToken))
            {
                throw new InvalidDataException("S3 listing is missing its continuation token.");
            }
            continuationToken = response.IsTruncated == true ? response.NextContinuationToken : null;
        }
        while (!string.IsNullOrEmpty(continuationToken));
        return objects;
    }

    private static Task DownloadDictionaryObject(string key, string destinationPath)
    {
        return AwsS3OperationExecutor.ExecuteAsync(async client =>
        {
            using var response = await client.GetObjectAsync(new GetObjectRequest
            {
                BucketName = "downloads.dictionary.example",
                Key = key,
            }).ConfigureAwait(false);
            // FileMode.Create overwrites any earlier copy, and the explicit flush makes sure the
            // file is complete on disk before the commit moves it.
            await using var destination = new FileStream(
                destinationPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                useAsync: true);
            await response.ResponseStream.CopyToAsync(destination).ConfigureAwait(false);
            await destination.FlushAsync().ConfigureAwait(false);
            return true;
        });
    }

    /// <summary>
    /// Replaces the whole group folder with the staged one, but replaces dic files one by one, so
    /// dic files with no new copy stay where they are; for example, with a.dic and b.dic live and
    /// only b.dic staged, the old b.dic goes to the backup, the new one moves in and a.dic is left
    /// alone.
    /// </summary>
    private static void CommitStagedDictionaryFiles(
        string dictionaryRoot,
        string groupDirectory,
        string dicDirectory,
        string stagingGroupDirectory,
        string stagingDicDirectory)
    {
        // The transaction GUID gives each commit its own backup folder names under the dictionary
        // root.
        string transaction = Guid.NewGuid().ToString("N");
        string groupBackup = Path.Combine(dictionaryRoot, ".group-backup-" + transaction);
        string dicBackup = Path.Combine(dictionaryRoot, ".dic-backup-" + transaction);
        var committedDicFiles = new List<string>();
        bool groupDirectoryMoved = false;
        bool stagingGroupCommitted = false;
        Directory.CreateDirectory(dicDirectory);
        Directory.CreateDirectory(dicBackup);

        try
        {
            if (Directory.Exists(groupDirectory))
            {
                // Directory.Move needs the target to be absent, so the live group folder is moved
                // aside before the staged folder takes its place.
                Directory.Move(groupDirectory, groupBackup);
                groupDirectoryMoved = true;
            }
            Directory.Move(stagingGroupDirectory, groupDirectory);
            stagingGroupCommitted = true;

            foreach (string sourcePath in Directory.GetFiles(stagingDicDirectory))
            {
                string destinationPath = Path.Combine(
                    dicDirectory,
                    Path.GetFileName(sourcePath));
                if (File.Exists(destinationPath))
                {
                    File.Move(
                        destinationPath,
                        Path.Combine(dicBackup, Path.GetFileName(destinationPath)));
                }
                File.Move(sourcePath, destinationPath);
                committedDicFiles.Add(destinationPath);
            }
        }
        catch (Exception exception)
        {
            try
            {
                // Rollback runs in reverse: it removes the new dic files, restores the old ones
                // with overwrite, then drops the new group folder and moves the old one back.
                foreach (string committedPath in committedDicFiles)
                {
                    if (File.Exists(committedPath))
                    {
                        File.Delete(committedPath);
                    }
                }
                foreach (string backupPath in Directory.GetFiles(dicBackup))
                {
                    File.Move(
                        backupPath,
                        Path.Combine(dicDirectory, Path.GetFileName(backupPath)),
                        true);
                }
                if (stagingGroupCommitted && Directory.Exists(groupDirectory))
                {
                    Directory.Delete(groupDirectory, true);
                }
                if (groupDirectoryMoved && Directory.Exists(groupBackup))
                {
                    Directory.Move(groupBackup, groupDirectory);
                }
            }
            catch (Exception rollbackException)
            {
                ClsLog.Error(rollbackException);
                // When rollback also fails, both errors are thrown together; otherwise the
                // original error is rethrown unchanged.
                throw new AggregateException(exception, rollbackException);
            }
            throw;
        }

        // Backups are deleted only after every move has succeeded.
        TryDeleteDirectory(dicBackup);
        TryDeleteDirectory(groupBackup);
    }

    /// <summary>
    /// Deletion errors are only logged as warnings, so cleanup can never turn a finished download
    /// or commit into a failure.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, true);
        }
        catch (Exception ex)
        {
            ClsLog.Warn("Failed to delete dictionary temporary directory: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads at most the first 256 characters, letting the reader detect a byte order mark; an
    /// empty file or an unreadable one counts as not XML.
    /// </summary>
    private static bool IsProbablyXmlFile(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length == 0)
            {
                return false;
            }

            using var stream = File.OpenRead(path);
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, false);
            var buffer = new char[256];
            int read = reader.ReadBlock(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                return false;
            }

            // Leading whitespace is ignored, so "  <?xml" passes while "word,reading" is rejected
            // as CSV text.
            string head = new string(buffer, 0, read).TrimStart();
            if (head.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (head.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Any other text is accepted only if it starts with a tag.
            if (head.IndexOf(',') >= 0 && !head.StartsWith("<"))
            {
                return false;
            }

            return head.StartsWith("<");
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return false;
        }
    }

    /// <summary>
    /// Needs DicModels and AppContext.User to be set; it rewrites each CSV model to point at its
    /// new XML file, then filters, sorts and numbers the list.
    /// </summary>
    public static void ConvertToXml()
    {
        foreach (DicModel file in DicModels)
        {
            // The extension is compared exactly, so only a lowercase ".csv" is converted.
            if (Path.GetExtension(file.FileName).Equals(".csv"))
            {
                string savefilePath = $"{AppConfig.DictionaryPath.DicPath}\\{AppContext.User.GroupCode}\\{file.FileNameWithoutEx}.xml";
                #region read csv data
                bool enable = true;
                if (oldDictionarieInfoList.Count > 0)
                {
                    // Names are compared with their extensions removed, so "words.xml" supplies
                    // the flag for "words.csv".
                    int index = oldDictionarieInfoList.FindIndex(a => a.fileName.Replace(".xml", "") == file.FileName.Replace(".csv", ""));
                    if (index != -1)
                    {
                        enable = oldDictionarieInfoList[index].isEnabled;
                    }
                }

                Dictionary dictionary = new Dictionary
                {
                    dictionaryGroup = new DictionaryGroup
                    {
                        enable = enable,
                    }
                };
                List<DictionaryGroupItem> dictionaryGroupItems = new List<DictionaryGroupItem>();
                // Lines starting with "#" are skipped and quoted fields may hold commas; the first
                // field is the word and the last is the reading, so "a,b,c" gives word "a" and
                // reading "c", and a row with one field uses it for both.
                using (TextFieldParser parser = new TextFieldParser(file.FilePath))
                {
                    parser.CommentTokens = new string[] { "#" };
                    parser.SetDelimiters(new string[] { "," });
                    parser.HasFieldsEnclosedInQuotes = true;
                    while (!parser.EndOfData)
                    {
                        string[] values = parser.ReadFields();
                        DictionaryGroupItem dictionary_item = new DictionaryGroupItem
                        {
                            word = values[0],
                            reading = values.Last(),
                            enable = true,
                            priority = true,
                        };
                        dictionaryGroupItems.Add(dictionary_item);
                    }
                }
                dictionary.dictionaryGroup.dictionary = dictionaryGroupItems.ToArray();
                #endregion

                XmlManager.Save(savefilePath, dictionary);

                // The CSV is deleted once its XML is saved; trimming three characters turns
                // "words.csv" into "words." and then "words.xml".
                File.Delete(file.FilePath);
                file.FilePath = file.FilePath.Remove(file.FilePath.Length - 3, 3);
                file.FilePath += "xml";
                file.FileName = file.FileName.Remove(file.FileName.Length - 3, 3);
                file.FileName += "xml";
            }
        }

        // The common dictionary is dropped from the list whatever the case of its name.
        DicModels = DicModels.Where(x => !x.FileName.ToLower().Equals("common_dictionary.xml")).ToList();
        DicModels.Sort((x, y) => x.FileNameWithoutEx.CompareTo(y.FileNameWithoutEx));

        // Numbering starts at 1 in sorted order and covers only XML entries; UserDictionary keeps
        // its existing Index and takes no number.
        int index2 = 1;
        foreach (var item in DicModels)
        {
            if (!string.Equals(Path.GetExtension(item.FileName), ".xml", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (item.FileNameWithoutEx != "UserDictionary")
            {
                item.Index = index2++;
            }
        }
    }

    public static void CopyCommonDictionary()
    {
        try
        {
            // The target folder must already exist; if it does not, the FileStream constructor
            // throws and the error is logged.
            string savefilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa", "system", "dictionary", "common_dictionary.xml");
            using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalreLia.Resources.common_dictionary.xml"))
            {
                // FileMode.Create overwrites the earlier copy each time, so the file always
                // matches the embedded resource.
                using (FileStream fileStream = new FileStream(savefilePath, FileMode.Create, System.IO.FileAccess.Write))
                {
                    resourceStream.CopyTo(fileStream);
                }
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }
}

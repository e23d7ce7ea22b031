/*
 * Keeps one in-memory notice list for the signed-in account and uses a generation counter so work
 * started for one account never lands after an account switch or Reset. GetOrRefreshAsync starts
 * at most one background Refresh at a time. Refresh downloads through the download delegate,
 * merges read flags from the account's JSON file, saves that file and publishes the new snapshot.
 * MarkReadAsync copies the snapshot with one row flagged read, saves it and republishes it.
 * Whenever both locks are held, FileGate is taken before StateGate.
 */
using System.Diagnostics;
using System.IO;
using Amazon.S3.Model;
using Newtonsoft.Json;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Models;
using ZalreLia.Services.Networking;

namespace ZalreLia.Infrastructure.Storage;

/// <summary>Notice data and JSON read-state for the active account only.</summary>
static class NotificationStore
{
    /// <summary>
    /// Guards owner, generation, snapshot and pendingRefresh, and is held only briefly, never
    /// across the download or file I/O.
    /// </summary>
    static readonly object StateGate = new();
    /// <summary>
    /// Serializes the load-modify-save of the JSON file and the CSV move, so a refresh and a
    /// mark-read cannot interleave.
    /// </summary>
    static readonly object FileGate = new();
    static UserInfo? owner;
    /// <summary>
    /// Reset bumps this value, and every task captures it when it starts; for example, a refresh
    /// started at 3 is discarded if Reset has moved the value to 4.
    /// </summary>
    static long generation;
    static IReadOnlyList<NotificationModel>? snapshot;
    static Task<bool>? pendingRefresh;

    /// <summary>
    /// Returns the published list only while user is both the owner and the active account, and
    /// null otherwise, even if an older list is still held.
    /// </summary>
    internal static IReadOnlyList<NotificationModel>? GetSnapshot(UserInfo? user)
    {
        lock (StateGate)
        {
            return IsCurrent(user, generation) ? snapshot : null;
        }
    }

    internal static Task<bool> GetOrRefreshAsync(
        UserInfo? user,
        bool forceRefresh = false,
        Func<string, string, List<NotificationModel>>? download = null)
    {
        lock (StateGate)
        {
            // Only the currently active account may load; any other user, or null, gets an
            // immediate false.
            if (user is null || !ReferenceEquals(user, AppContext.User)) return Task.FromResult(false);
            if (!ReferenceEquals(owner, user))
            {
                // A different account discards the previous list and bumps the generation, so
                // in-flight work for the old account cannot publish.
                Reset();
                owner = user;
            }
            // An unfinished refresh is shared, so concurrent callers, even with forceRefresh, get
            // the same task instead of a second download.
            if (pendingRefresh is { IsCompleted: false }) return pendingRefresh;
            if (snapshot is not null && !forceRefresh) return Task.FromResult(true);
            // Captured under the lock, which ties the background refresh to this generation; the
            // task is stored as pendingRefresh before the lock is released.
            long current = generation;
            return pendingRefresh = Task.Run(() => Refresh(user, current, download ?? Download));
        }
    }

    static bool Refresh(
        UserInfo user,
        long current,
        Func<string, string, List<NotificationModel>> download)
    {
        string directory = AppConfig.Notification.StoreFilePath;
        // A unique temporary name gives overlapping downloads separate files, and the finally
        // block always removes it.
        string temporary = Path.Combine(
            directory,
            $"notification.{Guid.NewGuid():N}.download.tmp");
        try
        {
            lock (StateGate)
            {
                // Skips the download entirely if the account changed or Reset ran after the task
                // was queued.
                if (!IsCurrent(user, current)) return false;
            }
            Directory.CreateDirectory(directory);
            // Runs outside both locks, so a slow download blocks neither readers nor Reset.
            List<NotificationModel> notices = download(temporary, user.GroupCode);
            long preparation = Stopwatch.GetTimestamp();
            lock (FileGate)
            {
                // Rechecked after the download, since an account switch may have happened in the
                // meantime.
                lock (StateGate) { if (!IsCurrent(user, current)) return false; }
                // Read flags are matched by FileName with ordinal comparison, and the first saved
                // row with a given name decides; notices absent from the file start unread.
                ILookup<string, NotificationModel> saved = LoadJson(user.GroupCode)
                    .ToLookup(row => row.FileName, StringComparer.Ordinal);
                foreach (NotificationModel notice in notices)
                    notice.IsReaded = saved[notice.FileName].FirstOrDefault()?.IsReaded == true;
                // Replaces notification.csv in the store directory; after this move, the delete in
                // finally finds nothing to remove.
                if (File.Exists(temporary))
                    File.Move(temporary, Path.Combine(directory, "notification.csv"), true);
                // An empty list leaves the saved JSON untouched, so read flags survive a download
                // that returns no active notices.
                if (notices.Count > 0) SaveJson(user.GroupCode, notices);
                bool published = Publish(user, current, notices.AsReadOnly());
                PerformanceDiagnostic.Record(
                    PerformanceScreen.Notices,
                    PerformanceStage.PrepareList,
                    preparation);
                return published;
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as false, and the previously published snapshot
            // stays in place.
            ClsLog.Error(ex);
            return false;
        }
        finally
        {
            DeleteTemporary(temporary);
        }
    }

    static List<NotificationModel> Download(string temporary, string groupCode)
    {
        long preparation = Stopwatch.GetTimestamp();
        // The preparation timestamp is reset in finally, so if the executor runs the callback more
        // than once, each run's preparation time is measured from the end of the previous attempt.
        AwsS3OperationExecutor.Execute(s3 =>
        {
            PerformanceDiagnostic.Record(
                PerformanceScreen.Notices,
                PerformanceStage.S3Preparation,
                preparation);
            long start = Stopwatch.GetTimestamp();
            try
            {
                // Clears any leftover file first, because FileMode.CreateNew below fails when the
                // path already exists.
                DeleteTemporary(temporary);
                using GetObjectResponse response = s3.GetObjectAsync(
                    new GetObjectRequest
                    {
                        BucketName = "yydesktop-caption.notification",
                        Key = "list/all/notification.csv"
                    }).GetAwaiter().GetResult();
                using FileStream output = new(
                    temporary,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None);
                response.ResponseStream.CopyTo(output);
                output.Flush(true);
            }
            finally
            {
                PerformanceDiagnostic.Record(
                    PerformanceScreen.Notices,
                    PerformanceStage.S3Download,
                    start);
                preparation = Stopwatch.GetTimestamp();
            }
        });
        long parsing = Stopwatch.GetTimestamp();
        try
        {
            // Columns are 0 index, 1 date, 2 file name, 3 URL and 4 a flag. Rows whose column 4 is
            // not true are dropped and the rest are sorted newest first; a value that does not
            // convert throws and fails the whole refresh.
            CsvHelper helper = new(',');
            helper.FileOpen(temporary, false);
            return helper.Rows
                .Where(row => Convert.ToBoolean(row[4]))
                .Select(row => new
                {
                    Date = Convert.ToDateTime(row[1]),
                    Row = row
                })
                .OrderByDescending(item => item.Date)
                .Select(item => new NotificationModel
                {
                    Index = Convert.ToInt32(item.Row[0]),
                    DateTime = item.Date.ToStrJapaneseDate(),
                    FileName = item.Row[2],
                    Url = item.Row[3],
                    GroupId = groupCode,
                    IsAllowShowing = true
                })
                .ToList();
        }
        finally
        {
            PerformanceDiagnostic.Record(
                PerformanceScreen.Notices,
                PerformanceStage.ParseList,
                parsing);
        }
    }

    internal static Task<bool> MarkReadAsync(UserInfo user, string fileName)
    {
        long current;
        // The generation is captured at call time, so a Reset before the task runs makes it return
        // false.
        lock (StateGate) { current = generation; }
        return Task.Run(() =>
        {
            try
            {
                lock (FileGate)
                {
                    IReadOnlyList<NotificationModel>? current_rows;
                    lock (StateGate)
                    {
                        current_rows = IsCurrent(user, current) ? snapshot : null;
                    }
                    if (current_rows is null) return false;
                    // The published list is never changed in place; a copy with a new row object
                    // is swapped in, so holders of the old snapshot keep a consistent list.
                    List<NotificationModel> rows = current_rows.ToList();
                    int index = rows.FindIndex(row => row.FileName == fileName);
                    if (index < 0 || rows[index].IsReaded) return false;
                    NotificationModel notice = rows[index];
                    rows[index] = new NotificationModel
                    {
                        Index = notice.Index,
                        DateTime = notice.DateTime,
                        FileName = notice.FileName,
                        GroupId = notice.GroupId,
                        Url = notice.Url,
                        IsAllowShowing = notice.IsAllowShowing,
                        IsReaded = true
                    };
                    // The file is written before publishing, so if a Reset lands in between, the
                    // read flag is still recorded on disk.
                    SaveJson(user.GroupCode, rows);
                    return Publish(user, current, rows.AsReadOnly());
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                return false;
            }
        });
    }

    static bool IsCurrent(UserInfo? user, long current)
    {
        // Requires that no Reset has run since current was taken and that user is both the owner
        // and the app's active account, compared by reference.
        return user is not null && generation == current
            && ReferenceEquals(owner, user)
            && ReferenceEquals(AppContext.User, user);
    }

    static bool Publish(
        UserInfo user,
        long current,
        IReadOnlyList<NotificationModel> rows)
    {
        lock (StateGate)
        {
            if (!IsCurrent(user, current)) return false;
            snapshot = rows;
            return true;
        }
    }

    static string GetJsonPath(string groupCode)
    {
        // Each account's JSON sits in its own subfolder, named by EncryptSimple of the group code.
        return Path.Combine(
            AppConfig.Notification.StoreFilePath,
            EncryptionHelper.EncryptSimple(groupCode),
            "Data.json");
    }

    static List<NotificationModel> LoadJson(string groupCode)
    {
        string path = GetJsonPath(groupCode);
        // A missing file or JSON null yields an empty list, which leaves every notice unread.
        if (!File.Exists(path)) return [];
        return JsonConvert.DeserializeObject<List<NotificationModel>>(File.ReadAllText(path))
            ?? [];
    }

    static void SaveJson(string groupCode, List<NotificationModel> rows)
    {
        string path = GetJsonPath(groupCode);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The data is written to a unique temporary file and then moved over Data.json, so readers
        // see either the old file or the complete new one.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonConvert.SerializeObject(rows));
            File.Move(temporary, path, true);
        }
        finally
        {
            DeleteTemporary(temporary);
        }
    }

    static void DeleteTemporary(string path)
    {
        // Delete failures are logged and swallowed, so cleanup in finally blocks never replaces
        // the original result or exception.
        try { File.Delete(path); }
        catch (IOException ex) { ClsLog.Error(ex); }
        catch (UnauthorizedAccessException ex) { ClsLog.Error(ex); }
    }

    internal static int SelectTotalNewFiles()
    {
        IReadOnlyList<NotificationModel>? notices = GetSnapshot(AppContext.User);
        // Counts unread notices in the active account's snapshot, and returns 0 when no list is
        // published.
        return notices?.Count(notice => !notice.IsReaded) ?? 0;
    }

    internal static void Reset()
    {
        lock (StateGate)
        {
            // A running refresh is not stopped, but its captured generation no longer matches, so
            // it cannot publish.
            generation++;
            owner = null;
            snapshot = null;
            pendingRefresh = null;
        }
    }
}

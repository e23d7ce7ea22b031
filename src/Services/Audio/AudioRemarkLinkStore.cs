/*
 * Pairs uploaded audio with the remark it belongs to, keyed by audio ID. Uploads and remark IDs
 * can arrive in either order. GetReadyLinks returns only IDs that have both, and Complete removes
 * a pair once the caller has handled it. All access to the two maps is under one lock.
 */
using ZalreLia.Models;

namespace ZalreLia.Services.Audio;

internal static class AudioRemarkLinkStore
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Ordinal keys, so audio IDs that differ only in case are kept as separate entries.
    /// </summary>
    private static readonly Dictionary<string, S3UploadAudioData> Uploads = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, int> RemarkIds = new(StringComparer.Ordinal);

    public static void RecordUpload(S3UploadAudioData data, string s3Key)
    {
        if (data == null || string.IsNullOrWhiteSpace(data.audioId) || string.IsNullOrWhiteSpace(s3Key))
        {
            return;
        }

        // The caller's object is changed: its buffer is dropped so the stored entry keeps no audio
        // bytes, and its path becomes the S3 key.
        data.audio_buff = null;
        data.audioPath = s3Key;
        lock (SyncRoot)
        {
            Uploads[data.audioId] = data;
        }
    }

    public static void RecordRemark(string audioId, int remarkId)
    {
        if (string.IsNullOrWhiteSpace(audioId) || remarkId <= 0)
        {
            return;
        }

        lock (SyncRoot)
        {
            RemarkIds[audioId] = remarkId;
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate it while other threads record or
    /// complete links.
    /// </summary>
    public static IReadOnlyList<ReadyLink> GetReadyLinks()
    {
        var result = new List<ReadyLink>();
        lock (SyncRoot)
        {
            foreach (var upload in Uploads)
            {
                if (RemarkIds.TryGetValue(upload.Key, out var remarkId) && remarkId > 0)
                {
                    result.Add(new ReadyLink
                    {
                        AudioId = upload.Key,
                        RemarkId = remarkId,
                        AudioPath = upload.Value.audioPath
                    });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Removes both halves, so the pair stops appearing in GetReadyLinks.
    /// </summary>
    public static void Complete(string audioId)
    {
        if (string.IsNullOrWhiteSpace(audioId))
        {
            return;
        }

        lock (SyncRoot)
        {
            Uploads.Remove(audioId);
            RemarkIds.Remove(audioId);
        }
    }

    public static void Clear()
    {
        lock (SyncRoot)
        {
            Uploads.Clear();
            RemarkIds.Clear();
        }
    }

    internal sealed class ReadyLink
    {
        public string AudioId { get; init; }
        public int RemarkId { get; init; }
        public string AudioPath { get; init; }
    }
}

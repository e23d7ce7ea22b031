/*
 * Manages the local audio store folder and fetches one remark's recorded audio as a WAV file.
 * DownloadRemarkAudioAsWav leases two temporary paths and downloads from S3, either straight to
 * the WAV path or to the M4A path. It converts M4A to WAV when needed and always deletes the M4A
 * before giving the lease back.
 */
using System;
using System.IO;
using ZalreLia.Audio.Processing;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;

namespace ZalreLia.Infrastructure.Storage
{
    public class AudioStoreHelper
    {
        public static void Clear() => DirectoryEx.Clear(new DirectoryInfo(AppConfig.Audio.StoreFilePath));
        public static void Create()
        {
            DirectoryInfo directory = new DirectoryInfo(AppConfig.Audio.StoreFilePath);
            if (!directory.Exists)
            {
                directory.Create();
            }
        }

        public static string DownloadRemarkAudioAsWav(SchemaVersionEnum version, string audioPath)
        {
            // A blank audioPath returns null without contacting S3.
            if (string.IsNullOrWhiteSpace(audioPath)) return null;
            ZalreLia.Infrastructure.Storage.TemporaryFileOwner.Lease temporary = null;
            string m4aPath = null;
            string wavPath = null;
            // Only the extension decides the route; ".WAV" counts as WAV because the comparison
            // ignores case.
            bool sourceIsWav = string.Equals(
                Path.GetExtension(audioPath), ".wav", StringComparison.OrdinalIgnoreCase);
            try
            {
                temporary = ZalreLia.Infrastructure.Storage.ApplicationTemporaryFiles
                    .Create(".m4a", ".wav");
                m4aPath = temporary.Paths[0];
                wavPath = temporary.Paths[1];
                using (var s3 = new S3Manager(version))
                {
                    string outputPath = sourceIsWav ? wavPath : m4aPath;
                    // A failed download returns null; the finally block still removes the M4A path
                    // and releases the lease.
                    if (!s3.S3DownloadFile(S3Manager.GetSoundBucket(version), outputPath, audioPath)) return null;
                }
                if (sourceIsWav) return wavPath;
                AudioConverter.M4aToWav(m4aPath, wavPath);
                return wavPath;
            }
            catch (Exception ex)
            {
                // Any failure, including one during conversion, is logged and returns null after a
                // partial WAV is removed.
                ClsLog.Error(ex);
                TryDeleteFile(wavPath);
                return null;
            }
            finally
            {
                TryDeleteFile(m4aPath);
                // Once the lease is released, the returned WAV is no longer marked as writing, so
                // ApplicationTemporaryFiles.Cleanup may delete it.
                temporary?.Dispose();
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                ClsLog.Warn($"Failed to delete temporary audio file: {ex.Message}");
            }
        }
    }
}

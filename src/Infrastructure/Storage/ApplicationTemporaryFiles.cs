/*
 * Owns the application's temporary audio and HTML files in one private folder under the system
 * temp path. Create hands out a lease for fresh paths that stay marked as writing until the lease
 * is disposed. Cleanup stops all further creation and deletes every owned file no longer being
 * written. After that, each lease release deletes its files too, and the folder is removed once no
 * lease is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZalreLia.Infrastructure.Storage
{
    /// <summary>
    /// Application-wide owner of temporary files; files still being written
    /// survive a cleanup request and are reclaimed once their lease ends.
    /// </summary>
    internal static class ApplicationTemporaryFiles
    {
        private static readonly TemporaryFileOwner Owner =
            new TemporaryFileOwner(System.IO.Path.GetTempPath());

        public static TemporaryFileOwner.Lease Create(params string[] extensions) => Owner.Create(extensions);
        public static int Cleanup() => Owner.Cleanup();
    }

    /// <summary>Thread-safe ownership and cleanup for in-flight temporary files.</summary>
    internal sealed class TemporaryFileOwner
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// owned lists every path handed out and not yet deleted; writing is the subset still held
        /// by a lease. Both ignore case, as Windows paths do.
        /// </summary>
        private readonly HashSet<string> owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> writing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly string directory;
        /// <summary>
        /// Set by Cleanup and never cleared, so Create throws for the rest of the process.
        /// </summary>
        private bool closing;
        private int activeLeases;

        public TemporaryFileOwner(string temporaryRoot)
        {
            if (string.IsNullOrWhiteSpace(temporaryRoot))
                throw new ArgumentException("A temporary root is required.", nameof(temporaryRoot));
            // Guid format N gives 32 hex digits without hyphens, so each owner gets its own
            // folder.
            directory = Path.Combine(Path.GetFullPath(temporaryRoot), $"FenveRix-temp-{Guid.NewGuid():N}");
        }

        public Lease Create(params string[] extensions)
        {
            // Extensions must match exactly, case included: ".WAV" or "wav" is rejected, as is an
            // empty list.
            if (extensions == null || extensions.Length == 0 ||
                extensions.Any(extension => extension != ".wav" && extension != ".m4a" && extension != ".html"))
                throw new ArgumentException("Unsupported temporary file extension.", nameof(extensions));
            lock (syncRoot)
            {
                if (closing)
                    throw new InvalidOperationException("Temporary file creation has stopped.");
                Directory.CreateDirectory(directory);
                // The folder is checked after it is created, so a link placed at that name stops
                // creation with an IOException.
                if (IsReparsePoint(directory)) throw new IOException("The temporary directory must not be a reparse point.");
                string[] paths = extensions.Select(extension => Path.Combine(directory, Guid.NewGuid().ToString("N") + extension)).ToArray();
                foreach (string path in paths)
                {
                    owned.Add(path);
                    writing.Add(path); // Not deleted until its owning lease is released.
                }
                activeLeases++;
                return new Lease(this, paths);
            }
        }

        public int Cleanup()
        {
            lock (syncRoot)
            {
                // Files from released leases stay on disk until this call. The return value counts
                // files still owned: those under a lease plus any whose deletion failed.
                closing = true;
                DeleteCompletedFiles();
                return owned.Count;
            }
        }

        private void Release(string[] paths)
        {
            lock (syncRoot)
            {
                foreach (string path in paths) writing.Remove(path);
                activeLeases--;
                // Once Cleanup has run, each release deletes the files this lease held, plus any
                // finished files whose earlier deletion failed.
                if (closing) DeleteCompletedFiles();
            }
        }

        private void DeleteCompletedFiles()
        {
            // ToArray snapshots the paths, so owned can be changed inside the loop.
            foreach (string path in owned.Where(path => !writing.Contains(path)).ToArray())
                if (TryDeleteOwnedFile(path)) owned.Remove(path);
            if (activeLeases == 0)
            {
                // Directory.Delete is not recursive, so a folder that still holds files throws
                // IOException and is left in place.
                try { if (Directory.Exists(directory) && !IsReparsePoint(directory)) Directory.Delete(directory); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private bool TryDeleteOwnedFile(string path)
        {
            try
            {
                // A link in place of the folder, or a directory at the file path, is not deleted,
                // and the path stays owned. A file that is already gone counts as deleted.
                if (Directory.Exists(directory) && IsReparsePoint(directory)) return false;
                if (Directory.Exists(path)) return false;
                if (File.Exists(path))
                {
                    if (IsReparsePoint(path)) return false;
                    File.Delete(path);
                }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static bool IsReparsePoint(string path) =>
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

        internal sealed class Lease : IDisposable
        {
            private TemporaryFileOwner owner;
            private readonly string[] paths;

            public IReadOnlyList<string> Paths { get; }

            internal Lease(TemporaryFileOwner owner, string[] paths)
            {
                this.owner = owner;
                this.paths = paths;
                Paths = Array.AsReadOnly(paths);
            }

            public void Dispose()
            {
                // Exchange clears owner, so only the first Dispose releases the paths and
                // decrements activeLeases.
                Interlocked.Exchange(ref owner, null)?.Release(paths);
            }
        }
    }

}

/*
 * Keeps one counter per group in its own small file, named by the SHA-256 hex of the group text.
 * Reserve and Observe both go through Update, which holds a named mutex for that file while it
 * reads the stored number, computes the next one and writes it back, so processes see each change
 * in order. A missing file or directory counts as zero.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ZalreLia.Infrastructure.Storage
{
    /// <summary>
    /// 原稿番号をグループごとに予約・記録するファイル群。プロセス間はミューテックスで排他する。
    /// </summary>
    internal sealed class RemarkSequenceStore
    {
        private readonly string directory;

        public RemarkSequenceStore(string directory)
        {
            this.directory = Path.GetFullPath(directory);
        }

        public static RemarkSequenceStore OpenDefault()
        {
            return new RemarkSequenceStore(Path.Combine(
                Contanst.AppConfig.RoamingFileName, "RemarkSequences"));
        }

        /// <summary>
        /// Covers the exceptions that file access, unreadable content or counter overflow raise in
        /// Update and Write, so callers can treat them as storage failures.
        /// </summary>
        public static bool IsStorageError(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException
                || error is FormatException || error is OverflowException;
        }

        /// <summary>
        /// Returns one more than the larger of the stored value and minimum. For example, stored 5
        /// with minimum 10 gives 11, and stored 12 gives 13. The checked addition throws
        /// OverflowException at long.MaxValue.
        /// </summary>
        public long Reserve(string group, long minimum = 0)
        {
            return Update(group, delegate (long current)
            {
                return checked(Math.Max(current, minimum) + 1);
            });
        }

        /// <summary>
        /// Raises the stored value to number without adding one and never lowers it. An equal or
        /// smaller number leaves the file unchanged.
        /// </summary>
        public long Observe(string group, long number)
        {
            return Update(group, delegate (long current)
            {
                return Math.Max(current, number);
            });
        }

        private long Update(string group, Func<long, long> update)
        {
            string file = Hash(group);
            string path = Path.Combine(directory, file + ".seq");
            using (Mutex mutex = new(false, @"Local\ElvaTix-RemarkSequence-"
                + Hash(path.ToUpperInvariant())))
            {
                try { mutex.WaitOne(); }
                catch (AbandonedMutexException) { }
                try
                {
                    long current;
                    try { current = long.Parse(File.ReadAllText(path),
                        NumberStyles.None, CultureInfo.InvariantCulture); }
                    catch (FileNotFoundException) { current = 0; }
                    catch (DirectoryNotFoundException) { current = 0; }
                    long next = update(current);
                    if (next != current) Write(path, next);
                    return next;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        private void Write(string path, long number)
        {
            Directory.CreateDirectory(directory);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    stream.Write(Encoding.ASCII.GetBytes(number.ToString(
                        CultureInfo.InvariantCulture)));
                    stream.Flush(true);
                }
                File.Move(temp, path, true);
            }
            finally { File.Delete(temp); }
        }

        private static string Hash(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}

/*
 * Empties a directory but keeps the directory itself: first its files, then each subdirectory with
 * everything inside it.
 */
using System;
using System.IO;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Extensions
{
    public static class DirectoryEx
    {
        /// <summary>
        /// Directory削除
        /// </summary>
        /// <param name="dir"></param>
        public static void Clear(this DirectoryInfo dir)
        {
            // A missing directory does nothing. The first failure is logged and stops the work, so
            // items already deleted stay deleted and the rest remain.
            try
            {
                if (dir.Exists == false) return;
                foreach (FileInfo file in dir.GetFiles()) file.Delete();
                foreach (DirectoryInfo subDirectory in dir.GetDirectories()) subDirectory.Delete(true);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }
    }
}

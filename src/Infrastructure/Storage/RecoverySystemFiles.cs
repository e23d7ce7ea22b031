/*
 * Makes sure a helper JSON file exists: a missing file is created holding an empty array, while an
 * existing one is only checked and never rewritten. Content that does not parse as an array is
 * logged and left in place.
 */
using Newtonsoft.Json.Linq;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Infrastructure.Storage
{
    /// <summary>
    /// 既存の補助設定ファイルを修復する。正常または復元できない内容は上書きしない。
    /// </summary>
    public static class RecoverySystemFiles
    {
        public static void RecoveryJsonFille(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    CreateEmptyJsonFile(filePath);
                    return;
                }

                var jsonString = File.ReadAllText(filePath);
                try { JArray.Parse(jsonString); } catch
                {
                    // Preserve a corrupt file for manual recovery instead of
                    // replacing it silently.
                    ClsLog.Warn("保存済みの補助データを読み込めません。元ファイルを保持します。");
                }
            }
            catch(Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// CreateNew makes this throw rather than overwrite when another process creates the file
        /// first, and the caller logs that exception.
        /// </summary>
        private static void CreateEmptyJsonFile(string filePath)
        {
            string? directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            using FileStream stream = new(
                filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using StreamWriter writer = new(stream);
            writer.Write("[]");
        }
    }
}

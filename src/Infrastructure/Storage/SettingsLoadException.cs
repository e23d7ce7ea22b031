/*
 * Marks saved settings that could not be loaded safely, wrapping the original error so saving
 * stays disabled instead of overwriting them.
 */
using System;
using System.IO;

namespace ZalreLia.Infrastructure.Storage
{
    /// <summary>
    /// 保存が必要な設定を安全に読み込めない状態。自動保存で既定値へ上書きしない。
    /// </summary>
    internal sealed class SettingsLoadException : IOException
    {
        internal SettingsLoadException(Exception innerException)
            : base("Saved settings could not be loaded safely; saving is disabled.",
                innerException) { }
    }
}

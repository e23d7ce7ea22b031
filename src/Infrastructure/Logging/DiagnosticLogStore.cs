/*
 * Keeps diagnostic records as JSON lines in a file under AppConfig.LogPath, cut to its newer half
 * once it grows past 1 MB. Capture turns lines into the text a user saves, and SaveNew
 * writes such text to a file that must not exist yet. Writing is best-effort: a storage failure
 * never reaches the caller.
 */
using System.Text;
using ZalreLia.Contanst;

namespace ZalreLia.Infrastructure.Logging;

/// <summary>保存用に取り出したログの本文と、記録が1件以上あったかどうか。</summary>
internal sealed record DiagnosticLogSnapshot(string Text, bool HasEntries);

internal static class DiagnosticLogStore
{
    private const long MaxBytes = 1024 * 1024;
    private static readonly object Gate = new();
    private static readonly UTF8Encoding Utf8 = new(false);

    internal static string FilePath => Path.Combine(AppConfig.LogPath, "diagnostic.log");

    internal static void Write(DiagnosticRecord record)
    {
        try
        {
            var line = DiagnosticSanitizer.Serialize(record);
            // A record Sanitize rejects serializes as the literal null and is not kept.
            if (line == "null") return;
            lock (Gate)
            {
                Directory.CreateDirectory(AppConfig.LogPath);
                File.AppendAllText(FilePath, line + Environment.NewLine, Utf8);
                if (new FileInfo(FilePath).Length <= MaxBytes) return;
                var lines = File.ReadAllLines(FilePath, Utf8);
                File.WriteAllLines(FilePath, lines[(lines.Length / 2)..], Utf8);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    /// <summary>
    /// Without entries the stored file is read; an empty or missing log gives HasEntries false.
    /// </summary>
    internal static DiagnosticLogSnapshot Capture(string[]? entries = null)
    {
        if (entries is null)
        {
            lock (Gate)
            {
                try { entries = File.Exists(FilePath) ? File.ReadAllLines(FilePath, Utf8) : []; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { entries = []; }
            }
        }
        return new DiagnosticLogSnapshot(string.Join(Environment.NewLine, entries), entries.Length > 0);
    }

    /// <summary>
    /// Fails with IOException when the file already exists, so a saved log is never overwritten.
    /// </summary>
    internal static void SaveNew(string path, DiagnosticLogSnapshot snapshot)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(stream, Utf8);
        writer.Write(snapshot.Text);
    }
}

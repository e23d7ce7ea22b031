/*
 * Writes update diagnostic records, dropping repeats of the same event, version and HResult within
 * 30 seconds.
 */
using System.Reflection;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Services.Updates;

internal static class UpdateDiagnostics
{
    private static readonly object Gate = new();
    /// <summary>
    /// Last write per key; cleared whole at 64 entries, which briefly lets repeats through.
    /// </summary>
    private static readonly Dictionary<(UpdateDiagnosticEvent Event, string? Version, int HResult), DateTimeOffset> Last = new();

    internal static void Write(UpdateDiagnosticEvent observation, Version? version = null, Exception? error = null)
    {
        // Every failure is swallowed, so writing diagnostics never throws into callers.
        try
        {
            var now = DateTimeOffset.UtcNow;
            var key = (observation, version?.ToString(), error?.HResult ?? 0);
            lock (Gate)
            {
                if (Last.TryGetValue(key, out var seen) && now - seen < TimeSpan.FromSeconds(30)) return;
                if (Last.Count >= 64) Last.Clear();
                Last[key] = now;
            }
            var record = DiagnosticSanitizer.Create(DiagnosticKind.UpdateStatus, MethodBase.GetCurrentMethod(), error);
            record.UpdateEvent = observation;
            record.CandidateVersion = version?.ToString();
            DiagnosticLogStore.Write(record);
        }
        catch
        {
        }
    }
}

/*
 * Measures how long a screen stage took and stores the timing as a performance diagnostic, writing
 * it on a background task so the calling thread does not wait on storage.
 */
using System;
using System.Threading.Tasks;
namespace ZalreLia.Infrastructure.Logging
{
    internal sealed class PerformanceDiagnostic
    {
        public PerformanceScreen Screen { get; set; } public PerformanceStage Stage { get; set; }
        public long ElapsedMilliseconds { get; set; }
        /// <summary>
        /// start is a Stopwatch timestamp, and elapsed time is truncated to whole milliseconds, so
        /// 12.9 becomes 12. Both values are taken before Task.Run, so queueing delay does not
        /// inflate them.
        /// </summary>
        internal static void Record(PerformanceScreen screen, PerformanceStage stage, long start)
        {
            var timing = new PerformanceDiagnostic
            {
                Screen = screen,
                Stage = stage,
                ElapsedMilliseconds = (long)System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds
            };
            var timestamp = DateTimeOffset.UtcNow;
            Task.Run(() =>
            {
                var record = DiagnosticSanitizer.Create(DiagnosticKind.Performance, null, null, DiagnosticArea.UI, timestamp);
                record.Performance = timing;
                DiagnosticLogStore.Write(record);
            });
        }
        /// <summary>
        /// Returns a fresh copy only for defined enum values and 0 to 3600000 ms; null or anything
        /// else yields null.
        /// </summary>
        internal static PerformanceDiagnostic Sanitize(PerformanceDiagnostic value)
        {
            if (value == null || !Enum.IsDefined(typeof(PerformanceScreen), value.Screen)
                || !Enum.IsDefined(typeof(PerformanceStage), value.Stage) || value.ElapsedMilliseconds < 0
                || value.ElapsedMilliseconds > 3600000) return null;
            return new PerformanceDiagnostic { Screen = value.Screen, Stage = value.Stage, ElapsedMilliseconds = value.ElapsedMilliseconds };
        }
    }
}

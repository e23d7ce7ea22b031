/*
 * Builds the one-line warning texts for slow recognition responses, each a fixed tag followed by
 * space-separated key=value pairs.
 */
namespace ZalreLia.Speech.Results;

internal static class RecognitionPerformanceLogMessages
{
    /// <summary>
    /// msSinceLastAudio arrives as -1 when no audio has been enqueued, and an empty lastResultId
    /// when no earlier result was known.
    /// </summary>
    public static string SlowResponseGap(
        long gapMs,
        long msSinceLastAudio,
        int audioTimelineMs,
        string lastResultId,
        bool lastResultIsFinal,
        int lastResultOffsetMs,
        int lastResultDurationMs,
        int lastResultTranscriptLength)
    {
        return
            $"YYAPIsPerf[SlowResponseGap] gapMs={gapMs} " +
            $"msSinceLastAudio={msSinceLastAudio} " +
            $"audioTimelineMs={audioTimelineMs} " +
            $"lastResultId={lastResultId} " +
            $"lastResultIsFinal={lastResultIsFinal} " +
            $"lastResultOffsetMs={lastResultOffsetMs} " +
            $"lastResultDurationMs={lastResultDurationMs} " +
            $"lastResultTranscriptLength={lastResultTranscriptLength}";
    }

    public static string SlowResponseProcess(
        string resultId,
        bool isFinal,
        int transcriptLength,
        long elapsedMs)
    {
        return
            $"YYAPIsPerf[SlowResponseProcess] resultId={resultId} " +
            $"isFinal={isFinal} transcriptLength={transcriptLength} elapsedMs={elapsedMs}";
    }
}

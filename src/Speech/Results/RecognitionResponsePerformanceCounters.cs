/*
 * Updates shared response counters with Interlocked operations, so several threads can record into
 * the same fields. It emits a warning when the gap between responses, or the processing time of
 * one response, reaches its threshold.
 */
namespace ZalreLia.Speech.Results;

internal static class RecognitionResponsePerformanceCounters
{
    public static void RecordResponseReceived(
        ref long responseCount,
        ref long lastResponseTimestamp,
        ref long maxResponseGapMs,
        long slowGapThresholdMs,
        long lastAudioEnqueueTimestamp,
        Func<long, long> elapsedMilliseconds,
        Func<int> getCurrentAudioTimelineMs,
        RecognitionLastResultPerformanceSnapshot? lastResult,
        Action<string>? logWarning)
    {
        Interlocked.Increment(ref responseCount);

        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // The exchange stores this response's time and returns the previous one atomically. Zero
        // means this is the first response, which has no gap to measure.
        long previous = Interlocked.Exchange(ref lastResponseTimestamp, now);
        if (previous == 0)
        {
            return;
        }

        // Stopwatch ticks convert to milliseconds through Frequency: with a frequency of
        // 10,000,000 and 25,000,000 ticks between responses, the gap is 2,500 ms.
        long gapMs = (long)((now - previous) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);

        UpdateMax(ref maxResponseGapMs, gapMs);
        if (gapMs < slowGapThresholdMs)
        {
            return;
        }

        // -1 marks that no audio has been enqueued yet.
        long msSinceLastAudio = lastAudioEnqueueTimestamp == 0
            ? -1
            : elapsedMilliseconds.Invoke(lastAudioEnqueueTimestamp);

        logWarning?.Invoke(RecognitionPerformanceLogMessages.SlowResponseGap(
            gapMs,
            msSinceLastAudio,
            getCurrentAudioTimelineMs.Invoke(),
            lastResult?.ResultId ?? string.Empty,
            lastResult?.IsFinal ?? false,
            lastResult?.OffsetMs ?? 0,
            lastResult?.DurationMs ?? 0,
            lastResult?.TranscriptLength ?? 0));
    }

    public static void RecordResultKind(
        RecognitionResultSnapshot result,
        ref long finalResponseCount,
        ref long interimResponseCount)
    {
        if (result.IsFinal)
        {
            Interlocked.Increment(ref finalResponseCount);
            return;
        }

        Interlocked.Increment(ref interimResponseCount);
    }

    public static void RecordResponseProcessFinished(
        long processStartTimestamp,
        long slowProcessThresholdMs,
        string resultId,
        bool isFinal,
        int transcriptLength,
        Func<long, long> elapsedMilliseconds,
        ref long maxResponseProcessMs,
        ref long slowResponseProcessCount,
        Action<string>? logWarning)
    {
        long elapsedMs = elapsedMilliseconds.Invoke(processStartTimestamp);
        UpdateMax(ref maxResponseProcessMs, elapsedMs);
        // A time exactly equal to the threshold counts as slow.
        if (elapsedMs < slowProcessThresholdMs)
        {
            return;
        }

        Interlocked.Increment(ref slowResponseProcessCount);
        logWarning?.Invoke(RecognitionPerformanceLogMessages.SlowResponseProcess(
            resultId,
            isFinal,
            transcriptLength,
            elapsedMs));
    }

    /// <summary>
    /// Raises target to value without losing a concurrent larger write. It returns once the stored
    /// maximum is already at least value, and retries when another thread changed target between
    /// the read and the swap.
    /// </summary>
    private static void UpdateMax(ref long target, long value)
    {
        long snapshot;
        do
        {
            snapshot = Interlocked.Read(ref target);
            if (value <= snapshot)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref target, value, snapshot) != snapshot);
    }
}

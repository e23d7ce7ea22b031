/*
 * Decides when interim (non-final) recognition text is sent, reuses processed caption text while
 * an interim result stays unchanged, and runs translation jobs keyed by meeting, run, input and
 * result. Dispatch asks InterimStreamingSendGate first, so text processing runs only for updates
 * that will actually be sent. MixerTranslationCoordinator keeps one entry per key under a single
 * lock and limits live translation calls to four at a time. Because Begin, CancelInput or a newer
 * request can supersede a job at any moment, callers can recheck a finished result with IsCurrent
 * before using it.
 */
namespace ZalreLia.Speech.Results;

using Obnoza;

internal static class InterimRecognitionResultDispatcher
{
    /// <summary>
    /// A muted result, as reported by setRecordingTime, bypasses the interval check. The send time
    /// recorded at the end is taken after processing, so the next interval counts from when the
    /// text actually went out.
    /// </summary>
    public static void Dispatch(
        RecognitionResultSnapshot result,
        Func<RecognitionTextProcessResult> processText,
        InterimStreamingSendGate sendGate,
        Func<bool> setRecordingTime,
        Action? markRemarkOn,
        Action<string, int, string, bool, string>? sendStreamingText,
        int recognizingStatus)
    {
        var isMuted = setRecordingTime?.Invoke() == true;
        markRemarkOn?.Invoke();

        var now = DateTime.Now;
        // Throttled updates return here, before processText, so the dictionary and language work
        // is skipped for them.
        if (!sendGate.ShouldSend(now, isMuted))
        {
            return;
        }

        var textResult = processText();
        now = DateTime.Now;
        sendStreamingText?.Invoke(
            textResult.Remark,
            recognizingStatus,
            textResult.Language,
            textResult.DictionaryResults.Count > 0,
            result.ResultId);
        sendGate.MarkSent(now);
    }
}

/// <summary>
/// Holds the processed text of the latest interim result together with every input that produced
/// it. A call whose inputs all match returns the stored object without running the processor. Calls
/// are serialised on SyncRoot, and the lock stays held while process runs.
/// </summary>
internal sealed class InterimRecognitionTextCache
{
    private int session;
    private string? resultId;
    private string? transcript;
    private string? fallbackLanguage;
    private string? speaker;
    private int detectedLanguage;
    private FeatureStreamResult? features;
    private RecognitionTextProcessResult? cached;

    internal object SyncRoot { get; } = new object();

    public void Invalidate()
    {
        lock (SyncRoot)
        {
            cached = null;
            resultId = transcript = fallbackLanguage = speaker = null;
            features = null;
        }
    }

    public RecognitionTextProcessResult GetOrProcess(
        int sessionGeneration,
        StreamResponse response,
        RecognitionResultSnapshot result,
        string defaultLanguage,
        Func<RecognitionTextProcessResult> process)
    {
        lock (SyncRoot)
        {
            // Final results and results without an id are never cached. They clear the cache and
            // are processed fresh, so the next interim always starts from an empty cache.
            if (result.IsFinal || string.IsNullOrWhiteSpace(result.ResultId))
            {
                Invalidate();
                return process();
            }
            // A hit needs the same session generation, id, transcript, detected language code,
            // default language, speaker and an equal feature result. For example, a new session
            // generation with an unchanged id and transcript still reprocesses.
            if (cached is not null && session == sessionGeneration && resultId == result.ResultId &&
                transcript == result.Transcript && detectedLanguage == result.DetectedLanguageCode &&
                fallbackLanguage == defaultLanguage && speaker == result.SpeakerId &&
                Equals(features, response.FeatureResult))
            {
                return cached;
            }

            Invalidate();
            var value = process();
            session = sessionGeneration;
            resultId = result.ResultId;
            transcript = result.Transcript;
            detectedLanguage = result.DetectedLanguageCode;
            fallbackLanguage = defaultLanguage;
            speaker = result.SpeakerId;
            // Stores the result of Clone() rather than the response's own reference, and the check
            // above compares against it with Equals.
            features = response.FeatureResult?.Clone();
            cached = value;
            return value;
        }
    }
}

/// <summary>
/// A send is allowed when forced, or when strictly more than the minimum interval has passed since
/// the last mark. With 200 ms and a last send at 0 ms, calls at 150 ms or exactly 200 ms are
/// refused and one at 201 ms passes. Because lastSentAt starts at construction or Reset time,
/// unforced sends in that first interval are refused.
/// </summary>
internal sealed class InterimStreamingSendGate
{
    private readonly int minimumIntervalMilliseconds;
    private DateTime lastSentAt = DateTime.Now;

    public InterimStreamingSendGate(int minimumIntervalMilliseconds)
    {
        this.minimumIntervalMilliseconds = minimumIntervalMilliseconds;
    }

    public void Reset()
    {
        lastSentAt = DateTime.Now;
    }

    public bool ShouldSend(DateTime now, bool force)
    {
        return
            force ||
            (now - lastSentAt).TotalMilliseconds > minimumIntervalMilliseconds;
    }

    public void MarkSent(DateTime sentAt)
    {
        lastSentAt = sentAt;
    }
}


internal sealed record MixerTranslationKey(string Meeting, string Run, int Input, string Result);
/// <summary>
/// Records compare by value, so a request equal in every field counts as a duplicate of one already
/// held.
/// </summary>
internal sealed record MixerTranslationRequest(MixerTranslationKey Key, string Text, string Source, string Target);
internal sealed record MixerTranslationResult(MixerTranslationRequest Request, string Text, object Lease);
internal sealed class MixerTranslationCoordinator : IDisposable
{
    private readonly Func<string, string, string, CancellationToken, Task<string>> translate;
    private readonly object sync = new();
    private readonly Dictionary<MixerTranslationKey, Entry> entries = new();
    private readonly SemaphoreSlim concurrency = new(4);
    private string? meeting, run;
    private bool disposed;
    public MixerTranslationCoordinator(Func<string, string, string, CancellationToken, Task<string>> translate) => this.translate = translate;
    /// <summary>
    /// Cancels and drops every entry of the previous meeting and run; from then on, requests for
    /// any other meeting or run are rejected.
    /// </summary>
    public void Begin(string meeting, string run) { lock (sync) { CancelAllCore(); this.meeting = meeting; this.run = run; } }
    public Task<MixerTranslationResult?> RequestAsync(MixerTranslationRequest request)
    {
        Entry entry;
        lock (sync)
        {
            // These requests get a null result: the coordinator is disposed, the key belongs to
            // another meeting or run, the text or target is blank, or source equals target.
            if (disposed || request.Key.Meeting != meeting || request.Key.Run != run ||
                string.IsNullOrWhiteSpace(request.Text) || string.IsNullOrWhiteSpace(request.Target) ||
                request.Source == request.Target)
            {
                return Task.FromResult<MixerTranslationResult?>(null);
            }
            if (entries.TryGetValue(request.Key, out var existing))
            {
                // An identical request for the same key yields null, and only the first call's
                // task carries the translation. A changed request for the key cancels and replaces
                // the old entry instead.
                if (existing.Request == request)
                {
                    return Task.FromResult<MixerTranslationResult?>(null);
                }
                Cancel(existing);
                entries.Remove(request.Key);
            }
            // At most 128 unfinished entries; past that, new work is refused rather than queued.
            if (entries.Values.Count(x => !x.Completed) >= 128)
            {
                return Task.FromResult<MixerTranslationResult?>(null);
            }
            // The map holds at most 512 entries, including finished ones kept for duplicate checks
            // and IsCurrent. Finished entries are evicted first, in enumeration order; if none has
            // finished, the request is refused.
            while (entries.Count >= 512)
            {
                var completed = entries.FirstOrDefault(x => x.Value.Completed);
                if (completed.Value is null)
                {
                    return Task.FromResult<MixerTranslationResult?>(null);
                }
                Cancel(completed.Value);
                entries.Remove(completed.Key);
            }
            entry = new Entry { Request = request };
            entries.Add(request.Key, entry);
        }
        return RunAsync(entry);
    }
    private async Task<MixerTranslationResult?> RunAsync(Entry entry)
    {
        var entered = false;
        try
        {
            // The wait uses the entry's token, so an entry cancelled while queued for one of the
            // four slots leaves the queue without translating.
            await concurrency.WaitAsync(entry.Cancellation.Token).ConfigureAwait(false);
            entered = true;
            var text = await translate(entry.Request.Text, entry.Request.Source, entry.Request.Target, entry.Cancellation.Token)
                .ConfigureAwait(false);
            var result = new MixerTranslationResult(entry.Request, text, entry);
            // The entry itself is the lease. A blank translation, or an entry that was cancelled
            // or replaced during translation, gives null.
            return !string.IsNullOrWhiteSpace(text) && IsCurrent(result) ? result : null;
        }
        catch
        {
            // Cancellation and translator failures both end as null.
            return null;
        }
        finally
        {
            // Only a slot that was actually acquired is released; a wait cancelled before entering
            // must not release one.
            if (entered)
            {
                concurrency.Release();
            }
            // Completed is set and the token source disposed under the same lock that every Cancel
            // call runs under, so Cancel never signals a disposed source.
            lock (sync)
            {
                entry.Completed = true;
                entry.Cancellation.Dispose();
            }
        }
    }
    /// <summary>
    /// Fails once the meeting or run changes, the key is cancelled, or the key now holds a
    /// different entry. That last case is checked by reference against the lease, so an equal but
    /// newer request does not validate an older result.
    /// </summary>
    public bool IsCurrent(MixerTranslationResult? result)
    {
        lock (sync)
        {
            return result is not null && !disposed && result.Request.Key.Meeting == meeting && result.Request.Key.Run == run &&
                   entries.TryGetValue(result.Request.Key, out var entry) && ReferenceEquals(entry, result.Lease) && !entry.Canceled;
        }
    }
    /// <summary>
    /// Canceled is always set so that IsCurrent rejects the entry; the token is signalled only for
    /// unfinished work.
    /// </summary>
    private static void Cancel(Entry entry)
    {
        entry.Canceled = true;
        if (!entry.Completed)
        {
            entry.Cancellation.Cancel();
        }
    }
    public void CancelInput(int input)
    {
        lock (sync)
        {
            // ToArray snapshots the matching keys so that entries can be removed inside the loop.
            foreach (var key in entries.Keys.Where(x => x.Input == input).ToArray())
            {
                Cancel(entries[key]);
                entries.Remove(key);
            }
        }
    }
    public void CancelAll() { lock (sync) { CancelAllCore(); } }
    private void CancelAllCore()
    {
        foreach (var entry in entries.Values) Cancel(entry);
        entries.Clear();
    }
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            CancelAllCore();
        }
    }
    private sealed class Entry
    {
        public MixerTranslationRequest Request = null!;
        public CancellationTokenSource Cancellation = new();
        public bool Completed, Canceled;
    }
}

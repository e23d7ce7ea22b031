/*
 * Builds the capture chain, where raw device audio goes into a bounded buffer and is converted to
 * the 16 kHz 16-bit mono recognition format by AudioPipelineBuilder. AudioCaptureRecoveryRunner
 * serializes device recovery so that only one retry loop runs at a time. Requests that arrive
 * during that loop just force one more attempt. Retry delays double up to a cap, and Stop cancels
 * the loop.
 */
using NAudio.Wave;
using ZalreLia.Audio.Processing;

namespace ZalreLia.Audio.Capture;

internal sealed class AudioCapturePipeline
{
    public BufferedWaveProvider Buffer { get; set; } = null!;
    public IWaveProvider Resampler { get; set; } = null!;
    /// <summary>
    /// The multiplier AudioPipelineBuilder.Build returns through its out parameter for this chain.
    /// </summary>
    public float OutputByteMultiplier { get; set; }
}

internal static class AudioCapturePipelineFactory
{
    /// <summary>
    /// 16,000 samples/s × 2 bytes × 1 channel = 32,000 bytes per second.
    /// </summary>
    public static WaveFormat CreateRecognitionFormat() => new(16000, 16, 1);

    public static AudioCapturePipeline Create(WaveFormat inputFormat, WaveFormat outputFormat,
        int bufferDurationMilliseconds, int resamplerQuality,
        AudioResamplerBackend resamplerBackend = AudioResamplerBackend.MediaFoundation)
    {
        // With ReadFully false, reads return only buffered bytes instead of padding with silence.
        // With DiscardOnBufferOverflow, audio that does not fit is dropped rather than throwing.
        var buffer = new BufferedWaveProvider(inputFormat)
        {
            BufferDuration = TimeSpan.FromMilliseconds(bufferDurationMilliseconds),
            ReadFully = false,
            DiscardOnBufferOverflow = true
        };
        var converted = AudioPipelineBuilder.Build(
            buffer, inputFormat, outputFormat, resamplerQuality,
            resamplerBackend, out var outputByteMultiplier);
        return new AudioCapturePipeline
        {
            Buffer = buffer,
            Resampler = converted,
            OutputByteMultiplier = outputByteMultiplier
        };
    }

}

/// <summary>Coalesces repeated WASAPI failures so one recovery owns the device.</summary>
internal sealed class AudioCaptureRecoveryRunner
{
    /// <summary>
    /// Cancellation source of the loop that is running, or null when none runs; it also marks which
    /// loop owns recovery.
    /// </summary>
    private CancellationTokenSource? current;
    /// <summary>
    /// Set by every Request and cleared before each attempt. If it is set again during an attempt,
    /// a success still leads to another attempt.
    /// </summary>
    private bool pending;
    private readonly TimeSpan retryInterval;
    private readonly TimeSpan maximumRetryInterval;
    private readonly object syncRoot = new();
    private Task running = Task.CompletedTask;

    internal AudioCaptureRecoveryRunner(TimeSpan? retryInterval = null,
        TimeSpan? maximumRetryInterval = null)
    {
        this.retryInterval = retryInterval ?? TimeSpan.FromSeconds(1);
        this.maximumRetryInterval = maximumRetryInterval ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Only the first Request starts a loop. Later ones, until the loop ends, just set pending and
    /// return the same task, and their delegates and delay are ignored.
    /// </summary>
    internal Task Request(Func<bool> attempt, Func<bool> isCurrent,
        Action<Exception> onError, TimeSpan delay = default)
    {
        CancellationTokenSource cancellation;
        lock (syncRoot)
        {
            pending = true;
            if (current is not null) return running;
            cancellation = new CancellationTokenSource();
            current = cancellation;
            running = Task.Run(() => RunAsync(cancellation, attempt, isCurrent, onError, delay));
            return running;
        }
    }

    /// <summary>
    /// Cancels the running loop and clears ownership, so the loop's next ownership check makes it
    /// return.
    /// </summary>
    internal void Stop()
    {
        lock (syncRoot)
        {
            current?.Cancel();
            current = null;
            pending = false;
        }
    }

    private async Task RunAsync(CancellationTokenSource cancellation,
        Func<bool> attempt, Func<bool> isCurrent, Action<Exception> onError, TimeSpan delay)
    {
        var token = cancellation.Token;
        // With the defaults, the waits after attempts are 1, 2, 4, 8, 16, 30, 30 seconds.
        var retryDelay = retryInterval;
        try
        {
            if (delay > TimeSpan.Zero) await Task.Delay(delay, token).ConfigureAwait(false);
            // The loop also ends as soon as isCurrent reports false.
            while (!token.IsCancellationRequested && isCurrent())
            {
                lock (syncRoot)
                {
                    // Another loop owns recovery if Stop or a later Request replaced current, so
                    // this loop quits without attempting.
                    if (!ReferenceEquals(current, cancellation)) return;
                    pending = false;
                }
                bool succeeded;
                try { succeeded = attempt(); }
                catch (Exception ex) { onError?.Invoke(ex); succeeded = false; }
                lock (syncRoot)
                {
                    if (!ReferenceEquals(current, cancellation)) return;
                    // A success with no newer request ends recovery. Clearing current lets the
                    // next Request start a fresh loop.
                    if (succeeded && !pending) { current = null; return; }
                }
                await Task.Delay(retryDelay, token).ConfigureAwait(false);
                retryDelay = TimeSpan.FromMilliseconds(Math.Min(
                    maximumRetryInterval.TotalMilliseconds, retryDelay.TotalMilliseconds * 2));
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            lock (syncRoot)
            {
                // current is cleared only if this loop still owns it, so a newer loop's ownership
                // survives.
                if (ReferenceEquals(current, cancellation)) current = null;
            }
            cancellation.Dispose();
        }
    }
}

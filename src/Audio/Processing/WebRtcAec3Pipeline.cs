/*
 * Feeds microphone capture audio and loudspeaker reference (render) audio, both 16 kHz mono PCM16,
 * through a native WebRTC AEC3 processor in 10 ms frames and hands the echo-cancelled capture
 * frames to callbacks. Each input is appended to its own byte queue under one lock. Every whole
 * capture frame is paired with one render frame, or with silence when none is queued, before
 * processing. Each frame also drives an echo delay estimator, whose confident estimates move the
 * processor's stream delay in small, rate-limited steps. Counters of missing reference frames feed
 * a gap warning and periodic diagnostics, and the native handle lives from the constructor until
 * Dispose.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZalreLia.Audio.Buffers;

namespace ZalreLia.Audio.Processing;

/// <summary>
/// Snapshot returned by TakeReferenceDiagnostics; the queue sizes are counted in whole 10 ms
/// frames.
/// </summary>
internal readonly struct AecReferenceDiagnostics(
    long referenceMissingFrames,
    int maximumConsecutiveReferenceMissingFrames,
    int captureQueueFrames,
    int renderQueueFrames)
{
    public long ReferenceMissingFrames { get; } = referenceMissingFrames;

    public int MaximumConsecutiveReferenceMissingFrames { get; } = maximumConsecutiveReferenceMissingFrames;

    public int CaptureQueueFrames { get; } = captureQueueFrames;

    public int RenderQueueFrames { get; } = renderQueueFrames;

    /// <summary>
    /// Positive when more render than capture audio is waiting; for example, 5 render frames and 2
    /// capture frames give 3.
    /// </summary>
    public int QueueDifferenceFrames => RenderQueueFrames - CaptureQueueFrames;
}

/// <summary>
/// Runs WebRTC AudioProcessing AEC3 at 16 kHz mono. Capture output remains 16 kHz mono for recognition.
/// </summary>
internal sealed class WebRtcAec3Pipeline : IDisposable
{
    public const int ProcessingSampleRate = 16_000;
    public const int RecognitionSampleRate = 16_000;
    public const int FrameMilliseconds = 10;
    /// <summary>
    /// 16000 × 10 / 1000 × 2 = 320 bytes, which is 160 samples per 10 ms frame.
    /// </summary>
    public const int ProcessingFrameBytes = ProcessingSampleRate * FrameMilliseconds / 1000 * sizeof(short);
    /// <summary>
    /// At 32000 bytes per second, 16000 bytes is half a second of audio in one queue.
    /// </summary>
    private const int MaximumQueuedBytes = 16_000;
    private const int DelayUpdateIntervalMilliseconds = 5_000;
    private const int MinimumDelayUpdateCorrelationPercent = 55;
    /// <summary>
    /// The stream delay moves by at most 20 ms per update.
    /// </summary>
    private const int MaximumDelayStepMilliseconds = FrameMilliseconds * 2;

    /// <summary>
    /// Guards the queues, frame buffers, counters, delay state and native handle; every public
    /// method and all frame processing run under this lock.
    /// </summary>
    private readonly object syncRoot = new();
    private readonly AudioByteQueue captureQueue = new();
    private readonly AudioByteQueue renderQueue = new();
    private readonly Action<byte[]>? onCaptureReady;
    private readonly Action<byte[], short, short>? onCaptureReadyWithInputLevel;
    private readonly Action<byte[]>? onCaptureProcessed;
    private readonly Action<string>? onWarning;
    private readonly Action<int>? onReferenceGap;
    private readonly Action<string>? onDelayUpdated;
    /// <summary>
    /// Reused for every frame. The capture buffer passed to callbacks is overwritten by the next
    /// frame, so a handler that keeps the data must copy it.
    /// </summary>
    private readonly byte[] captureFrame = new byte[ProcessingFrameBytes];
    private readonly byte[] renderFrame = new byte[ProcessingFrameBytes];
    private readonly float[] captureSamples = new float[ProcessingFrameBytes / sizeof(short)];
    private readonly float[] renderSamples = new float[ProcessingFrameBytes / sizeof(short)];
    private readonly AcousticEchoDelayEstimator delayEstimator = new(
        ProcessingSampleRate,
        ProcessingFrameBytes / sizeof(short));
    /// <summary>
    /// Missing-reference counters: frames since the last diagnostic, frames in the current run, and
    /// frames in the longest run.
    /// </summary>
    private long referenceMissingFramesSinceLastDiagnostic;
    private int consecutiveReferenceMissingFrames;
    private int maximumConsecutiveReferenceMissingFrames;
    /// <summary>
    /// Stopwatch ticks of the last render frame with audible samples; 0 means none has been seen
    /// since the last reset.
    /// </summary>
    private long lastNonSilentRenderTimestamp;
    private bool referenceGapNotified;
    private int currentStreamDelayMilliseconds;
    /// <summary>
    /// Version of the last delay estimate that was considered, so each estimate is acted on at most
    /// once.
    /// </summary>
    private int lastDelayEstimateVersion;
    private long lastDelayUpdateTimestamp;
    private IntPtr processor;
    private bool disposed;

    /// <summary>
    /// Creates the native processor and sets its initial stream delay, turning negative values into
    /// 0. Failure to create or configure the processor throws InvalidOperationException.
    /// onDiagnostic is used only here, and when onCaptureReadyWithInputLevel is given it replaces
    /// onCaptureReady.
    /// </summary>
    public WebRtcAec3Pipeline(
        int initialStreamDelayMilliseconds,
        Action<byte[]> onCaptureReady,
        Action<string> onDiagnostic,
        Action<string> onWarning,
        Action<int>? onReferenceGap = null,
        Action<byte[]>? onCaptureProcessed = null,
        Action<string>? onDelayUpdated = null,
        Action<byte[], short, short>? onCaptureReadyWithInputLevel = null)
    {
        this.onCaptureReady = onCaptureReady;
        this.onCaptureReadyWithInputLevel = onCaptureReadyWithInputLevel;
        this.onCaptureProcessed = onCaptureProcessed;
        this.onWarning = onWarning;
        this.onReferenceGap = onReferenceGap;
        this.onDelayUpdated = onDelayUpdated;
        onDiagnostic?.Invoke($"AEC processingRate={ProcessingSampleRate}Hz; capture output is already recognition format.");

        processor = NativeMethods.Create();
        if (processor == IntPtr.Zero)
        {
            throw new InvalidOperationException("Official WebRTC AEC3 processor could not be created.");
        }

        currentStreamDelayMilliseconds = Math.Max(0, initialStreamDelayMilliseconds);
        ThrowIfFailed(NativeMethods.SetStreamDelayMs(processor, currentStreamDelayMilliseconds), "set_stream_delay_ms");
    }

    /// <summary>
    /// Appends microphone audio. Processing runs during this call whenever a whole capture frame is
    /// available.
    /// </summary>
    public void EnqueueCapture(byte[] pcm16) => Enqueue(pcm16, captureQueue);

    /// <summary>
    /// Appends the playback reference. Render audio alone never triggers processing; it waits in
    /// its queue for capture frames.
    /// </summary>
    public void EnqueueRender(byte[] pcm16) => Enqueue(pcm16, renderQueue);

    /// <summary>
    /// Drops queued audio and restarts delay estimation and gap tracking, but keeps the stream
    /// delay already set on the native processor.
    /// </summary>
    public void Reset()
    {
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }

            captureQueue.Clear();
            renderQueue.Clear();
            delayEstimator.Reset();
            lastDelayEstimateVersion = 0;
            lastDelayUpdateTimestamp = 0;
            ResetReferenceDiagnostics();
        }
    }

    public AecReferenceDiagnostics TakeReferenceDiagnostics()
    {
        lock (syncRoot)
        {
            var diagnostics = new AecReferenceDiagnostics(
                referenceMissingFramesSinceLastDiagnostic,
                maximumConsecutiveReferenceMissingFrames,
                captureQueue.Count / ProcessingFrameBytes,
                renderQueue.Count / ProcessingFrameBytes);
            referenceMissingFramesSinceLastDiagnostic = 0;
            // The longest run restarts from the current run, so a gap still in progress is
            // reported again next time.
            maximumConsecutiveReferenceMissingFrames = consecutiveReferenceMissingFrames;
            return diagnostics;
        }
    }

    /// <summary>
    /// Idempotent; after it runs, Enqueue and Reset do nothing.
    /// </summary>
    public void Dispose()
    {
        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            captureQueue.Clear();
            renderQueue.Clear();
            if (processor != IntPtr.Zero)
            {
                NativeMethods.Destroy(processor);
                processor = IntPtr.Zero;
            }
        }
    }

    private void Enqueue(byte[] pcm16, AudioByteQueue queue)
    {
        if (pcm16 == null || pcm16.Length < sizeof(short))
        {
            return;
        }

        lock (syncRoot)
        {
            if (disposed)
            {
                return;
            }

            // An odd trailing byte is dropped.
            var usable = pcm16.Length - (pcm16.Length % sizeof(short));
            // Overflow of either queue clears both queues and drops the incoming chunk, so capture
            // and render restart aligned. Capture is drained below one frame after every call, so
            // this is mostly reached when render audio keeps arriving while capture stalls.
            if (queue.Count + usable > MaximumQueuedBytes)
            {
                captureQueue.Clear();
                renderQueue.Clear();
                onWarning?.Invoke("AEC queue discontinuity detected; resetting the 16 kHz AEC pipeline.");
                return;
            }

            queue.AddRange(pcm16, 0, usable);
            // Processing is paced by capture: each 320-byte capture frame consumes one render
            // frame if one is queued.
            while (captureQueue.Count >= ProcessingFrameBytes)
            {
                captureQueue.DequeueTo(captureFrame, 0, ProcessingFrameBytes);
                if (renderQueue.Count >= ProcessingFrameBytes)
                {
                    renderQueue.DequeueTo(renderFrame, 0, ProcessingFrameBytes);
                    if (ContainsAudibleSamples(renderFrame))
                    {
                        lastNonSilentRenderTimestamp = Stopwatch.GetTimestamp();
                    }

                    consecutiveReferenceMissingFrames = 0;
                    referenceGapNotified = false;
                }
                else
                {
                    // No reference is available, so silence is used as the render input and the
                    // gap is counted.
                    Array.Clear(renderFrame);
                    referenceMissingFramesSinceLastDiagnostic++;
                    consecutiveReferenceMissingFrames++;
                    if (consecutiveReferenceMissingFrames > maximumConsecutiveReferenceMissingFrames)
                    {
                        maximumConsecutiveReferenceMissingFrames = consecutiveReferenceMissingFrames;
                    }

                    // A gap is reported once, after 1000 / 10 = 100 consecutive missing frames (1
                    // s), and only if audible render audio was seen in the last 2 s; the callback
                    // then receives 100 × 10 = 1000 ms. The next render frame that arrives rearms
                    // the notice.
                    if (!referenceGapNotified &&
                        consecutiveReferenceMissingFrames >= 1_000 / FrameMilliseconds &&
                        HasRecentNonSilentRender())
                    {
                        referenceGapNotified = true;
                        onReferenceGap?.Invoke(consecutiveReferenceMissingFrames * FrameMilliseconds);
                    }
                }

                ProcessFrame();
            }
        }
    }

    /// <summary>
    /// Runs one frame pair. It estimates delay on the unprocessed frames and records the capture
    /// minimum and maximum before echo removal. It then converts both frames to float, passes
    /// render before capture to the native processor, and writes the cleaned capture back into
    /// captureFrame. All callbacks run while the lock is held.
    /// </summary>
    private void ProcessFrame()
    {
        delayEstimator.Analyze(captureFrame, renderFrame);
        TryUpdateStreamDelay();

        short inputMinimum = 0;
        short inputMaximum = 0;
        if (onCaptureReadyWithInputLevel != null)
        {
            for (var offset = 0; offset < captureFrame.Length; offset += sizeof(short))
            {
                var sample = (short)(captureFrame[offset] | (captureFrame[offset + 1] << 8));
                inputMinimum = Math.Min(inputMinimum, sample);
                inputMaximum = Math.Max(inputMaximum, sample);
            }
        }

        Pcm16ToFloat(renderFrame, renderSamples);
        Pcm16ToFloat(captureFrame, captureSamples);
        // The reference frame is given to the processor before the capture frame it may echo in.
        // The same arrays are passed as input and output, so processing happens in place.
        ThrowIfFailed(NativeMethods.ProcessRender(processor, renderSamples, renderSamples), "ProcessReverseStream");
        ThrowIfFailed(NativeMethods.ProcessCapture(processor, captureSamples, captureSamples), "ProcessStream");
        FloatToPcm16(captureSamples, captureFrame);

        onCaptureProcessed?.Invoke(captureFrame);
        // When the input-level callback is set it replaces onCaptureReady; onCaptureProcessed is
        // called in either case.
        if (onCaptureReadyWithInputLevel != null) {
            onCaptureReadyWithInputLevel(captureFrame, inputMinimum, inputMaximum);
            return;
        }

        onCaptureReady?.Invoke(captureFrame);
    }

    /// <summary>
    /// Applies a new estimate only if it is fresh and its correlation is at least 0.55. Its version
    /// is recorded before the 5 s rate limit is checked, so an estimate that arrives too soon is
    /// skipped rather than retried.
    /// </summary>
    private void TryUpdateStreamDelay()
    {
        if (!delayEstimator.HasEstimate ||
            delayEstimator.EstimateVersion == lastDelayEstimateVersion ||
            delayEstimator.Correlation * 100f < MinimumDelayUpdateCorrelationPercent)
        {
            return;
        }

        lastDelayEstimateVersion = delayEstimator.EstimateVersion;
        var now = Stopwatch.GetTimestamp();
        // A timestamp of 0 means no update has happened yet, so the first qualifying estimate is
        // applied immediately.
        if (lastDelayUpdateTimestamp != 0 && now - lastDelayUpdateTimestamp < Stopwatch.Frequency * DelayUpdateIntervalMilliseconds / 1_000)
        {
            return;
        }

        // Example: a current delay of 50 ms and an estimate of 120 ms give a 70 ms difference, a
        // step of 20 ms and a new delay of 70 ms. Differences under 10 ms are ignored, and targets
        // are held to 0–300 ms.
        var targetDelay = Math.Clamp(delayEstimator.EstimatedDelayMilliseconds, 0, 300);
        var difference = targetDelay - currentStreamDelayMilliseconds;
        if (Math.Abs(difference) < FrameMilliseconds)
        {
            return;
        }

        var nextDelay = currentStreamDelayMilliseconds + Math.Clamp(difference, -MaximumDelayStepMilliseconds, MaximumDelayStepMilliseconds);
        ThrowIfFailed(NativeMethods.SetStreamDelayMs(processor, nextDelay), "set_stream_delay_ms");
        currentStreamDelayMilliseconds = nextDelay;
        lastDelayUpdateTimestamp = now;
        onDelayUpdated?.Invoke(
            $"AEC delay automatically updated: delayMs={currentStreamDelayMilliseconds} " +
            $"targetDelayMs={targetDelay} correlation={delayEstimator.Correlation:F2}");
    }

    private bool HasRecentNonSilentRender()
    {
        if (lastNonSilentRenderTimestamp == 0)
        {
            return false;
        }

        return Stopwatch.GetTimestamp() - lastNonSilentRenderTimestamp <= Stopwatch.Frequency * 2;
    }

    private void ResetReferenceDiagnostics()
    {
        referenceMissingFramesSinceLastDiagnostic = 0;
        consecutiveReferenceMissingFrames = 0;
        maximumConsecutiveReferenceMissingFrames = 0;
        lastNonSilentRenderTimestamp = 0;
        referenceGapNotified = false;
        delayEstimator.Reset();
        lastDelayEstimateVersion = 0;
        lastDelayUpdateTimestamp = 0;
    }

    private static bool ContainsAudibleSamples(byte[] pcm16)
    {
        // 64 is about -54 dBFS, since 20·log10(64/32768) ≈ -54.
        const short silenceThreshold = 64;
        for (var offset = 0; offset + 1 < pcm16.Length; offset += 2)
        {
            var sample = (short)(pcm16[offset] | (pcm16[offset + 1] << 8));
            if (Math.Abs((int)sample) >= silenceThreshold)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Dividing by 32768 maps samples into [-1, 1).
    /// </summary>
    private static void Pcm16ToFloat(byte[] source, float[] destination)
    {
        for (var index = 0; index < destination.Length; index++)
        {
            var byteOffset = index * 2;
            var sample = (short)(source[byteOffset] | (source[byteOffset + 1] << 8));
            destination[index] = sample / 32_768f;
        }
    }

    private static void FloatToPcm16(float[] source, byte[] destination)
    {
        for (var index = 0; index < source.Length; index++)
        {
            // Clamps to [-1, 1] and scales by 32767, so -1.0 becomes -32767. Only the low 16 bits
            // of value are stored.
            var value = (int)Math.Round(System.Math.Max(-1f, Math.Min(1f, source[index])) * 32_767f);
            var byteOffset = index * 2;
            destination[byteOffset] = (byte)value;
            destination[byteOffset + 1] = (byte)(value >> 8);
        }
    }

    /// <summary>
    /// Any nonzero native status becomes an InvalidOperationException, which propagates out of
    /// Enqueue or the constructor.
    /// </summary>
    private static void ThrowIfFailed(int result, string operation)
    {
        if (result != 0)
        {
            throw new InvalidOperationException($"Official WebRTC AEC3 {operation} failed: {result}.");
        }
    }

    /// <summary>
    /// Entry points of the native AEC3 wrapper; each float array passed in holds one 160-sample
    /// frame.
    /// </summary>
    private static class NativeMethods {
        private const string LibraryName = "yy_webrtc_aec3";

        [DllImport(LibraryName, EntryPoint = "yy_aec3_create", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr Create();

        [DllImport(LibraryName, EntryPoint = "yy_aec3_destroy", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void Destroy(IntPtr handle);

        [DllImport(LibraryName, EntryPoint = "yy_aec3_process_render", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ProcessRender(IntPtr handle, float[] input, float[] output);

        [DllImport(LibraryName, EntryPoint = "yy_aec3_process_capture", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ProcessCapture(IntPtr handle, float[] input, float[] output);

        [DllImport(LibraryName, EntryPoint = "yy_aec3_set_stream_delay_ms", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SetStreamDelayMs(IntPtr handle, int delayMilliseconds);
    }
}

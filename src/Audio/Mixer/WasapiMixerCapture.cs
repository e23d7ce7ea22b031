/*
 * Opens each planned WASAPI endpoint on its own background STA thread and polls it for packets.
 * Each packet is converted into per-input recognition PCM, which goes to the audio runtime either
 * directly or through a WebRtc AEC pipeline. Reference endpoints also publish their converted PCM,
 * with timestamps, into the shared reference buffers, and AEC inputs read their echo reference
 * from those buffers. StartAsync finishes when every endpoint has started or failed. Later
 * failures go to the failed callback unless stopping was requested. Dispose cancels the workers,
 * waits briefly for them, and disposes the cancellation source once they exit.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ZalreLia.Audio.Processing;

namespace ZalreLia.Audio.Mixer;

/// <summary>
/// Result item of Enumerate; ToString renders the friendly name plus channel count, e.g. "Speakers
/// (2 ch)".
/// </summary>
internal sealed class MixerEndpoint
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public int Channels { get; set; }
    public override string ToString() => $"{Name} ({Channels} ch)";
}

internal sealed class WasapiMixerCapture : IMixerCaptureSource
{
    private readonly MixerConfiguration configuration;
    private readonly IReadOnlyList<IMixerRecognitionSession> sessions;
    private readonly Action<Exception> failed;
    private readonly Action<string>? diagnostic;
    /// <summary>
    /// Cancelled by Dispose and linked with the caller's token in StartAsync, so either one ends
    /// every capture thread.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// One task per endpoint thread. It completes when the thread exits, whether capture succeeded,
    /// failed or was cancelled.
    /// </summary>
    private readonly List<Task> workers = [];
    /// <summary>
    /// Indexed by session slot. Every reference endpoint adds its converted PCM to all of them, and
    /// each AEC slot reads only its own.
    /// </summary>
    private readonly MixerReferenceBuffer[] references;
    private readonly MixerAudioRuntime audio;
    /// <summary>
    /// An int so Dispose can use Interlocked.Exchange as a run-once guard.
    /// </summary>
    private int disposed;
    public WasapiMixerCapture(MixerConfiguration configuration, IReadOnlyList<IMixerRecognitionSession> sessions,
        Action<Exception> failed, Action<string>? diagnostic, MixerAudioRuntime? audio = null)
    {
        // Capture works on the result of Clone rather than on the caller's instance.
        this.configuration = configuration.Clone();
        this.sessions = sessions;
        this.failed = failed;
        this.diagnostic = diagnostic;
        references = [.. sessions.Select(_ => new MixerReferenceBuffer())];
        // The default runtime gets a VAD activity with one detector slot per configured input.
        this.audio = audio ?? new MixerAudioRuntime(this.configuration,
            () => new MixerVadActivity(this.configuration.Inputs.Count));
    }
    /// <summary>
    /// Returns the active endpoints whose mix format passes ValidateFormat and is accepted in
    /// shared mode. Devices that throw NotSupportedException or COMException while being probed are
    /// skipped silently, so the list may be empty.
    /// </summary>
    public static List<MixerEndpoint> Enumerate(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        var results = new List<MixerEndpoint>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            try
            {
                using (device)
                using (var client = device.AudioClient)
                {
                    var format = client.MixFormat;
                    MixerPcmConverter.ValidateFormat(format);
                    if (client.IsFormatSupported(AudioClientShareMode.Shared, format))
                    {
                        results.Add(new MixerEndpoint
                        {
                            Id = device.ID,
                            Name = device.FriendlyName,
                            Channels = format.Channels
                        });
                    }
                }
            }
            catch (NotSupportedException) { }
            catch (COMException) { }
        }
        return results;
    }
    public async Task StartAsync(CancellationToken token)
    {
        // Cancelled by either the caller's token or Dispose; the capture threads observe this
        // token for their whole lifetime.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(token, stop.Token);
        var ready = new List<Task>();
        foreach (var endpoint in MixerCapturePlan.Create(configuration))
        {
            StartEndpoint(endpoint, linked.Token, ready);
        }
        try
        {
            // If any endpoint fails to start, this faults and StartAsync throws; the other
            // endpoint threads are not stopped here.
            await Task.WhenAll(ready).ConfigureAwait(false);
        }
        finally
        {
            // The linked source is disposed only after every worker has exited, because the
            // threads keep reading its token after StartAsync returns.
            _ = Task.WhenAll(workers)
                .ContinueWith(_ => linked.Dispose(), TaskScheduler.Default);
        }
    }
    /// <summary>
    /// Builds two completion sources. started reports readiness to StartAsync, and exited tracks
    /// thread exit for Dispose and for the linked-token cleanup.
    /// </summary>
    private void StartEndpoint(MixerCaptureEndpoint endpoint, CancellationToken token, List<Task> ready)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the capture
        // thread when readiness is signalled.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ready.Add(started.Task);
        workers.Add(exited.Task);
        var thread = new Thread(() =>
        {
            try
            {
                Capture(endpoint, token, started);
            }
            catch (Exception ex)
            {
                // Catches exceptions that escape Capture, such as those thrown while disposing
                // pipelines. TrySetException does nothing if readiness was already settled.
                var failure = EndpointFailure(endpoint, ex);
                started.TrySetException(failure);
                // Errors that arrive after cancellation are part of shutdown, so they are not
                // reported.
                if (!token.IsCancellationRequested)
                {
                    failed(failure);
                }
            }
            finally
            {
                exited.TrySetResult();
            }
        })
        { IsBackground = true, Name = endpoint.Loopback ? "YYMixer-Render" : "YYMixer-Capture" };
        try
        {
            // If the thread cannot be configured or started, readiness faults and exited
            // completes, so neither StartAsync nor Dispose waits forever.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        catch (Exception ex)
        {
            started.TrySetException(EndpointFailure(endpoint, ex));
            exited.TrySetResult();
        }
    }
    /// <summary>
    /// Exceptions that are already classified pass through unchanged. Otherwise a reference
    /// endpoint counts as an output failure. It is combined with a slot failure when it also feeds
    /// inputs: slots [] gives only the output failure, while slots [0] gives
    /// AggregateException(output, slot 0).
    /// </summary>
    private static Exception EndpointFailure(MixerCaptureEndpoint endpoint, Exception error)
    {
        if (error is MixerFailureException or AggregateException)
        {
            return error;
        }
        var slotFailure = MixerFailureException.Endpoint(endpoint.Slots, render: false, error);
        var outputFailure = MixerFailureException.Endpoint([], render: true, error);
        if (!endpoint.IsReference)
            return slotFailure;
        return endpoint.Slots.Length == 0 ? outputFailure :
            new AggregateException(outputFailure, slotFailure);
    }
    /// <summary>
    /// Runs an endpoint's whole lifetime on its thread: open and check the device, build per-slot
    /// converters and AEC pipelines, start the client, signal ready, then poll and process packets
    /// until cancelled.
    /// </summary>
    private void Capture(MixerCaptureEndpoint endpoint, CancellationToken token,
        TaskCompletionSource ready)
    {
        var loopbackMode = endpoint.Loopback;
        var isReference = endpoint.IsReference;
        var slots = endpoint.Slots;
        var pipelines = new Dictionary<int, Processing.WebRtcAec3Pipeline>();
        var timestamps = new Dictionary<int, MixerPcmTimestampQueue>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(endpoint.Id);
            // Loopback endpoints must be render devices and all other endpoints must be capture
            // devices.
            if (device.DataFlow != (loopbackMode ? DataFlow.Render : DataFlow.Capture))
            {
                throw new InvalidOperationException("Selected endpoint does not match the configured input kind.");
            }
            using var client = device.AudioClient;
            var format = client.MixFormat;
            MixerPcmConverter.ValidateFormat(format);
            if (!client.IsFormatSupported(AudioClientShareMode.Shared, format))
            {
                throw new NotSupportedException("Endpoint mix format is not supported in shared mode.");
            }
            var converters = new Dictionary<int, MixerPcmConverter>();
            foreach (var slot in slots)
            {
                try
                {
                    converters.Add(slot, new MixerPcmConverter(format, configuration.Inputs[slot].ChannelIndex));
                    // An AEC slot's timestamp queue receives entries in the same order its capture
                    // PCM is enqueued. pcmReady then takes back as many samples' worth of
                    // timestamps as the processed PCM holds.
                    if (configuration.UsesAec(configuration.Inputs[slot]))
                    {
                        var timing = new MixerPcmTimestampQueue();
                        timestamps.Add(slot, timing);
                        pipelines.Add(slot, new Processing.WebRtcAec3Pipeline(0, null!, null!, onWarning: warning =>
                        {
                            // When the pipeline reports a warning, the queued capture timestamps
                            // are dropped.
                            timing.Clear();
                            diagnostic?.Invoke($"Input {slot + 1}: {warning}");
                        }, onCaptureReadyWithInputLevel: (pcm, min, max) =>
                        {
                            audio.Feed(slot, pcm, sessions[slot].Feed, timing.Take(pcm.Length),
                                new MixerAecInputLevel(min, max));
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Any setup failure for a slot is rethrown tagged with that slot index.
                    throw MixerFailureException.Input(slot, "音声初期化", ex);
                }
            }
            // Reference endpoints use their own converter with channel index -1, separate from the
            // per-slot converters.
            var reference = isReference ? new MixerPcmConverter(format, -1) : null;
            var clock = new MixerContinuousCaptureClock(format.SampleRate);
            // Shared mode with a 100 ms buffer, given in 100 ns ticks (100 × 10,000 = 1,000,000).
            // Loopback captures what the render device plays.
            client.Initialize(AudioClientShareMode.Shared,
                loopbackMode ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None,
                100 * TimeSpan.TicksPerMillisecond, 0, format, Guid.Empty);
            var capture = client.AudioCaptureClient;
            // A cancellation here happens before Start, so readiness ends up cancelled rather than
            // signalled.
            token.ThrowIfCancellationRequested();
            client.Start();
            // Readiness is signalled only after the client has actually started.
            ready.TrySetResult();
            var queue = new Queue<Packet>();
            var nextDiagnostic = Stopwatch.GetTimestamp();
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Drains every packet currently available before any processing, so queueing
                    // stays separate from the due-time gate.
                    while (capture.GetNextPacketSize() > 0)
                    {
                        var pointer = capture.GetBuffer(out var frames, out var flags, out var position, out var qpc);
                        byte[] data;
                        try
                        {
                            // The checked multiply throws on overflow. Silent packets keep the
                            // zero-filled array instead of copying device memory. ReleaseBuffer
                            // runs even if allocation or copying throws.
                            data = new byte[checked(frames * format.BlockAlign)];
                            if ((flags & AudioClientBufferFlags.Silent) == 0 && data.Length > 0)
                            {
                                Marshal.Copy(pointer, data, 0, data.Length);
                            }
                        }
                        finally { capture.ReleaseBuffer(frames); }
                        // The buffer is already released when a timestamp error ends the endpoint.
                        if ((flags & AudioClientBufferFlags.TimestampError) != 0)
                        {
                            throw new InvalidOperationException("WASAPI timestamp error; restart the mixer after checking the device.");
                        }
                        // Capture packets become due 40 ms after arrival, while loopback packets
                        // are due at once. This gives reference data a head start over capture
                        // packets that read it. With a Stopwatch frequency of 10,000,000, the
                        // delay is 400,000 ticks.
                        queue.Enqueue(new Packet
                        {
                            Data = data,
                            Qpc = qpc, Position = position, Flags = flags,
                            Due = Stopwatch.GetTimestamp() + (loopbackMode ? 0 : Stopwatch.Frequency * 40 / 1000)
                        });
                        // Caps the backlog at half a second of device bytes. At 48 kHz stereo
                        // float, AverageBytesPerSecond is 384,000, so the limit is 192,000 bytes.
                        if (queue.Sum(x => x.Data.Length) > format.AverageBytesPerSecond / 2)
                        {
                            throw new InvalidOperationException("Mixer capture queue exceeded 500 ms; restart with fewer inputs.");
                        }
                    }
                    // Processes packets in arrival order, and only once their due time has passed.
                    while (queue.Count > 0 && queue.Peek().Due <= Stopwatch.GetTimestamp())
                    {
                        var packet = queue.Dequeue();
                        var frames = packet.Data.Length / format.BlockAlign;
                        var discontinuity = (packet.Flags & AudioClientBufferFlags.DataDiscontinuity) != 0;
                        // When Observe reports a break, crosstalk state, converters, reference
                        // buffers, AEC state and pending timestamps are all rebuilt. This keeps
                        // audio from before the gap out of later output. A reference endpoint
                        // clears every shared reference buffer; otherwise each slot clears only
                        // its own.
                        if (clock.Observe(packet.Position, packet.Qpc, frames, discontinuity))
                        {
                            audio.ResetCrosstalk(slots);
                            if (isReference)
                            {
                                reference = new MixerPcmConverter(format, -1);
                                foreach (var shared in references)
                                    shared.Clear();
                            }
                            foreach (var slot in slots)
                            {
                                converters[slot] = new MixerPcmConverter(format, configuration.Inputs[slot].ChannelIndex);
                                references[slot].Clear();
                                pipelines.GetValueOrDefault(slot)?.Reset();
                                timestamps.GetValueOrDefault(slot)?.Clear();
                            }
                        }
                        // The clock's packet time and effective rate apply to every converter for
                        // this packet.
                        var audioQpc = clock.PacketQpc100ns;
                        var rate = clock.EffectiveRate;
                        if (isReference)
                        {
                            reference!.SetInputRate(rate);
                            // Back-dates the output by the audio still pending inside the
                            // converter, in 100 ns units: 5 ms pending subtracts 50,000.
                            var referenceQpc = audioQpc - (long)(reference.PendingSeconds * 10_000_000);
                            var pcm = reference.Convert(packet.Data);
                            foreach (var shared in references)
                                shared.Add(pcm, referenceQpc);
                        }
                        foreach (var slot in slots)
                        {
                            try
                            {
                                var converter = converters[slot];
                                converter.SetInputRate(rate);
                                var inputQpc = audioQpc - (long)(converter.PendingSeconds * 10_000_000);
                                var pcm = converter.Convert(packet.Data);
                                if (pipelines.TryGetValue(slot, out var pipeline))
                                {
                                    // For AEC the order matters. A reference block is read with
                                    // the same length, timestamp and configured delay as the
                                    // capture block, its timestamp is recorded, and only then is
                                    // the capture block enqueued.
                                    pipeline.EnqueueRender(references[slot].Read(pcm.Length, inputQpc,
                                        configuration.Inputs[slot].ReferenceDelayMilliseconds));
                                    timestamps[slot].Add(inputQpc, pcm.Length);
                                    pipeline.EnqueueCapture(pcm);
                                }
                                else
                                {
                                    // Inputs without AEC go straight to the runtime with their
                                    // computed timestamp.
                                    audio.Feed(slot, pcm, sessions[slot].Feed, inputQpc);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Processing errors are tagged with the slot and end the whole
                                // endpoint thread.
                                throw MixerFailureException.Input(slot, "音声処理", ex);
                            }
                        }
                    }
                    // Emits crosstalk and clock diagnostics at most about once every 10 seconds.
                    if (Stopwatch.GetTimestamp() - nextDiagnostic > Stopwatch.Frequency * 10)
                    {
                        nextDiagnostic = Stopwatch.GetTimestamp();
                        var crosstalk = audio.CrosstalkDiagnostics;
                        diagnostic?.Invoke($"Mixer crosstalk: enabled={crosstalk.Enabled} pendingSamples={crosstalk.PendingSamples} uncertainWindows={crosstalk.UncertainWindows} latePackets={crosstalk.LatePackets}");
                        diagnostic?.Invoke($"Mixer {(loopbackMode ? "render" : string.Join(",", slots.Select(x => x + 1)))}: " +
                            $"drift={clock.DriftPpm:F1}ppm gaps={clock.Discontinuities} timingFlags={clock.AdvisoryFlags} " +
                            $"queue={queue.Count} missingReferenceSamples={references.Sum(x => x.MissingSamples)} " +
                            $"positionGaps={clock.PositionGaps} clockJumps={clock.ClockJumps}");
                    }
                    // Polls every 5 ms, but wakes at once when cancellation is requested.
                    token.WaitHandle.WaitOne(5);
                }
            }
            finally
            {
                // Stops the client whether the loop exits by cancellation or by exception.
                client.Stop();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Applies only to cancellation of this endpoint's token; readiness becomes cancelled
            // if it was not yet set.
            ready.TrySetCanceled(token);
        }
        catch (Exception ex)
        {
            var failure = EndpointFailure(endpoint, ex);
            ready.TrySetException(failure);
            if (!token.IsCancellationRequested)
            {
                failed(failure);
            }
        }
        finally
        {
            // AEC pipelines are created on this thread and disposed on it on every exit path.
            foreach (var pipeline in pipelines.Values)
            {
                pipeline.Dispose();
            }
        }
    }
    /// <summary>
    /// Runs only once. It stops the runtime before cancelling, then waits up to 2 seconds for the
    /// workers. If they are still running, stop is disposed later, when they finish, since they may
    /// still read its token.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        audio.Stop();
        stop.Cancel();
        var drain = Task.WhenAll(workers);
        if (drain.Wait(TimeSpan.FromSeconds(2)))
        {
            stop.Dispose();
        }
        else
        {
            diagnostic?.Invoke("Mixer driver is still stopping; native resources remain owned by its canceled worker.");
            drain.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
        }
    }
    /// <summary>
    /// One dequeued unit: copied device bytes with their WASAPI position, QPC time, flags and a due
    /// time in Stopwatch ticks.
    /// </summary>
    private sealed class Packet
    {
        public byte[] Data = null!;
        public long Qpc;
        public long Position;
        public AudioClientBufferFlags Flags;
        public long Due;
    }
}

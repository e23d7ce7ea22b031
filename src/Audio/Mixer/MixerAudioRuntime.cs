/*
 * Sits between mixer capture and the recognizers for one run. Each converted packet gets its
 * slot's recognition gain, then passes through the crosstalk processor of the chosen mode
 * (spectral reduction, one microphone per voice, or one microphone overall) before it is sent to
 * the slot's recognizer. Every packet that goes out updates that slot's level snapshot for the
 * meters. Gain, mute and mode can change while capture runs; Stop ends the run and drops what
 * the processors still hold. All processing is serialized under one lock because each endpoint
 * feeds from its own thread.
 */
using System.Diagnostics;

namespace ZalreLia.Audio.Mixer;

internal readonly record struct MixerCrosstalkDiagnostics(bool Enabled, int PendingSamples, long UncertainWindows, long LatePackets);

internal sealed class MixerAudioRuntime
{
    private readonly object sync = new();
    private readonly MixerConfiguration configuration;
    private readonly Func<IMixerSpeechActivity> activityFactory;
    private readonly double[] gains;
    private readonly MixerLevel[] levels;
    private MixerCrosstalkProcessor? spectral;
    private MixerStrongestMicrophoneProcessor? strongest;
    private volatile bool stopped;

    public MixerAudioRuntime(MixerConfiguration configuration, Func<IMixerSpeechActivity> activityFactory)
    {
        this.configuration = configuration.Clone();
        this.activityFactory = activityFactory;
        gains = [.. this.configuration.Inputs.Select(input => Linear(input.GainDecibels))];
        levels = [.. this.configuration.Inputs.Select(_ => MixerLevel.Silence)];
        CreateProcessor(this.configuration.EffectiveCrosstalkMode);
    }

    /// <summary>True until Stop.</summary>
    public bool Active => !stopped;

    public MixerCrosstalkDiagnostics CrosstalkDiagnostics
    {
        get
        {
            lock (sync)
            {
                return spectral is not null
                    ? new(true, spectral.BufferedSamples, spectral.UncertainWindows, spectral.LatePackets)
                    : strongest is not null
                        ? new(true, strongest.BufferedSamples, strongest.UncertainWindows, strongest.LatePackets)
                        : new(false, 0, 0, 0);
            }
        }
    }

    /// <summary>Configuration slot shown on the given strip position, or -1.</summary>
    public int SlotForUi(int uiSlot)
    {
        for (int slot = 0; slot < configuration.Inputs.Count; slot++)
            if ((configuration.Inputs[slot].UiSlot ?? slot) == uiSlot) return slot;
        return -1;
    }

    /// <summary>Latest level of a slot; silence once stopped or after a second without audio.</summary>
    public MixerLevel Read(int slot)
    {
        if (stopped || slot < 0 || slot >= levels.Length) return MixerLevel.Silence;
        var level = Volatile.Read(ref levels[slot]);
        return Stopwatch.GetElapsedTime(level.Timestamp) > TimeSpan.FromSeconds(1) ? MixerLevel.Silence : level;
    }

    public void Set(int slot, double gainDecibels, bool muted)
    {
        lock (sync)
        {
            if (slot < 0 || slot >= gains.Length) return;
            var input = configuration.Inputs[slot];
            input.GainDecibels = gainDecibels;
            gains[slot] = Linear(gainDecibels);
            if (input.Muted == muted) return;
            input.Muted = muted;
            spectral?.SetMuted(slot, muted);
            strongest?.SetMuted(slot, muted);
        }
    }

    public void SetCrosstalkMode(MixerCrosstalkMode mode)
    {
        lock (sync)
        {
            configuration.CrosstalkMode = mode;
            if (stopped) return;
            DropProcessor();
            CreateProcessor(configuration.EffectiveCrosstalkMode);
        }
    }

    /// <summary>Restarts the crosstalk timelines of slots whose capture broke.</summary>
    public void ResetCrosstalk(IEnumerable<int> slots)
    {
        lock (sync)
        {
            foreach (int slot in slots)
            {
                spectral?.ResetInput(slot);
                strongest?.ResetInput(slot);
            }
        }
    }

    public void Feed(int slot, byte[] pcm, Action<byte[]> send, long qpc100ns)
        => Feed(slot, pcm, send, qpc100ns, null);

    /// <summary>
    /// AEC slots also pass the range of the capture before echo cancellation. A null timestamp
    /// cannot be placed on the crosstalk timeline, so that packet restarts the slot's timeline and
    /// goes out unprocessed.
    /// </summary>
    public void Feed(int slot, byte[] pcm, Action<byte[]> send, long? qpc100ns, MixerAecInputLevel? aec)
    {
        lock (sync)
        {
            if (stopped || slot < 0 || slot >= gains.Length || pcm.Length == 0) return;
            double inputPeak = Peak(pcm);
            var gained = new byte[pcm.Length];
            bool clipped = ApplyGain(pcm, gained, gains[slot]);
            void Publish(byte[] output, double? reduction, double? preSuppressionPeak)
            {
                Volatile.Write(ref levels[slot], new MixerLevel
                {
                    InputPeak = inputPeak,
                    OutputPeak = Peak(output),
                    OutputRms = Rms(output),
                    Clipped = clipped,
                    SuppressionReduction = reduction,
                    PreSuppressionPeak = preSuppressionPeak,
                    PreAecPeak = aec is { } range ? Math.Max(-(double)range.Minimum, range.Maximum) / 32768.0 : null,
                    PostAecPeak = aec is null ? null : inputPeak,
                    Timestamp = Stopwatch.GetTimestamp()
                });
                send(output);
            }
            if (qpc100ns is not long qpc)
            {
                spectral?.ResetInput(slot);
                strongest?.ResetInput(slot);
                Publish(gained, null, null);
            }
            else if (spectral?.Accepts(slot) == true)
            {
                spectral.FeedMeasured(slot, gained, qpc, (output, measurement) => Publish(output, measurement?.Reduction,
                    measurement is { } m ? Math.Max(-(double)m.Minimum, m.Maximum) / 32768.0 : null));
            }
            else if (strongest?.Accepts(slot) == true)
            {
                strongest.Feed(slot, gained, qpc, (output, original) => Publish(output,
                    MixerLevel.SuppressionFromEnergy(Energy(original), Energy(output)), Peak(original)));
            }
            else
            {
                Publish(gained, null, null);
            }
        }
    }

    public void Stop()
    {
        lock (sync)
        {
            stopped = true;
            DropProcessor();
        }
    }

    private void CreateProcessor(MixerCrosstalkMode mode)
    {
        switch (mode)
        {
            case MixerCrosstalkMode.SpectralReduction:
            case MixerCrosstalkMode.SingleMicrophonePriority:
                spectral = new MixerCrosstalkProcessor(configuration, mode == MixerCrosstalkMode.SingleMicrophonePriority);
                break;
            case MixerCrosstalkMode.StrongestMicrophone:
            case MixerCrosstalkMode.ReferenceDelay:
                strongest = new MixerStrongestMicrophoneProcessor(configuration, activityFactory());
                break;
        }
    }

    /// <summary>Publishes what is ready; audio still held is dropped with the processor.</summary>
    private void DropProcessor()
    {
        spectral?.Flush();
        spectral = null;
        var previous = strongest;
        strongest = null;
        if (previous is null) return;
        try { previous.Flush(); }
        finally { previous.Dispose(); }
    }

    private static double Linear(double decibels) => Math.Pow(10, decibels / 20);

    private static bool ApplyGain(byte[] source, byte[] target, double gain)
    {
        bool clipped = false;
        for (int i = 0; i + 1 < source.Length; i += 2)
        {
            int value = (int)Math.Round((short)(source[i] | source[i + 1] << 8) * gain);
            if (value is > short.MaxValue or < short.MinValue) clipped = true;
            short sample = (short)Math.Clamp(value, short.MinValue, short.MaxValue);
            target[i] = (byte)sample;
            target[i + 1] = (byte)(sample >> 8);
        }
        return clipped;
    }

    private static double Peak(byte[] pcm)
    {
        int peak = 0;
        for (int i = 0; i + 1 < pcm.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)(short)(pcm[i] | pcm[i + 1] << 8)));
        return peak / 32768.0;
    }

    private static double Energy(byte[] pcm)
    {
        double sum = 0;
        for (int i = 0; i + 1 < pcm.Length; i += 2) { double v = (short)(pcm[i] | pcm[i + 1] << 8); sum += v * v; }
        return sum;
    }

    private static double Rms(byte[] pcm) => pcm.Length < 2 ? 0 : Math.Sqrt(Energy(pcm) / (pcm.Length / 2)) / 32768.0;
}

/*
 * Removes crosstalk between two or more microphone inputs. Each packet's 16-bit PCM is placed on a
 * shared sample timeline, and overlapping windows of WaitSamples samples are run through the
 * spectral mask and, when microphone priority is on, the dominance gate. FeedMeasured turns the
 * capture timestamp into a sample position, writes the samples into a per-input ring and queues a
 * copy of the packet. Process then advances windowStart by FftStep and overlap-adds each window's
 * output back into the rings. Once a packet's last sample is finalized, Publish rewrites the copy
 * with processed samples and hands it to the packet's callback with a suppression measurement.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreLia.Audio.Mixer
{
    internal sealed class MixerCrosstalkProcessor
    {
        /// <summary>
        /// Ring size per input. Index masks positions with 4095, so a position and that position
        /// plus 4096 share a cell, and the stored position tells which one is present.
        /// </summary>
        private const int Capacity = 4096;
        private const int WaitSamples = 512;
        /// <summary>
        /// Arrival jitter up to this many samples is absorbed by snapping a packet to where the
        /// previous one ended.
        /// </summary>
        private const int TimestampToleranceSamples = 320;
        private readonly int[] slots;
        private readonly Timeline[] timelines;
        private readonly MixerSpectralMask spectral;
        private readonly MixerDominanceGate? priorityGate;
        private readonly int[]? capturedSamples;
        private readonly float[][] input, output;
        private readonly bool[] synchronized;
        /// <summary>
        /// windowStart is the start of the next analysis window, and finalizedUntil is the
        /// exclusive end of samples whose output is complete. long.MinValue means no packet has
        /// arrived since construction or Clear.
        /// </summary>
        private long windowStart = long.MinValue, finalizedUntil = long.MinValue;
        public long UncertainWindows { get; private set; }
        public long LatePackets { get; private set; }
        public int BufferedSamples => timelines.Sum(t => t.Pending.Sum(p => p.Pcm.Length / 2));
        public MixerCrosstalkProcessor(MixerConfiguration config, bool prioritizeMicrophone)
        {
            // Processor channel k works on configuration input slots[k]. Only microphones get a
            // channel; FeedMeasured passes every other slot straight through.
            slots = config.Inputs.Select((x, i) => (x, i)).Where(x => x.x.Kind == MixerInputKind.Microphone).Select(x => x.i).ToArray();
            timelines = slots.Select(i => new Timeline { Muted = config.Inputs[i].Muted }).ToArray();
            var b = slots.Select(i => config.Inputs[i].CrosstalkSensitivityDecibels).ToArray();
            spectral = new(slots.Length, b);
            // capturedSamples exists exactly when the gate does, which Process relies on when it
            // passes capturedSamples! to BeginHop.
            if (prioritizeMicrophone) { priorityGate = new(b); capturedSamples = new int[slots.Length]; }
            input = slots.Select(_ => new float[WaitSamples]).ToArray();
            output = slots.Select(_ => new float[WaitSamples]).ToArray();
            synchronized = new bool[slots.Length];
        }
        /// <summary>
        /// Masking also wraps negative positions: -1 gives 4095 and 4100 gives 4.
        /// </summary>
        private static int Index(long position) => (int)(position & 4095);
        public bool Accepts(int slot) => slots.Length >= 2 && Array.IndexOf(slots, slot) >= 0;
        public void SetMuted(int slot, bool muted)
        {
            var index = Array.IndexOf(slots, slot);
            if (index < 0 || timelines[index].Muted == muted) return;
            // The reset runs before the flag changes, so queued packets are published under the
            // old state.
            ResetInput(slot);
            timelines[index].Muted = muted;
        }
        public void Feed(int slot, byte[] pcm, long qpc100ns, Action<byte[]> send)
            => FeedMeasured(slot, pcm, qpc100ns, (value, _) => send(value));
        public void FeedMeasured(int slot, byte[] pcm, long qpc100ns, Action<byte[], MixerSuppressionMeasurement?> send)
        {
            var index = Array.IndexOf(slots, slot);
            // Non-microphone, lone-microphone and muted inputs go out unchanged with no
            // measurement; empty packets from processed microphones are then dropped without
            // calling send.
            if (index < 0 || slots.Length < 2 || timelines[index].Muted) { send(pcm, null); return; }
            if (pcm.Length == 0) return;
            // Packets with an odd byte count or more than 2048 samples (half the ring) bypass
            // processing once Flush has published what is ready.
            if (pcm.Length % 2 != 0 || pcm.Length / 2 > 2048) { Flush(); send(pcm, null); return; }
            var timeline = timelines[index];
            // Converts 100 ns ticks to a sample position as ticks × SampleRate / 10,000,000,
            // rounded.
            var start = (long)Math.Round(qpc100ns * (MixerConfiguration.SampleRate / 10_000_000d));
            // Example: an expected start of 16000 and a computed start of 16100 becomes 16000,
            // keeping the input contiguous.
            if (timeline.Expected != long.MinValue && Math.Abs(start - timeline.Expected) <= TimestampToleranceSamples) start = timeline.Expected;
            // A packet starting more than 2048 samples before the window is counted late, restarts
            // this input and is sent unchanged.
            if (windowStart != long.MinValue && start < windowStart - 2048) { LatePackets++; ResetInput(slot); send(pcm, null); return; }
            // A jump of more than 2048 samples ahead first processes what it can, then restarts
            // all inputs and the window, dropping any still-queued packets without callbacks. A
            // smaller break in this input's own continuity restarts only this input.
            if (windowStart != long.MinValue && start - windowStart > 2048) { Flush(); Clear(); }
            else if (timeline.Expected != long.MinValue && start != timeline.Expected) ResetInput(slot);
            // Late packets overlap output that is already final, so PublishPacket returns their
            // original samples.
            var late = finalizedUntil != long.MinValue && start < finalizedUntil;
            if (late) LatePackets++;
            // The queued copy is rewritten in place at publication, leaving the caller's array
            // untouched.
            var clone = (byte[])pcm.Clone();
            timeline.Pending.Enqueue(new(start, clone, send, late));
            for (int i = 0; i < pcm.Length / 2; i++)
            {
                long position = start + i; int slot0 = Index(position);
                // Little-endian signed 16-bit sample scaled to [-1, 1).
                timeline.Input[slot0] = (short)(pcm[i * 2] | pcm[i * 2 + 1] << 8) / 32768f;
                timeline.InputPosition[slot0] = position;
            }
            timeline.Latest = start + pcm.Length / 2; timeline.Expected = timeline.Latest;
            // Aligns the first window so the multiple of FftStep at or below start begins its
            // final hop.
            if (windowStart == long.MinValue) windowStart = (long)Math.Floor(start / (double)MixerConfiguration.FftStep) * MixerConfiguration.FftStep - (WaitSamples - MixerConfiguration.FftStep);
            Process(false);
        }
        private void Process(bool flushing)
        {
            long latest = long.MinValue, earliest = long.MaxValue;
            foreach (var t in timelines) if (!t.Muted) { latest = Math.Max(latest, t.Latest); earliest = Math.Min(earliest, t.Latest); }
            // Normally a window runs once some input reaches its end and either every unmuted
            // input does too or the furthest is a whole window beyond. This means one stalled
            // microphone holds output back by at most one extra window. Flushing runs windows
            // until windowStart reaches the furthest input.
            while (windowStart != long.MinValue && (flushing ? windowStart < latest : latest >= windowStart + WaitSamples && (earliest >= windowStart + WaitSamples || latest >= windowStart + WaitSamples + WaitSamples)))
            {
                bool ready = true;
                for (int t = 0; t < timelines.Length; t++)
                {
                    bool all = true; int captured = 0;
                    // Gaps become zeros; captured counts only the first FftStep samples, the hop
                    // this window finalizes.
                    for (int i = 0; i < WaitSamples; i++)
                    {
                        long position = windowStart + i; int n = Index(position);
                        bool has = timelines[t].InputPosition[n] == position;
                        input[t][i] = has ? timelines[t].Input[n] : 0;
                        all &= has;
                        if (capturedSamples is not null && i < MixerConfiguration.FftStep && has) captured++;
                    }
                    if (capturedSamples is not null) capturedSamples[t] = captured;
                    synchronized[t] = all && !flushing;
                    // Muted inputs never make a window count as uncertain.
                    ready &= all || timelines[t].Muted;
                }
                if (!ready) UncertainWindows++;
                spectral.Process(input, output, synchronized);
                priorityGate?.BeginHop(input, capturedSamples!);
                for (int t = 0; t < timelines.Length; t++) for (int i = 0; i < WaitSamples; i++)
                {
                    long position = windowStart + i; int n = Index(position);
                    var timeline = timelines[t];
                    if (timeline.InputPosition[n] == position)
                    {
                        // Overlap-add: the first window touching a position clears the reused
                        // cell, and later overlapping windows add to it.
                        if (timeline.OutputPosition[n] != position) { timeline.OutputPosition[n] = position; timeline.Output[n] = 0; }
                        timeline.Output[n] += output[t][i];
                        // No later window reaches these first FftStep positions, so the gate
                        // scales each finished sum exactly once.
                        if (priorityGate is not null && i < MixerConfiguration.FftStep) timeline.Output[n] = priorityGate.Apply(t, i, timeline.Output[n]);
                    }
                }
                finalizedUntil = windowStart + MixerConfiguration.FftStep;
                windowStart += MixerConfiguration.FftStep;
                Publish();
            }
        }
        private void Publish()
        {
            foreach (var timeline in timelines) while (timeline.Pending.Count > 0)
            {
                // Packets leave in arrival order, and only once every sample lies before
                // finalizedUntil. An unfinished packet holds back later ones from the same input.
                var packet = timeline.Pending.Peek();
                if (packet.Start + packet.Pcm.Length / 2 > finalizedUntil) break;
                PublishPacket(timeline, timeline.Pending.Dequeue());
            }
        }
        private void PublishPacket(Timeline timeline, Packet packet)
        {
            double source = 0, masked = 0; short minimum = 0, maximum = 0;
            for (int i = 0; i < packet.Pcm.Length / 2; i++)
            {
                long position = packet.Start + i; int n = Index(position);
                short original = (short)(packet.Pcm[i * 2] | packet.Pcm[i * 2 + 1] << 8);
                // Output replaces the original only for timely packets, at positions from the
                // restart point up to finalizedUntil whose cell still holds that position. Output
                // is clamped, so 1.0 becomes 32767.
                short value = !packet.Late && position >= timeline.OutputStartsAt && position < finalizedUntil && timeline.OutputPosition[n] == position ? (short)Math.Clamp((int)Math.Round(timeline.Output[n] * 32768.0), short.MinValue, short.MaxValue) : original;
                // Minimum and maximum start at zero, so the range always includes zero.
                source += original * (double)original; masked += value * (double)value;
                minimum = Math.Min(minimum, original); maximum = Math.Max(maximum, original);
                packet.Pcm[i * 2] = (byte)value; packet.Pcm[i * 2 + 1] = (byte)(value >> 8);
            }
            packet.Send(packet.Pcm, new(MixerLevel.SuppressionFromEnergy(source, masked), minimum, maximum));
        }
        public void ResetInput(int slot)
        {
            int index = Array.IndexOf(slots, slot);
            if (index < 0) return;
            // Queued packets go out first, with processed samples only where output was already
            // final.
            var timeline = timelines[index];
            while (timeline.Pending.Count > 0) PublishPacket(timeline, timeline.Pending.Dequeue());
            ResetTimeline(timeline);
            // No processed window has touched positions from here on, so their sums come only from
            // post-reset data.
            if (windowStart != long.MinValue) timeline.OutputStartsAt = windowStart + WaitSamples - MixerConfiguration.FftStep;
            spectral.ResetChannel(index);
            priorityGate?.ResetChannel(index);
        }
        /// <summary>
        /// Drops queued packets without calling their senders and marks every cell empty.
        /// </summary>
        private static void ResetTimeline(Timeline timeline)
        { timeline.Pending.Clear(); timeline.Latest = timeline.Expected = timeline.OutputStartsAt = long.MinValue; Array.Fill(timeline.InputPosition, long.MinValue); Array.Fill(timeline.OutputPosition, long.MinValue); }
        public void Flush() => Process(true);
        public void Clear()
        {
            foreach (var timeline in timelines) ResetTimeline(timeline);
            windowStart = finalizedUntil = long.MinValue; spectral.Reset(); priorityGate?.Reset();
        }
        /// <summary>
        /// Per-microphone rings tagged with each cell's absolute position, packets awaiting
        /// publication, where the last packet ended, and the output restart point.
        /// </summary>
        private sealed class Timeline
        {
            public bool Muted;
            public readonly float[] Input = new float[Capacity], Output = new float[Capacity];
            public readonly long[] InputPosition = new long[Capacity], OutputPosition = new long[Capacity];
            public readonly Queue<Packet> Pending = new();
            public long Latest = long.MinValue, Expected = long.MinValue, OutputStartsAt = long.MinValue;
            public Timeline() { Array.Fill(InputPosition, long.MinValue); Array.Fill(OutputPosition, long.MinValue); }
        }
        private sealed record Packet(long Start, byte[] Pcm, Action<byte[], MixerSuppressionMeasurement?> Send, bool Late);
    }
}

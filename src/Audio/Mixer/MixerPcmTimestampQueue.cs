/*
 * Maps 16-bit PCM byte counts back to capture timestamps. Add queues each block's timestamp and
 * sample count, and Take consumes samples in order and returns the first one's timestamp,
 * advancing 625 units per sample.
 */
using System;
using System.Collections.Generic;

namespace ZalreLia.Audio.Mixer
{
    internal sealed class MixerPcmTimestampQueue
    {
        private readonly Queue<Segment> segments = new();
        private int consumed, samples;

        public void Add(long qpc, int byteCount)
        {
            if (byteCount <= 0) return;
            // Holding more than SampleRate/2 samples discards everything queued first.
            if (samples + byteCount / 2 > MixerConfiguration.SampleRate / 2) Clear();
            segments.Enqueue(new(qpc, byteCount / 2));
            samples += byteCount / 2;
        }

        public long? Take(int byteCount)
        {
            int count = byteCount / 2;
            // Too few samples or a zero request clears the queue and returns null.
            if (count > samples || count == 0) { Clear(); return null; }
            long start = segments.Peek().Qpc + consumed * 625L, expected = start;
            bool continuous = true;
            while (count > 0)
            {
                var front = segments.Peek();
                long origin = front.Qpc + consumed * 625L;
                // A segment starting more than 2500 units (four samples) from where the previous
                // one ended makes the result null. Its samples are still consumed.
                continuous &= Math.Abs(origin - expected) <= 2500L;
                int available = Math.Min(count, front.Samples - consumed);
                consumed += available;
                samples -= available;
                count -= available;
                expected += available * 625L;
                if (consumed == front.Samples) { segments.Dequeue(); consumed = 0; }
            }
            return continuous ? start : null;
        }

        public void Clear() { segments.Clear(); consumed = samples = 0; }
        private sealed record Segment(long Qpc, int Samples);
    }
}

/*
 * Feeds a capture buffer into a BufferedWaveProvider in slices that fit its free space. drain is
 * called after each slice so the consumer can empty the buffer before the next slice is added.
 */
using NAudio.Wave;
using System;
using System.Threading;

namespace ZalreLia.Audio.Processing
{
    internal static class BufferedAudioInput
    {
        public static void WriteSlices(
            BufferedWaveProvider buffer,
            byte[] input,
            int offset,
            int count,
            CancellationToken token,
            Action<int, int> drain)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            // Written as offset > Length - count so that offset plus count cannot overflow.
            if (offset < 0 || count < 0 || offset > input.Length - count)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            int blockAlign = buffer.WaveFormat.BlockAlign;
            if (count % blockAlign != 0)
            {
                throw new ArgumentException(
                    "Capture input must contain complete audio frames.",
                    nameof(count));
            }

            int end = offset + count;
            // Cancellation leaves the rest of input unwritten without raising an error.
            while (offset < end && !token.IsCancellationRequested)
            {
                // Free space is rounded down to whole frames; for example, BufferLength 1000, 2
                // bytes buffered and BlockAlign 4 give 996. If a drain leaves no free space, this
                // throws instead of looping forever.
                int freeBytes =
                    (buffer.BufferLength - buffer.BufferedBytes) / blockAlign * blockAlign;
                if (freeBytes <= 0)
                {
                    throw new InvalidOperationException(
                        "Audio conversion did not drain its input buffer.");
                }

                int written = Math.Min(end - offset, freeBytes);
                buffer.AddSamples(input, offset, written);
                drain(offset, written);
                offset += written;
            }
        }
    }
}

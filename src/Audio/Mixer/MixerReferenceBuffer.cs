/*
 * Keeps the last second of playback PCM in a ring indexed by absolute 16 kHz sample position, and
 * returns the slice aligned with a capture time minus a delay. Each slot records which absolute
 * position it holds, so overwritten or never-written slots read as silence and are counted in
 * MissingSamples.
 */
using System.Buffers;
using System.Threading;

namespace ZalreLia.Audio.Mixer;

internal sealed class MixerReferenceBuffer
{
    private const int Rate = 16_000;
    private readonly object sync = new();
    private readonly short[] samples = new short[Rate];
    private readonly long[] positions = new long[Rate];
    private long missingSamples;
    public long MissingSamples => Interlocked.Read(ref missingSamples);
    public MixerReferenceBuffer() { Array.Fill(positions, long.MinValue); }
    /// <summary>
    /// Converts 100 ns ticks to sample positions: 10,000,000 ticks (one second) × 0.0016 = 16,000
    /// samples.
    /// </summary>
    private static long Position(long qpc100ns) => (long)Math.Round(qpc100ns * 0.0016);
    public void Add(byte[] pcm, long qpc100ns)
    {
        var start = Position(qpc100ns);
        lock (sync)
        {
            for (var i = 0; i < pcm.Length / 2; i++)
            {
                var absolute = start + i;
                // The double modulo keeps negative positions in range, e.g. -1 maps to 15999.
                var index = (int)((absolute % Rate + Rate) % Rate);
                samples[index] = BitConverter.ToInt16(pcm, i * 2);
                positions[index] = absolute;
            }
        }
    }
    public byte[] Read(int byteCount, long captureQpc100ns, int delayMilliseconds)
    {
        var output = new byte[byteCount];
        var origin = Position(captureQpc100ns - delayMilliseconds * 10_000L);
        lock (sync)
        {
            for (var i = 0; i < byteCount / 2; i++)
            {
                var absolute = origin + i;
                var index = (int)((absolute % Rate + Rate) % Rate);
                if (positions[index] != absolute) { missingSamples++; continue; }
                var value = samples[index];
                output[i * 2] = (byte)value; output[i * 2 + 1] = (byte)(value >> 8);
            }
        }
        return output;
    }
    public void Clear() { lock (sync) Array.Fill(positions, long.MinValue); }
}

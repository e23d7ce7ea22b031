/*
 * Holds the newest PCM16 samples up to a fixed window length, for a classifier that always looks
 * at the latest window. Not thread-safe: callers hold their lock.
 */
namespace ZalreLia.Audio.Buffers;

internal sealed class PcmSampleWindow
{
    private readonly short[] samples;
    private int next;
    private int count;

    public PcmSampleWindow(int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        samples = new short[length];
    }

    /// <summary>Appends little-endian PCM16; an odd trailing byte is ignored.</summary>
    public void Append(byte[] pcm16)
    {
        for (int i = 0; i + 1 < pcm16.Length; i += 2)
        {
            samples[next] = (short)(pcm16[i] | pcm16[i + 1] << 8);
            next = (next + 1) % samples.Length;
        }
        count = Math.Min(samples.Length, count + pcm16.Length / 2);
    }

    public void Clear()
    {
        next = 0;
        count = 0;
    }

    /// <summary>
    /// Writes the newest samples, oldest first and scaled to [-1, 1), into waveform, followed by
    /// zeros when fewer samples than its length have arrived.
    /// </summary>
    public void CopyLatestPadded(float[] waveform)
    {
        int available = Math.Min(count, waveform.Length);
        int start = next - available + samples.Length;
        for (int i = 0; i < available; i++)
            waveform[i] = samples[(start + i) % samples.Length] / 32768f;
        Array.Clear(waveform, available, waveform.Length - available);
    }
}

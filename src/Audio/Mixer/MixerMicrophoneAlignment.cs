/*
 * Estimates how far each separately clocked microphone's timeline lags the others, so the
 * strongest-microphone processor compares the same moment on every input: channel position
 * p + Delay(channel) holds common position p. Channels of one shared capture clock need no
 * alignment. Otherwise each channel keeps a 4 kHz level envelope of its last second, and every
 * half second of audio the envelopes are cross-correlated against the first unmuted channel
 * within ±MaximumOffset samples; a clear peak sets that channel's offset. Decisions may start
 * once every channel is calibrated or half a second of audio has arrived. The muted array is the
 * processor's own, so mute changes are seen at once.
 */
namespace ZalreLia.Audio.Mixer;

internal sealed class MixerMicrophoneAlignment
{
    private const int Decimation = 4, Bins = 4000, WindowBins = 2000, EstimateSamples = 8000,
        ReadySamples = 8000, MinimumChange = 32;
    private const double MinimumCorrelation = 0.5;
    private readonly bool shared;
    private readonly bool[] muted;
    private readonly float[][] envelope;
    private readonly long[][] bins;
    private readonly long[] latestBin, observed;
    private readonly int[] offsets, delays;
    private readonly bool[] calibrated;
    private long sinceEstimate;

    public MixerMicrophoneAlignment(int channels, bool[] muted, bool sharedCaptureClock)
    {
        shared = sharedCaptureClock;
        this.muted = muted;
        envelope = [.. Enumerable.Range(0, channels).Select(_ => new float[Bins])];
        bins = [.. Enumerable.Range(0, channels).Select(_ => new long[Bins])];
        latestBin = new long[channels];
        observed = new long[channels];
        offsets = new int[channels];
        delays = new int[channels];
        calibrated = new bool[channels];
        Reset();
    }

    /// <summary>Largest offset searched between two channels, in samples.</summary>
    public int MaximumOffset => shared ? 0 : 1600;

    /// <summary>Extra audio a decision waits for beyond its frame.</summary>
    public int LookaheadSamples => shared ? 0 : 640;

    public long Updates { get; private set; }

    public bool Calibrated => shared || Enumerable.Range(0, calibrated.Length)
        .Where(c => !muted[c] && c != Reference()).All(c => calibrated[c]);

    public bool Ready => Calibrated || observed.Max() >= ReadySamples;

    public int Delay(int channel) => shared ? 0 : delays[channel];

    public void Observe(int channel, long start, byte[] pcm)
    {
        if (shared) return;
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            long bin = (start + i / 2) / Decimation;
            int cell = (int)(((bin % Bins) + Bins) % Bins);
            if (bins[channel][cell] != bin) { bins[channel][cell] = bin; envelope[channel][cell] = 0; }
            envelope[channel][cell] += Math.Abs((int)(short)(pcm[i] | pcm[i + 1] << 8)) / (32768f * Decimation);
            latestBin[channel] = Math.Max(latestBin[channel], bin);
        }
        observed[channel] += pcm.Length / 2;
        sinceEstimate += pcm.Length / 2;
        if (sinceEstimate >= EstimateSamples * envelope.Length)
        {
            sinceEstimate = 0;
            Estimate();
        }
    }

    public void ResetChannel(int channel)
    {
        Array.Fill(bins[channel], long.MinValue);
        latestBin[channel] = long.MinValue;
        observed[channel] = 0;
        calibrated[channel] = false;
    }

    public void Reset()
    {
        for (int channel = 0; channel < envelope.Length; channel++) ResetChannel(channel);
        Array.Clear(offsets);
        Array.Clear(delays);
        sinceEstimate = 0;
    }

    private int Reference() => Array.FindIndex(muted, value => !value);

    private void Estimate()
    {
        int reference = Reference();
        if (reference < 0 || latestBin[reference] == long.MinValue) return;
        int maximumLag = MaximumOffset / Decimation;
        bool changed = false;
        for (int channel = 0; channel < envelope.Length; channel++)
        {
            if (channel == reference || muted[channel] || latestBin[channel] == long.MinValue) continue;
            // The window ends where both channels still have every lag's worth of audio after it.
            long end = Math.Min(latestBin[reference], latestBin[channel]) - maximumLag;
            long first = end - WindowBins;
            if (!Complete(reference, first, end) || !Complete(channel, first - maximumLag, end + maximumLag)) continue;
            double bestCorrelation = 0;
            int bestLag = 0;
            for (int lag = -maximumLag; lag <= maximumLag; lag++)
            {
                double correlation = Correlation(reference, channel, first, lag);
                if (correlation > bestCorrelation) { bestCorrelation = correlation; bestLag = lag; }
            }
            if (bestCorrelation < MinimumCorrelation) continue;
            int offset = bestLag * Decimation;
            if (!calibrated[channel] || Math.Abs(offset - offsets[channel]) >= MinimumChange)
            {
                offsets[channel] = offset;
                changed = true;
            }
            calibrated[channel] = true;
        }
        if (!changed) return;
        int minimum = offsets.Min();
        for (int channel = 0; channel < offsets.Length; channel++) delays[channel] = offsets[channel] - minimum;
        Updates++;
    }

    private bool Complete(int channel, long first, long end)
    {
        for (long bin = first; bin < end; bin++)
            if (bins[channel][(int)(((bin % Bins) + Bins) % Bins)] != bin) return false;
        return true;
    }

    private double Correlation(int reference, int channel, long first, int lag)
    {
        double sumA = 0, sumB = 0, squareA = 0, squareB = 0, product = 0;
        for (long bin = first; bin < first + WindowBins; bin++)
        {
            double a = envelope[reference][(int)(((bin % Bins) + Bins) % Bins)];
            double b = envelope[channel][(int)((((bin + lag) % Bins) + Bins) % Bins)];
            sumA += a; sumB += b; squareA += a * a; squareB += b * b; product += a * b;
        }
        double varianceA = squareA - sumA * sumA / WindowBins, varianceB = squareB - sumB * sumB / WindowBins;
        return varianceA <= 1e-9 || varianceB <= 1e-9 ? 0
            : (product - sumA * sumB / WindowBins) / Math.Sqrt(varianceA * varianceB);
    }
}

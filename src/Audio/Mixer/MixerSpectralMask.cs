/*
 * Suppresses crosstalk between synchronized microphones one 512-sample frame per call. Each call
 * windows and transforms every synchronized input and tracks its level, noise floor and smoothed
 * spectrum. It then masks each target's bins by how far they sit above the loudest other ready
 * input, and DetectDoubleTalk, run between the two passes, softens the mask. Floors, counters,
 * smoothed power and masks persist across calls, so Process must see every hop in order, and Reset
 * or ResetChannel restore the starting state.
 */
using System;

namespace ZalreLia.Audio.Mixer;

internal sealed class MixerSpectralMask
{
    public const int Rate = 16000, Size = 512, Hop = 128;
    private const int WarmupHops = 40, HangoverHops = 25, SecondaryStartHops = 3;
    private const double SecondaryStartRangeDb = 18, MaintenanceRangeDb = 24;
    /// <summary>
    /// Attack is about 0.55 and Release about 0.077 per hop, so tracked values follow a change fast
    /// one way and slowly the other; the power and mask trackers use opposite fast directions.
    /// </summary>
    private static readonly double Attack = 1 - Math.Exp(-0.8);
    private static readonly double Release = 1 - Math.Exp(-0.08);
    private readonly int count;
    private readonly double[][] real, imaginary, power, mask;
    private readonly double[] window = new double[Size], cosine = new double[Size / 2], sine = new double[Size / 2];
    private readonly double[] floor, level, sensitivity;
    private readonly int[] hangover, secondaryCandidates, reversed = new int[Size], synchronizedHops;
    private readonly bool[] ready, audible;
    public bool DoubleTalk { get; private set; }
    public double MaximumReductionDb { get; private set; }

    public MixerSpectralMask(int count, double[] sensitivity)
    {
        // Keep every member and scratch buffer reusable; process() must not allocate.
        this.count = count; this.sensitivity = Array.ConvertAll(sensitivity, MixerConfiguration.ClampSensitivity);
        real = Arrays(count); imaginary = Arrays(count); power = Arrays(count); mask = Arrays(count);
        floor = new double[count]; level = new double[count]; hangover = new int[count];
        secondaryCandidates = new int[count]; synchronizedHops = new int[count];
        ready = new bool[count]; audible = new bool[count];
        // Floors start at -80 dB and masks at unity, so a new channel passes audio unchanged.
        for (int i = 0; i < count; i++) { floor[i] = -80; Array.Fill(mask[i], 1.0); }
        for (int i = 0; i < Size; i++)
        {
            // Square-root periodic Hann, applied before analysis and after synthesis so the
            // product is Hann; four such windows at a quarter-size hop sum to 2, which the 0.5
            // factors in Process cancel.
            window[i] = Math.Sqrt(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / Size));
            int r = 0;
            // Reverses the low 9 bits of i because 512 is 2^9; i = 1 gives 256.
            for (int v = i, bit = 0; bit < 9; bit++, v >>= 1) r = (r << 1) | (v & 1);
            reversed[i] = r;
        }
        for (int i = 0; i < Size / 2; i++)
        {
            double angle = 2 * Math.PI * i / Size;
            cosine[i] = Math.Cos(angle); sine[i] = Math.Sin(angle);
        }
    }

    private static double[][] Arrays(int n)
    {
        var result = new double[n][];
        for (int i = 0; i < n; i++) result[i] = new double[Size];
        return result;
    }

    public void Reset()
    {
        DoubleTalk = false; MaximumReductionDb = 0;
        for (int i = 0; i < count; i++) ResetChannel(i);
    }

    public void ResetChannel(int channel)
    {
        floor[channel] = -80; hangover[channel] = secondaryCandidates[channel] = synchronizedHops[channel] = 0;
        Array.Clear(power[channel]); Array.Fill(mask[channel], 1.0);
    }

    /// <summary>
    /// Each frame holds Size samples per channel, and the level reads only the last Hop of them. A
    /// channel counts as ready only after WarmupHops consecutive synchronized calls.
    /// </summary>
    public void Process(float[][] input, float[][] output, ReadOnlySpan<bool> synchronized)
    {
        int ready = 0, strongest = -1; double strongestLevel = double.NegativeInfinity;
        for (int mic = 0; mic < count; mic++)
        {
            this.ready[mic] = audible[mic] = false;
            if (!synchronized[mic])
            {
                // Only a channel that had begun warming up is reset, so a channel that stays
                // unsynchronized is not cleared every hop.
                if (synchronizedHops[mic] > 0) ResetChannel(mic);
                continue;
            }
            if (synchronizedHops[mic] < WarmupHops) synchronizedHops[mic]++;
            this.ready[mic] = synchronizedHops[mic] == WarmupHops;
            if (this.ready[mic]) ready++;
            double sum = 0;
            for (int i = Hop * 3; i < Size; i++) sum += input[mic][i] * input[mic][i];
            // Mean power of the newest hop in dB, bounded at -160 dB so silence never takes the
            // log of zero.
            level[mic] = 10 * Math.Log10(Math.Max(1e-16, sum / Hop));
            // The floor follows only levels under floor + 12: at 2% of the gap per hop below floor
            // + 3, at 0.05% between 3 and 12 dB, so speech barely lifts it. Floor -80 and level
            // -70 moves it by 0.005 dB.
            if (level[mic] < floor[mic] + 12) floor[mic] += (level[mic] < floor[mic] + 3 ? 0.02 : 0.0005) * (level[mic] - floor[mic]);
            audible[mic] = this.ready[mic] && level[mic] >= Math.Max(-65, floor[mic] + 6);
            if (audible[mic] && level[mic] - sensitivity[mic] > strongestLevel) { strongest = mic; strongestLevel = level[mic] - sensitivity[mic]; }
            for (int i = 0; i < Size; i++) { real[mic][i] = input[mic][i] * window[i]; imaginary[mic][i] = 0; }
            Transform(real[mic], imaginary[mic], false);
            for (int i = 0; i < Size; i++)
            {
                double value = real[mic][i] * real[mic][i] + imaginary[mic][i] * imaginary[mic][i];
                power[mic][i] += (value > power[mic][i] ? Attack : Release) * (value - power[mic][i]);
            }
        }
        DoubleTalk = DetectDoubleTalk(input, strongest, strongestLevel);
        // Mask floor is -6 dB (gain about 0.50) normally and -3 dB (about 0.71) during double
        // talk.
        double depth = DoubleTalk ? 3 : 6, floorGain = Math.Pow(10, -depth / 20), maximum = 0;
        for (int target = 0; target < count; target++)
        {
            bool dynamic = audible[target] && ready >= 2;
            if (!synchronized[target])
            {
                // Unsynchronized channels skip the transform but get the same window-squared times
                // 0.5 scaling, so overlap-added output keeps unity gain.
                for (int i = 0; i < Size; i++) output[target][i] = (float)(input[target][i] * window[i] * window[i] * 0.5);
                continue;
            }
            for (int bin = 0; bin <= Size / 2; bin++)
            {
                double gain = 1;
                if (dynamic)
                {
                    double ratio = 10 * Math.Log10(power[target][bin] + 1e-20) - sensitivity[target], interferer = -200;
                    for (int other = 0; other < count; other++)
                        if (other != target && this.ready[other]) interferer = Math.Max(interferer, 10 * Math.Log10(power[other][bin] + 1e-20) - sensitivity[other]);
                    double differenceDb = ratio - interferer;
                    double center = DoubleTalk ? -0.5 : 3, width = DoubleTalk ? 1.5 : 3;
                    // Sigmoid of the dB lead over the loudest ready interferer, centered at 3 dB
                    // with width 3: a 3 dB lead gives ideal 0.5 and gain about 0.75. In double
                    // talk it centers at -0.5 dB and narrows. The clamp bounds the exponent.
                    double ideal = 1 / (1 + Math.Exp(-Math.Clamp((differenceDb - center) / width, -20, 20)));
                    gain = floorGain + (1 - floorGain) * ideal;
                }
                if (!dynamic) mask[target][bin] = 1;
                else
                {
                    // Lifting the stored mask to the current floor first means entering double
                    // talk removes deeper cuts at once instead of through the slow release.
                    mask[target][bin] = Math.Max(floorGain, mask[target][bin]);
                    double smooth = gain < mask[target][bin] ? Attack : Release;
                    mask[target][bin] += smooth * (gain - mask[target][bin]);
                }
            }
            for (int bin = 0; bin < Size; bin++)
            {
                // Bins above Size / 2 reuse their mirror bin's gain, so conjugate pairs scale
                // alike and the inverse stays real; each gain averages three neighbouring mask
                // bins, repeating bins 0 and 256 at the edges.
                int respectiveBin = bin <= Size / 2 ? bin : Size - bin;
                double value = (mask[target][Math.Max(0, respectiveBin - 1)] + mask[target][respectiveBin] + mask[target][Math.Min(Size / 2, respectiveBin + 1)]) / 3;
                maximum = Math.Max(maximum, -20 * Math.Log10(value));
                real[target][bin] *= value; imaginary[target][bin] *= value;
            }
            Transform(real[target], imaginary[target], true);
            for (int i = 0; i < Size; i++) output[target][i] = (float)(real[target][i] * window[i] * 0.5);
        }
        MaximumReductionDb = maximum;
    }

    /// <summary>
    /// The protected channel always gets full hangover. When the strongest channel has none yet,
    /// protection stays on the loudest audible channel still in hangover, so a brief peak elsewhere
    /// does not move it. Another channel enters hangover after SecondaryStartHops consecutive hops
    /// within 18 dB of the strongest, keeps it while within 24 dB, and otherwise counts down;
    /// double talk holds while any such channel is in hangover.
    /// </summary>
    private bool DetectDoubleTalk(float[][] input, int strongest, double strongestLevel)
    {
        int protectedMic = strongest;
        if (strongest >= 0 && hangover[strongest] == 0)
        {
            double protectedLevel = double.NegativeInfinity;
            for (int mic = 0; mic < count; mic++)
            {
                double levelDb = level[mic] - sensitivity[mic];
                if (audible[mic] && hangover[mic] > 0 && levelDb > protectedLevel) { protectedMic = mic; protectedLevel = levelDb; }
            }
        }
        bool any = false;
        for (int mic = 0; mic < count; mic++)
        {
            double micLevel = level[mic] - sensitivity[mic];
            double gap = strongestLevel - micLevel;
            if (mic == protectedMic)
            {
                hangover[mic] = HangoverHops; secondaryCandidates[mic] = 0; continue;
            }

            // A channel whose frame correlates at 0.98 or more with the protected channel's is
            // excluded, so near-identical pickup never counts as a second talker.
            bool related = protectedMic >= 0 && ready[mic] && (audible[mic] || hangover[mic] > 0) && Correlation(input[mic], input[protectedMic]) < 0.98;
            bool maintain = (audible[mic] && gap <= MaintenanceRangeDb) && related;
            if (hangover[mic] > 0)
            {
                hangover[mic] = maintain ? HangoverHops : hangover[mic] - 1; secondaryCandidates[mic] = 0;
            }
            else if (maintain && gap <= SecondaryStartRangeDb)
            {
                if (++secondaryCandidates[mic] >= SecondaryStartHops) hangover[mic] = HangoverHops;
            }
            else secondaryCandidates[mic] = 0;
            any |= hangover[mic] > 0 && related;
        }
        return strongest >= 0 && any;
    }

    /// <summary>
    /// Peak normalized cross-correlation magnitude over lags -48 to 48, stepping samples and lags
    /// by 4; the range 48..463 keeps i + lag inside the frame. The absolute value counts inverted
    /// polarity, and a near-silent frame yields 0.
    /// </summary>
    private static double Correlation(float[] a, float[] b)
    {
        double best = 0;
        for (int lag = -48; lag <= 48; lag += 4)
        {
            double aa = 0, bb = 0, cross = 0;
            for (int i = 48; i < Size - 48; i += 4)
            {
                double left = a[i], right = b[i + lag];
                aa += left * left; bb += right * right; cross += left * right;
            }
            if (aa > 1e-12 && bb > 1e-12) best = Math.Max(best, Math.Abs(cross) / Math.Sqrt(aa * bb));
        }
        return best;
    }

    /// <summary>
    /// In-place iterative radix-2 FFT: bit-reversal permutation, then butterflies of doubling
    /// length. Forward uses negative sine twiddles and inverse positive ones with a 1/Size scale,
    /// so forward then inverse returns the input.
    /// </summary>
    private void Transform(double[] r, double[] im, bool inverse)
    {
        for (int i = 0; i < Size; i++) if (reversed[i] > i)
        {
            (r[i], r[reversed[i]]) = (r[reversed[i]], r[i]);
            (im[i], im[reversed[i]]) = (im[reversed[i]], im[i]);
        }
        for (int length = 2; length <= Size; length <<= 1)
        {
            int half = length / 2, step = Size / length;
            for (int start = 0; start < Size; start += length)
                for (int j = 0; j < half; j++)
                {
                    int a = start + j, b = a + half, table = j * step;
                    double c = cosine[table], s = inverse ? sine[table] : -sine[table];
                    double rr = r[b] * c - im[b] * s, ii = r[b] * s + im[b] * c;
                    r[b] = r[a] - rr; im[b] = im[a] - ii; r[a] += rr; im[a] += ii;
                }
        }
        if (inverse) for (int i = 0; i < Size; i++) { r[i] /= Size; im[i] /= Size; }
    }
}

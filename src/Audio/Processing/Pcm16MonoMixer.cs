/*
 * Combines one microphone frame and one system frame of little-endian 16-bit mono samples into a
 * destination buffer. It reports how many samples had to be clamped and the largest magnitude seen
 * before clamping. MixInto averages the two sources, while MixIntoWeighted scales each source by
 * its gain and adds them without halving. Both read two bytes per sample at steps of
 * bytesPerSample, so every frame must hold at least frameBytes bytes. Both return an empty result
 * when destination is null.
 */
using System;

namespace ZalreLia.Audio.Processing;

/// <summary>
/// Holds the result of one mix. MaximumUnclampedMagnitude is an int, so it can exceed 32767.
/// </summary>
internal readonly struct Pcm16MonoMixResult
{
    public Pcm16MonoMixResult(int clippedSampleCount, int maximumUnclampedMagnitude)
    {
        ClippedSampleCount = clippedSampleCount;
        MaximumUnclampedMagnitude = maximumUnclampedMagnitude;
    }

    public int ClippedSampleCount { get; }

    public int MaximumUnclampedMagnitude { get; }
}

/// <summary>Mixes microphone and system PCM16 mono frames into one destination frame.</summary>
internal static class Pcm16MonoMixer
{
    public static Pcm16MonoMixResult MixInto(
        byte[]? micFrame,
        byte[]? systemFrame,
        byte[]? destination,
        int frameBytes,
        int bytesPerSample)
    {
        if (destination == null)
        {
            return default;
        }

        // When one source is missing the other is copied unchanged, and when both are missing the
        // frame becomes silence. These paths report no clipping and no magnitude.
        if (micFrame == null)
        {
            if (systemFrame == null)
            {
                Array.Clear(destination, 0, frameBytes);
            }
            else
            {
                Buffer.BlockCopy(systemFrame, 0, destination, 0, frameBytes);
            }

            return default;
        }

        if (systemFrame == null)
        {
            Buffer.BlockCopy(micFrame, 0, destination, 0, frameBytes);
            return default;
        }

        var clippedSamples = 0;
        var maximumMagnitude = 0;
        for (var offset = 0; offset < frameBytes; offset += bytesPerSample)
        {
            var micSample = (short)(micFrame[offset] | (micFrame[offset + 1] << 8));
            int systemSample = (short)(systemFrame[offset] | (systemFrame[offset + 1] << 8));
            var sum = micSample + systemSample;
            // Magnitude is taken from the sum before halving, so two full-scale samples report
            // 65534 or 65536.
            maximumMagnitude = Math.Max(maximumMagnitude, Math.Abs(sum));

            // Halving two shorts always stays within short range: 30000 + 30000 gives 30000, and
            // -32768 + -32768 gives -32768. Division truncates toward zero, so a sum of -3 becomes
            // -1.
            var mixed = sum / 2;
            if (mixed > short.MaxValue)
            {
                mixed = short.MaxValue;
                clippedSamples++;
            }
            else if (mixed < short.MinValue)
            {
                mixed = short.MinValue;
                clippedSamples++;
            }

            var output = (short)mixed;
            destination[offset] = (byte)(output & 0xff);
            destination[offset + 1] = (byte)((output >> 8) & 0xff);
        }

        return new Pcm16MonoMixResult(clippedSamples, maximumMagnitude);
    }

    public static Pcm16MonoMixResult MixIntoWeighted(
        byte[]? micFrame,
        byte[]? systemFrame,
        byte[]? destination,
        int frameBytes,
        int bytesPerSample,
        double micGain,
        double systemGain)
    {
        if (destination == null)
        {
            return default;
        }

        // Here a missing source contributes zero samples instead of the other being copied, so the
        // remaining source is still scaled by its gain.
        if (micFrame == null && systemFrame == null)
        {
            Array.Clear(destination, 0, frameBytes);
            return default;
        }

        var clippedSamples = 0;
        var maximumMagnitude = 0;
        // With both gains at 1, the floating-point path is skipped and the integers are added
        // directly.
        var unityGain = micGain == 1.0 && systemGain == 1.0;
        for (var offset = 0; offset < frameBytes; offset += bytesPerSample)
        {
            int micSample = micFrame != null
                ? (short)(micFrame[offset] | (micFrame[offset + 1] << 8))
                : 0;
            int systemSample = systemFrame != null
                ? (short)(systemFrame[offset] | (systemFrame[offset + 1] << 8))
                : 0;

            // There is no halving here, so 30000 + 10000 gives 40000, which is clamped to 32767
            // and counted as clipped. With gains applied, Math.Round rounds halves to even, so 2.5
            // becomes 2. For example, a mic sample of 1000 at gain 0.5 plus a system sample of
            // 2000 at gain 1.0 gives 2500.
            var mixed = unityGain
                ? micSample + systemSample
                : (int)Math.Round(micSample * micGain + systemSample * systemGain);
            maximumMagnitude = Math.Max(maximumMagnitude, Math.Abs(mixed));

            if (mixed > short.MaxValue)
            {
                mixed = short.MaxValue;
                clippedSamples++;
            }
            else if (mixed < short.MinValue)
            {
                mixed = short.MinValue;
                clippedSamples++;
            }

            var output = (short)mixed;
            destination[offset] = (byte)(output & 0xff);
            destination[offset + 1] = (byte)((output >> 8) & 0xff);
        }

        return new Pcm16MonoMixResult(clippedSamples, maximumMagnitude);
    }
}

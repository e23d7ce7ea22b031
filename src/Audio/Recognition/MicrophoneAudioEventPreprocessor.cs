/*
 * Normalizes one buffer of 16-bit little-endian PCM for the sound-event model. It measures RMS and
 * peak, boosts quiet but non-silent input toward TargetRmsDbfs, then lowers the gain so the
 * loudest sample stays under PeakCeiling, writing the result into a separate destination.
 */
using System;

namespace ZalreLia.Audio.Recognition;

internal static class MicrophoneAudioEventPreprocessor
{
    private const double TargetRmsDbfs = -12d;
    private const double MinimumBoostRmsDbfs = -65d;
    private const double MaximumGain = 16d;

    // 0.98 * 32767.
    private const double PeakCeiling = 32111.66d;

    public static void ProcessInto(byte[]? source, byte[] destination, int count)
    {
        if (destination == null) return;

        // Only whole samples within both buffers are processed. Bytes past them in destination are
        // zeroed, and when nothing can be processed the whole destination is cleared.
        count = Math.Min(count, Math.Min(source?.Length ?? 0, destination.Length));
        count -= count % 2;
        if (count <= 0)
        {
            Array.Clear(destination, 0, destination.Length);
            return;
        }

        var sampleCount = count / 2;
        double tickSquareSum = 0d;
        var peak = 0;
        for (var index = 0; index < count; index += 2)
        {
            var sample = (short)(source![index] | (source[index + 1] << 8));
            tickSquareSum += sample * (double)sample;
            peak = Math.Max(peak, Math.Abs((int)sample));
        }

        var rms = Math.Sqrt(tickSquareSum / sampleCount);
        var measuredRmsDbfs = rms > 0 ? 20d * Math.Log10(rms / short.MaxValue) : double.NegativeInfinity;
        var gain = 1d;

        // Example: RMS at -30 dBFS needs a gain of about 7.94 to reach -12 dBFS. Input below -65
        // dBFS gets no boost, and MaximumGain caps any boost at 16.
        if (measuredRmsDbfs >= MinimumBoostRmsDbfs && measuredRmsDbfs < TargetRmsDbfs)
        {
            var targetRms = short.MaxValue * Math.Pow(10d, TargetRmsDbfs / 20d);
            gain = Math.Min(MaximumGain, targetRms / rms);
        }

        // This limit applies to unboosted audio as well: a full-scale peak of 32767 gives a gain
        // of 0.98.
        if (peak > 0) gain = Math.Min(gain, PeakCeiling / peak);

        for (var index = 0; index < count; index += 2)
        {
            var sample = (short)(source![index] | (source[index + 1] << 8));
            var processed = (int)Math.Round(sample * gain);
            processed = Math.Max(short.MinValue, Math.Min(short.MaxValue, processed));
            destination[index] = (byte)(processed & 0xff);
            destination[index + 1] = (byte)((processed >> 8) & 0xff);
        }

        if (count < destination.Length) Array.Clear(destination, count, destination.Length - count);
    }
}

/*
 * Applies a software gain to 16-bit microphone samples, either in place or into a new byte array,
 * after capping the gain so that no sample in the block is pushed past the short range. The
 * requested gain is first limited by the microphone gain policy. Any gain above 1 is then further
 * reduced to what the block's largest positive and negative samples allow.
 */
using System;

namespace ZalreLia.Audio.Processing;

using ZalreLia.Audio.Settings;

/// <summary>
/// 对话筒 PCM16 施加数字增益，并按峰值限制增益以避免限幅。
/// </summary>
internal static class Pcm16AutoGain {
  /// <summary>将 short 波形应用指定增益。</summary>
  public static byte[] ApplyToBytes(short[] samples, double gain, int bytesPerSample) =>
      ApplyToBytes(samples.AsSpan(), gain, bytesPerSample);

  /// <summary>
  /// Reinterprets the first count bytes as shorts, so an odd trailing byte is left out.
  /// </summary>
  public static byte[] ApplyToBytes(byte[] pcm16, int count, double gain) =>
      ApplyToBytes(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(
          pcm16.AsSpan(0, count)), gain, 2);

  /// <summary>
  /// Scales the first count bytes in place and returns the number of bytes covered by whole
  /// samples.
  /// </summary>
  public static int ApplyInPlace(byte[] pcm16, int count, double gain) {
    var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(pcm16.AsSpan(0, count));
    var appliedGain = GetSafeGain(samples, gain);
    // A gain of zero silences the block, and a gain of exactly 1 leaves it untouched.
    if (appliedGain == 0) {
      samples.Clear();
    } else if (appliedGain != 1.0) {
      for (var i = 0; i < samples.Length; i++) {
        samples[i] = (short)(samples[i] * appliedGain);
      }
    }

    return samples.Length * sizeof(short);
  }

  private static byte[] ApplyToBytes(ReadOnlySpan<short> samples, double gain, int bytesPerSample) {
    var safeGain = GetSafeGain(samples, gain);
    var result = new byte[samples.Length * bytesPerSample];
    for (var index = 0; index < samples.Length; index++) {
      var adjusted = (short)(samples[index] * safeGain);
      var offset = index * bytesPerSample;
      result[offset] = (byte)(adjusted & 0xff);
      result[offset + 1] = (byte)((adjusted >> 8) & 0xff);
    }

    return result;
  }

  /// <summary>
  /// Example: a requested gain of 4 with a peak of +16000 and a trough of -20000 gives min(4,
  /// 32767/16000 ≈ 2.05, 32768/20000 ≈ 1.64) = 1.64. Gains at or below 1 cannot clip and are
  /// returned directly. An empty block keeps the clamped gain.
  /// </summary>
  private static double GetSafeGain(ReadOnlySpan<short> samples, double gain) {
    var requestedGain = MicrophoneSoftwareGainPolicy.Clamp(gain);
    if (requestedGain <= 1.0) {
      return requestedGain;
    }

    short minimum = 0;
    short maximum = 0;
    var safeGain = requestedGain;
    foreach (var sample in samples) {
      minimum = Math.Min(minimum, sample);
      maximum = Math.Max(maximum, sample);
    }

    if (maximum > 0) {
      safeGain = Math.Min(safeGain, 32767.0 / maximum);
    }

    if (minimum < 0) {
      safeGain = Math.Min(safeGain, -32768.0 / minimum);
    }

    return safeGain;
  }
}

/*
 * Reports the peak absolute sample of a little-endian PCM16 buffer as dBFS, reading only the whole
 * samples that lie inside both count and the array.
 */
using System;

namespace ZalreLia.Audio.Processing;

/// <summary>Measures PCM16 input amplitude without copying or changing PCM data.</summary>
internal static class Pcm16InputLevel {
  internal static double MeasureDbfs(byte[]? buffer, int count) {
    if (buffer == null || count < sizeof(short)) {
      return double.NegativeInfinity;
    }

    var byteCount = Math.Min(count, buffer.Length) - (Math.Min(count, buffer.Length) % sizeof(short));
    var peak = 0;
    for (var offset = 0; offset < byteCount; offset += sizeof(short)) {
      var sample = (short)(buffer[offset] | (buffer[offset + 1] << 8));
      peak = Math.Max(peak, Math.Abs((int)sample));
    }

    // A peak of 16384 gives about -6.02 dBFS and -32768 gives 0 dBFS; silence or no samples gives
    // negative infinity.
    return peak is 0 ? double.NegativeInfinity : 20.0 * Math.Log10(peak / 32768.0);
  }
}

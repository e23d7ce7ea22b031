/*
 * Wraps a 16-bit PCM source with two or more channels and produces 16-bit mono at the same sample
 * rate by averaging the channel samples of each frame. Each Read asks the source for exactly as
 * many whole frames as the caller has room for mono samples. It decodes every little-endian
 * sample, averages each frame and writes one sample back. The source buffer is kept between calls
 * and only ever grows.
 */
using System;
using NAudio.Wave;

namespace ZalreLia.Audio.Processing;

/// <summary>
/// Converts a 16 bit multi channel source to mono by averaging every frame.
/// </summary>
internal sealed class MultiChannelToMonoProvider16 : IWaveProvider {
  // We only convert whole frames, so samples are never averaged across two different frames.
  private readonly IWaveProvider sourceProvider;
  private readonly int sourceChannels;
  private readonly int sourceFrameBytes;
  /// <summary>
  /// Reused across reads; it grows to the largest request seen and never shrinks.
  /// </summary>
  private byte[] sourceBuffer = [];

  /// <summary>
  /// Rejects anything but 16-bit PCM with more than one channel, because Read decodes two-byte
  /// samples and a mono source would need no conversion.
  /// </summary>
  public MultiChannelToMonoProvider16(IWaveProvider sourceProvider) {
    this.sourceProvider = sourceProvider ?? throw new ArgumentNullException(nameof(sourceProvider));
    var sourceFormat = sourceProvider.WaveFormat;
    if (sourceFormat.Encoding != WaveFormatEncoding.Pcm || sourceFormat.BitsPerSample != 16) {
      throw new ArgumentException("Source must be 16 bit PCM", nameof(sourceProvider));
    }

    if (sourceFormat.Channels <= 1) {
      throw new ArgumentException("Source must have multiple channels", nameof(sourceProvider));
    }

    sourceChannels = sourceFormat.Channels;
    sourceFrameBytes = sourceFormat.BlockAlign;
    WaveFormat = new WaveFormat(sourceFormat.SampleRate, 16, 1);
  }

  public WaveFormat WaveFormat { get; }

  // Keep averaging against the original frame boundaries.
  public int Read(byte[] buffer, int offset, int count) {
    var monoByteCount = count - (count % 2);
    if (monoByteCount <= 0) {
      return 0;
    }

    // Each output sample costs one source frame. For example, a request for 7 bytes keeps 6 bytes,
    // which is 3 mono samples; for stereo with BlockAlign 4 that means 12 source bytes.
    var sourceByteCount = (monoByteCount / 2) * sourceFrameBytes;
    EnsureSourceBuffer(sourceByteCount);

    var sourceBytesRead = sourceProvider.Read(sourceBuffer, 0, sourceByteCount);
    // Only complete frames are converted. A source that returns 0 bytes gives 0 frames, so Read
    // also returns 0.
    var frameCount = sourceBytesRead / sourceFrameBytes;
    for (var frameIndex = 0; frameIndex < frameCount; frameIndex++) {
      var sourceFrameOffset = frameIndex * sourceFrameBytes;
      var mixedSample = 0;
      for (var channelIndex = 0; channelIndex < sourceChannels; channelIndex++) {
        var sourceOffset = sourceFrameOffset + (channelIndex * 2);
        var sample = (short)(sourceBuffer[sourceOffset] | (sourceBuffer[sourceOffset + 1] << 8));
        mixedSample += sample;
      }

      // Integer division truncates toward zero, so stereo samples 3 and 4 give 3, and -3 and -4
      // give -3. The average of shorts always fits back into a short.
      var monoSample = (short)(mixedSample / sourceChannels);
      var destinationOffset = offset + (frameIndex * 2);
      buffer[destinationOffset] = (byte)(monoSample & 0xff);
      buffer[destinationOffset + 1] = (byte)((monoSample >> 8) & 0xff);
    }

    return frameCount * 2;
  }

  private void EnsureSourceBuffer(int requiredBytes) {
    if (sourceBuffer.Length >= requiredBytes) {
      return;
    }

    sourceBuffer = new byte[requiredBytes];
  }
}

/*
 * Checks two conversions on synthetic buffers: a 64-bit float capture run through the pipeline
 * into 16-bit PCM, and 16-bit extensible-format audio read back as float samples.
 */
using NAudio.Wave;
using ZalreLia.Audio.Processing;
using Xunit;

namespace FenveRix.Tests.Audio;

public class AudioProcessingTests
{
    [Fact]
    public void SixtyFourBitFloatCaptureIsNarrowedTo16BitPcm()
    {
        // Mono audio at 16 kHz with 8-byte samples; the 160 samples below are 10 ms of audio, each
        // set to 0.5.
        var input = WaveFormat.CreateCustomFormat(WaveFormatEncoding.IeeeFloat, 16000, 1, 16000 * 8, 8, 64);
        var raw = new byte[160 * 8];
        for (int i = 0; i < 160; i++) BitConverter.GetBytes(0.5).CopyTo(raw, i * 8);
        var provider = AudioPipelineBuilder.Build(new RawSourceWaveStream(new MemoryStream(raw), input),
            input, new WaveFormat(16000, 16, 1), 60, AudioResamplerBackend.MediaFoundation, out float multiplier);
        var pcm = new byte[320];
        Assert.Equal(320, provider.Read(pcm, 0, pcm.Length));
        // 0.5 of full scale is 16383 or 16384 depending on how the pipeline rounds, so both are
        // accepted.
        Assert.InRange(BitConverter.ToInt16(pcm, 318), 16383, 16384);
        Assert.Equal(0.25f, multiplier);
    }

    [Fact]
    public void Extensible16BitUploadAudioIsReadAsFloatSamples()
    {
        var raw = new byte[320];
        for (int i = 0; i < 160; i++) BitConverter.GetBytes((short)16384).CopyTo(raw, i * 2);
        var samples = AudioConverter.CreateSampleProviderFromRaw(raw, new WaveFormatExtensible(16000, 16, 1));
        var buffer = new float[160];
        Assert.Equal(160, samples.Read(buffer, 0, buffer.Length));
        // 16384 / 32768 = 0.5.
        Assert.Equal(0.5f, buffer[159]);
    }
}

/*
 * Builds NAudio provider chains that turn captured audio into 16-bit PCM at the requested rate and
 * channel count. Through the out multiplier, each chain also reports how many output bytes each
 * input byte becomes. Build sends 32-bit float input, and integer PCM of other widths after
 * widening it to float, through BuildFloatPipeline; all other input gets a 16-bit mixdown and a
 * Media Foundation resampler. BuildGoogleCompatibilityPipeline is a separate chain that resamples
 * first. Each stage multiplies a running input-to-output byte ratio, which is inverted at the end
 * so callers can size reads or buffers from it.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;

namespace ZalreLia.Audio.Processing
{
    internal static class AudioPipelineBuilder
    {
        /// <summary>
        /// Picks the conversion path from input.Encoding and BitsPerSample. Only input that is not
        /// 32-bit float and not integer PCM of another width reaches the code after the two early
        /// returns. Throws NotSupportedException when the output has more than one channel and that
        /// count differs from the input's.
        /// </summary>
        public static IWaveProvider Build(
            IWaveProvider provider,
            WaveFormat input,
            WaveFormat output,
            int resamplerQuality,
            AudioResamplerBackend resamplerBackend,
            out float multiplier)
        {
            multiplier = 1.0f;

            if (input.Encoding == WaveFormatEncoding.Pcm
                && input.BitsPerSample != 16)
            {
                var sampleProvider = new SampleToWaveProvider(provider.ToSampleProvider());
                var pipeline = BuildFloatPipeline(
                    sampleProvider,
                    sampleProvider.WaveFormat,
                    output,
                    resamplerQuality,
                    resamplerBackend,
                    out multiplier);
                // The ratio from BuildFloatPipeline is measured against the widened float stream,
                // so it is replaced with the direct byte-rate ratio of the original format. For
                // example, 24-bit stereo at 48 kHz (288000 B/s) to 16-bit mono at 16 kHz (32000
                // B/s) gives about 0.111.
                multiplier =
                    (float)output.AverageBytesPerSecond / input.AverageBytesPerSecond;
                return pipeline;
            }

            if (input.Encoding == WaveFormatEncoding.IeeeFloat
                && input.BitsPerSample == 32)
            {
                return BuildFloatPipeline(
                    provider,
                    input,
                    output,
                    resamplerQuality,
                    resamplerBackend,
                    out multiplier);
            }

            if (input.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                // Float input of another width is narrowed to 16 bits first, which divides the byte
                // count by BitsPerSample / 16. input is rewritten so the channel and rate checks
                // below see the narrowed format.
                provider = new SampleToWaveProvider16(provider.ToSampleProvider());
                multiplier *= (float)input.BitsPerSample / 16;
                input = new WaveFormat(input.SampleRate, 16, input.Channels);
            }

            // Mono to mono skips channel handling entirely, and equal multi-channel counts pass
            // through unchanged.
            if (input.Channels != 1 || output.Channels != 1)
            {
                if (input.Channels == 2 && output.Channels == 1)
                {
                    // ConvertStereoToMono hands back, through input, a 16-bit mono format at the
                    // source rate. That way the rate comparison below still compares the original
                    // sample rates.
                    provider = ConvertStereoToMono(
                        provider,
                        input,
                        output,
                        ref multiplier,
                        out input);
                }
                else if (output.Channels == 1)
                {
                    provider = ConvertMultiChannelToMono(
                        provider,
                        input,
                        output,
                        ref multiplier,
                        out input);
                }
                else if (input.Channels != output.Channels)
                {
                    throw new NotSupportedException(
                        $"Unsupported channel conversion: {input.Channels}ch to {output.Channels}ch.");
                }
            }

            if (input.SampleRate != output.SampleRate)
            {
                // Resamples to the output rate and channel count as 16-bit output, so only the
                // rate ratio is added to the multiplier; for example, 48000 to 16000 multiplies it
                // by 3.
                provider = new MediaFoundationResampler(
                    provider,
                    new WaveFormat(output.SampleRate, 16, output.Channels))
                {
                    ResamplerQuality = resamplerQuality
                };
                multiplier *= (float)input.SampleRate / output.SampleRate;
            }

            // Inverts the accumulated input-per-output ratio. For example, 16-bit stereo at 48 kHz
            // to mono at 16 kHz accumulates 2 × 3 = 6 and returns 1/6.
            multiplier = 1 / multiplier;
            return provider;
        }

        /// <summary>
        /// Works in float samples end to end and narrows to 16-bit only as the last stage, so
        /// mixing and resampling happen before any rounding to integers. The final narrowing counts
        /// as a factor of 2. For example, 32-bit float stereo at 48 kHz to mono at 16 kHz gives 2 ×
        /// 3 × 2 = 12, returned as 1/12.
        /// </summary>
        private static IWaveProvider BuildFloatPipeline(
            IWaveProvider provider,
            WaveFormat input,
            WaveFormat output,
            int resamplerQuality,
            AudioResamplerBackend resamplerBackend,
            out float multiplier)
        {
            multiplier = 1.0f;
            ISampleProvider sampleProvider = provider.ToSampleProvider();

            if (input.Channels == 2 && output.Channels == 1)
            {
                // Half volume on each side keeps the sum of two full-scale channels within full
                // scale.
                sampleProvider = new StereoToMonoSampleProvider(sampleProvider)
                {
                    LeftVolume = 0.5f,
                    RightVolume = 0.5f
                };
                multiplier *= 2;
            }
            else if (input.Channels > 1 && output.Channels == 1)
            {
                // Any other count above one is averaged per frame by the nested provider below.
                sampleProvider = new MultiChannelToMonoSampleProvider(sampleProvider);
                multiplier *= input.Channels;
            }
            else if (input.Channels != output.Channels)
            {
                throw new NotSupportedException(
                    $"Unsupported channel conversion: {input.Channels}ch to {output.Channels}ch.");
            }

            // Wrapped here so the Media Foundation branch has a wave stream to resample. The WDL
            // branch resamples the sample stream and rewraps it, replacing this wrapper.
            IWaveProvider waveProvider = new SampleToWaveProvider(sampleProvider);
            if (input.SampleRate != output.SampleRate)
            {
                if (resamplerBackend == AudioResamplerBackend.Wdl)
                {
                    sampleProvider = new WdlResamplingSampleProvider(
                        sampleProvider,
                        output.SampleRate);
                    waveProvider = new SampleToWaveProvider(sampleProvider);
                }
                else
                {
                    // Requests float output at the target rate so the float-to-16 stage below
                    // still receives 32-bit float.
                    waveProvider = new MediaFoundationResampler(
                        waveProvider,
                        WaveFormat.CreateIeeeFloatWaveFormat(
                            output.SampleRate,
                            output.Channels))
                    {
                        ResamplerQuality = resamplerQuality
                    };
                }

                multiplier *= (float)input.SampleRate / output.SampleRate;
            }

            waveProvider = new WaveFloatTo16Provider(waveProvider);
            multiplier *= 2;
            multiplier = 1 / multiplier;
            return waveProvider;
        }

        /// <summary>
        /// Unlike Build, this resamples first at a fixed quality of 60, then narrows float to
        /// 16-bit, and only then mixes down with 16-bit providers. The channel rules and the
        /// exception match Build.
        /// </summary>
        public static IWaveProvider BuildGoogleCompatibilityPipeline(
            IWaveProvider provider,
            WaveFormat input,
            WaveFormat output,
            out float multiplier)
        {
            multiplier = 1.0f;

            if (input.SampleRate != output.SampleRate)
            {
                provider = new MediaFoundationResampler(
                    provider,
                    output.SampleRate)
                {
                    ResamplerQuality = 60
                };
                multiplier *= (float)input.SampleRate / output.SampleRate;
            }

            if (input.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                provider = new WaveFloatTo16Provider(provider);
                multiplier *= 2;
            }

            if (input.Channels != 1 || output.Channels != 1)
            {
                if (input.Channels == 2 && output.Channels == 1)
                {
                    provider = new StereoToMonoProvider16(provider);
                    multiplier *= 2;
                    input = new WaveFormat(input.SampleRate, 16, output.Channels);
                }
                else if (output.Channels == 1)
                {
                    provider = new MultiChannelToMonoProvider16(provider);
                    // output.Channels is 1 on this branch, so the factor equals the input channel
                    // count, for example 6 for six-channel input.
                    multiplier *= (float)input.Channels / output.Channels;
                    input = new WaveFormat(input.SampleRate, 16, output.Channels);
                }
                else if (input.Channels != output.Channels)
                {
                    throw new NotSupportedException(
                        $"Unsupported channel conversion: {input.Channels}ch to {output.Channels}ch.");
                }
            }

            multiplier = 1 / multiplier;
            return provider;
        }

        /// <summary>
        /// Mixes 16-bit stereo to mono at half volume per side and doubles the multiplier because
        /// two samples become one. The reported 16-bit format keeps the input rate and takes the
        /// output channel count.
        /// </summary>
        private static IWaveProvider ConvertStereoToMono(
            IWaveProvider provider,
            WaveFormat input,
            WaveFormat output,
            ref float multiplier,
            out WaveFormat convertedFormat)
        {
            var stereoToMono = new StereoToMonoProvider16(provider);
            stereoToMono.LeftVolume = 0.5f;
            stereoToMono.RightVolume = 0.5f;
            multiplier *= 2;
            convertedFormat = new WaveFormat(input.SampleRate, 16, output.Channels);
            return stereoToMono;
        }

        private static IWaveProvider ConvertMultiChannelToMono(
            IWaveProvider provider,
            WaveFormat input,
            WaveFormat output,
            ref float multiplier,
            out WaveFormat convertedFormat)
        {
            // Build calls this only when output.Channels is 1, so the factor is the input channel
            // count.
            var multiChannelToMono = new MultiChannelToMonoProvider16(provider);
            multiplier *= (float)input.Channels / output.Channels;
            convertedFormat = new WaveFormat(input.SampleRate, 16, output.Channels);
            return multiChannelToMono;
        }

        /// <summary>
        /// Averages each frame of an interleaved float source into one mono sample at the source
        /// rate. A source with fewer than two channels is rejected in the constructor.
        /// </summary>
        private sealed class MultiChannelToMonoSampleProvider : ISampleProvider
        {
            private readonly ISampleProvider source;
            private readonly int sourceChannels;
            private float[] sourceBuffer = Array.Empty<float>();

            public MultiChannelToMonoSampleProvider(ISampleProvider source)
            {
                this.source = source
                    ?? throw new ArgumentNullException(nameof(source));
                sourceChannels = source.WaveFormat.Channels;
                if (sourceChannels < 2)
                {
                    throw new ArgumentException(
                        "A multi-channel source is required.",
                        nameof(source));
                }
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(
                    source.WaveFormat.SampleRate,
                    1);
            }

            public WaveFormat WaveFormat { get; }

            /// <summary>
            /// count is in mono samples, so count × channels interleaved samples are read into a
            /// reused buffer that only grows. checked makes an oversized request throw
            /// OverflowException instead of wrapping, and a trailing partial frame from the source
            /// is dropped. For example, six channels and count 480 ask for 2880 samples; if the
            /// source returns 2880, 480 averages are written and 480 is returned.
            /// </summary>
            public int Read(float[] buffer, int offset, int count)
            {
                if (count <= 0)
                {
                    return 0;
                }
                int requiredSourceSamples = checked(count * sourceChannels);
                if (sourceBuffer.Length < requiredSourceSamples)
                {
                    sourceBuffer = new float[requiredSourceSamples];
                }
                int sourceSamples = source.Read(
                    sourceBuffer,
                    0,
                    requiredSourceSamples);
                int frames = sourceSamples / sourceChannels;
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0.0f;
                    int sourceOffset = i * sourceChannels;
                    for (int ch = 0; ch < sourceChannels; ch++)
                    {
                        sum += sourceBuffer[sourceOffset + ch];
                    }
                    buffer[offset + i] = sum / sourceChannels;
                }

                return frames;
            }
        }
    }
}

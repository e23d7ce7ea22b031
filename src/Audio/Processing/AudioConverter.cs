/*
 * Static helpers that wrap raw capture bytes as a float sample provider, convert between WAV and
 * M4A files through Media Foundation, and delete temporary files while ignoring failures. Each
 * file conversion starts Media Foundation itself and shuts it down in finally, so every call pairs
 * its own startup and shutdown.
 */
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;
using System.Linq;

namespace ZalreLia.Audio.Processing
{
    public static class AudioConverter
    {
        /// <summary>
        /// byte[] → ISampleProvider 変換
        /// </summary>
        /// <param name="raw">raw PCM byte配列</param>
        /// <param name="assumedFormat">入力PCMフォーマット（例: 48kHz, 2ch, PCM）</param>
        /// <returns>ISampleProvider（float PCM）</returns>
        public static ISampleProvider CreateSampleProviderFromRaw(byte[] raw, WaveFormat? assumedFormat)
        {
            // Without a format, the bytes are read as 16 kHz 16-bit mono. Only 32-bit float and
            // 16-bit PCM or Extensible layouts are accepted; anything else throws
            // NotSupportedException.
            WaveFormat srcFormat = assumedFormat ?? new WaveFormat(16000, 16, 1);
            // Wraps the caller's array read-only without copying it. The stream is not disposed
            // here because the returned provider keeps reading from it.
            var ms = new MemoryStream(raw, writable: false);

            var rawStream = new RawSourceWaveStream(ms, srcFormat);

            WaveFormat srcFmt = rawStream.WaveFormat;

            if (srcFmt.Encoding == WaveFormatEncoding.IeeeFloat &&
                srcFmt.BitsPerSample == 32)
            {
                return rawStream.ToSampleProvider(); // 直接 float で返す
            }

            if ((srcFmt.Encoding == WaveFormatEncoding.Pcm || srcFmt.Encoding == WaveFormatEncoding.Extensible)
                && srcFmt.BitsPerSample == 16)
            {
                return new Pcm16BitToSampleProvider(rawStream); // int16 → float に変換して返す
            }

            throw new NotSupportedException($"Unsupported source format for audio upload: {srcFmt.Encoding}, {srcFmt.BitsPerSample} bits, {srcFmt.SampleRate} Hz, {srcFmt.Channels} ch");
        }


        public static void DeleteTemporaryFiles(params string[] filePaths)
        {
            // A missing file is skipped and any exception from a delete is swallowed, so one
            // locked file does not stop the remaining paths from being deleted.
            foreach (var path in filePaths)
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch
                {
                    //書き込み中の場合が有る可能性があるので無視
                }

            }
        }
        public static void M4aToWav(string inputM4aPath, string outputWavPath)
        {
            // MediaFoundation API を明示的に初期化
            MediaFoundationApi.Startup();

            try
            {
                // Float 出力を使わない場合は PCM に明示的に変換
                var settings = new MediaFoundationReader.MediaFoundationReaderSettings
                {
                    RequestFloatOutput = false
                };
                // The using scope ends with the try block, so the reader is disposed before
                // Shutdown runs in finally.
                using var reader = new MediaFoundationReader(inputM4aPath, settings);
                WaveFileWriter.CreateWaveFile(outputWavPath, reader);
            }
            finally
            {
                MediaFoundationApi.Shutdown();
            }
        }
        /// <summary>
        /// Any targetSampleRate other than 48000 becomes 44100. A source with more than two
        /// channels is resampled to a two-channel target.
        /// </summary>
        public static void WavToM4a(string inputWavPath, string outputM4aPath, int bitrate = 192000, int targetSampleRate = 44100)
        {
            MediaFoundationApi.Startup();

            try
            {
                using var reader = new WaveFileReader(inputWavPath);

                // サンプルレートは 44.1kHz or 48kHz のみ対応（AAC用）
                var sampleRate = targetSampleRate == 48000 ? 48000 : 44100;

                // チャンネル数は 1 or 2（モノラル or ステレオ）
                int channels = Math.Min(2, reader.WaveFormat.Channels);
                var targetFormat = new WaveFormat(sampleRate, 16, channels); // 16bit PCM

                using var resampler = new MediaFoundationResampler(reader, targetFormat);
                resampler.ResamplerQuality = 60;

                MediaType outputType = MediaFoundationEncoder.SelectMediaType(
                    AudioSubtypes.MFAudioFormat_AAC,
                    resampler.WaveFormat,
                    bitrate);

                // When no media type exists for the requested bitrate, the listed bitrate closest
                // to it is used. For example, asking for 200000 when 160000 and 192000 are listed
                // picks 192000, and ties keep the earlier listed value because OrderBy is stable.
                // If no bitrates are listed at all, InvalidOperationException is thrown.
                if (outputType == null)
                {
                    var bitrates = MediaFoundationEncoder.GetEncodeBitrates(
                        AudioSubtypes.MFAudioFormat_AAC,
                        sampleRate,
                        channels);

                    if (bitrates == null || bitrates.Length == 0)
                    {
                        throw new InvalidOperationException("この環境では AAC エンコードが利用できません（Windows の Media Feature Pack が必要な場合があります）。");
                    }

                    bitrate = bitrates.OrderBy(b => Math.Abs(b - bitrate)).First();
                    outputType = MediaFoundationEncoder.SelectMediaType(
                        AudioSubtypes.MFAudioFormat_AAC,
                        resampler.WaveFormat,
                        bitrate);
                }

                using var encoder = new MediaFoundationEncoder(outputType);
                encoder.Encode(outputM4aPath, resampler);
            }
            finally
            {
                MediaFoundationApi.Shutdown();
            }
        }

    }
}

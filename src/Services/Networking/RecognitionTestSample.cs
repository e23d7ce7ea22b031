/*
 * Loads the embedded test recording, rejects anything but short 16 kHz 16-bit mono PCM, and
 * returns its raw bytes with the byte offset where speech ends.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace ZalreLia.Services.Networking;

internal sealed record RecognitionTestSample(byte[] Pcm, int VoiceEndByte)
{
    /// <summary>
    /// At 16000 samples per second and 2 bytes each, that is 32000 bytes per second, so 32 per
    /// millisecond.
    /// </summary>
    internal const int BytesPerMillisecond = 32;
    internal const string Text = "これから音声認識の応答時間を確認します。";
    internal double DurationMilliseconds => Pcm.Length / (double)BytesPerMillisecond;

    internal static RecognitionTestSample Load()
    {
        using Stream stream = typeof(RecognitionTestSample).Assembly.GetManifestResourceStream(
            "ZalreLia.Resources.Diagnostics.recognition-response-ja.wav") ??
            throw new InvalidOperationException("The recognition test sample is missing.");
        using WaveFileReader reader = new(stream);
        // The 320000-byte cap limits the clip to 10 seconds at this rate.
        if (reader.WaveFormat.Encoding != WaveFormatEncoding.Pcm ||
            reader.WaveFormat.SampleRate != 16000 || reader.WaveFormat.BitsPerSample != 16 ||
            reader.WaveFormat.Channels != 1 || reader.Length > 320000)
        {
            throw new InvalidDataException("Unexpected recognition test sample format.");
        }

        byte[] pcm = new byte[checked((int)reader.Length)];
        reader.ReadExactly(pcm);
        int voice = 0;
        for (int index = 0; index + 1 < pcm.Length; index += 2)
        {
            // Keeps the end of the last sample above 128 in magnitude, so a loud sample at byte
            // 100 sets the end to 102.
            if (Math.Abs((int)BitConverter.ToInt16(pcm, index)) > 128) voice = index + 2;
        }
        return voice == 0 || pcm.Length % 2 != 0
            ? throw new InvalidDataException("Empty recognition test audio.")
            : new RecognitionTestSample(pcm, voice);
    }
}

/*
 * Tells whether any complete 640-byte frame of a PCM buffer contains speech according to the given
 * WebRTC VAD. Each frame is copied into one shared buffer while a lock is held.
 */
using System;
using WebRtcVadSharp;

namespace ZalreLia.Audio.Processing;

/// <summary>Scans complete 20 ms VAD frames without allocating copies.</summary>
internal sealed class PcmVadFrameScanner
{
    /// <summary>
    /// 640 bytes are 320 16-bit samples, which is 20 ms at 16 kHz.
    /// </summary>
    internal const int FrameBytes = 640;

    private readonly byte[] frame = new byte[FrameBytes];

    private readonly object sync = new();

    public bool HasSpeech(byte[] pcm, WebRtcVad vad)
    {
        if (pcm == null || pcm.Length == 0)
        {
            return false;
        }

        lock (sync)
        {
            var hasSpeech = false;
            // A trailing partial frame is ignored, so a buffer shorter than 640 bytes returns
            // false. Every whole frame is still passed to the VAD after speech has been found.
            for (var offset = 0; offset + FrameBytes <= pcm.Length; offset += FrameBytes)
            {
                Buffer.BlockCopy(pcm, offset, frame, 0, FrameBytes);
                hasSpeech |= vad.HasSpeech(frame);
            }

            return hasSpeech;
        }
    }
}

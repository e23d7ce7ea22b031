/*
 * Copies the recorded part of a capture callback's buffer and offers it to a bounded queue
 * without blocking, since the device reuses its buffer after the callback returns.
 */
using System.Collections.Concurrent;
using NAudio.Wave;

namespace ZalreLia.Audio.Capture;

internal static class RawAudioQueueWriter
{
    /// <summary>Returns false when the queue is full.</summary>
    public static bool TryEnqueue(BlockingCollection<byte[]> queue, WaveInEventArgs e)
    {
        var copy = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
        return queue.TryAdd(copy);
    }
}

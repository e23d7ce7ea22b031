/*
 * A background thread drains a bounded queue of copied PCM chunks into a WAV file until
 * durationSeconds worth of bytes has been written. It then stops accepting data, closes the file
 * and reports how many chunks were dropped. Write never waits on the file; Dispose ends the queue
 * and waits at most one second for the worker.
 */
using System.Collections.Concurrent;
using NAudio.Wave;

namespace ZalreLia.Audio.Diagnostics;

/// <summary>
/// Records exactly the caller-supplied PCM into a bounded diagnostic wav file.
/// The writer never synchronously blocks the realtime capture callback; excess
/// diagnostic data is dropped instead of delaying recognition.
/// </summary>
internal sealed class TimedPcmWaveDiagnosticWriter : IDisposable
{
    /// <summary>
    /// At most 200 copied chunks can wait; any beyond that are dropped in Write.
    /// </summary>
    private const int MaximumQueuedChunks = 200;
    private readonly WaveFileWriter writer;
    private readonly Thread worker;
    private readonly Action<string>? onDiagnostic;
    private readonly Action<string>? onWarning;
    // Bounded backlog; chunks that do not fit are dropped and counted.
    private readonly BlockingCollection<byte[]> queue =
        new(new ConcurrentQueue<byte[]>(), MaximumQueuedChunks);
    /// <summary>
    /// Byte budget for the file, counted down by the worker only.
    /// </summary>
    private int bytesRemaining;
    /// <summary>
    /// Cleared by the worker when the budget is used up, so Write stops copying data that would be
    /// discarded.
    /// </summary>
    private int accepting = 1;
    private int disposed;
    private int droppedChunks;

    public TimedPcmWaveDiagnosticWriter(string path, WaveFormat format, int durationSeconds,
        Action<string>? onDiagnostic, Action<string>? onWarning)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        writer = new WaveFileWriter(path, format);
        // A duration below 1 counts as 1 second. For 16 kHz mono 16-bit and 10 seconds the budget
        // is 32,000 × 10 = 320,000 bytes, and the checked multiply throws if it overflows.
        bytesRemaining = checked(format.AverageBytesPerSecond * Math.Max(1, durationSeconds));
        this.onDiagnostic = onDiagnostic;
        this.onWarning = onWarning;
        worker = new Thread(WriteLoop)
        {
            IsBackground = true,
            Name = "YYAudio-AecDiagnosticWriter"
        };
        worker.Start();
        onDiagnostic?.Invoke(
            $"AEC diagnostic started: path='{path}' format='{format}' durationSeconds={durationSeconds}");
    }

    /// <summary>Copies the supplied PCM and queues it; the chunk is dropped
    /// when the backlog is full.</summary>
    public void Write(byte[] pcm16)
    {
        // Null or empty input, a disposed writer and a finished recording are all ignored
        // silently.
        if (pcm16 is not { Length: > 0 } || Volatile.Read(ref disposed) != 0 ||
            Volatile.Read(ref accepting) == 0)
        {
            return;
        }

        // Copy so the caller may reuse its buffer.
        var copy = new byte[pcm16.Length];
        Buffer.BlockCopy(pcm16, 0, copy, 0, copy.Length);
        // TryAdd without a timeout returns false at once when the backlog is full, so the caller
        // is never held up.
        try
        {
            if (!queue.TryAdd(copy))
            {
                Interlocked.Increment(ref droppedChunks);
            }
        }
        catch (InvalidOperationException)
        {
            // Dispose completed or released the queue after the check above; drop the chunk.
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        // Do not wait for the full recording window on exit.
        queue.CompleteAdding();
        // Waits at most one second for the worker to flush and close the file.
        worker.Join(1_000);
        queue.Dispose();
    }

    private void WriteLoop()
    {
        try
        {
            // Blocks until a chunk arrives, and ends once adding is complete and the queue is
            // empty.
            foreach (var chunk in queue.GetConsumingEnumerable())
            {
                if (bytesRemaining <= 0) break;
                // The last chunk is trimmed to fit the budget: with 1,000 bytes left, a 1,280-byte
                // chunk writes 1,000.
                var count = Math.Min(chunk.Length, bytesRemaining);
                writer.Write(chunk, 0, count);
                bytesRemaining -= count;
                // Stop recording as soon as the exact window is full. Remaining
                // queued packets must not hold the file open after completion.
                if (bytesRemaining <= 0)
                {
                    Interlocked.Exchange(ref accepting, 0);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            onWarning?.Invoke("AEC diagnostic could not write: " + ex.Message);
        }
        finally
        {
            try
            {
                // The file is closed on the worker thread on every exit path, including after a
                // write error.
                writer.Dispose();
                var dropped = Volatile.Read(ref droppedChunks);
                onDiagnostic?.Invoke($"AEC diagnostic completed: droppedChunks={dropped}");
            }
            catch (Exception ex)
            {
                onWarning?.Invoke("AEC diagnostic could not close: " + ex.Message);
            }
        }
    }
}

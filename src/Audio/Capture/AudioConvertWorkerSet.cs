/*
 * Moves raw capture buffers from the microphone and system-output callbacks onto one conversion
 * thread per enabled source, each fed by its own queue bounded at 100 buffers. Start stops any
 * previous workers, then builds a fresh token, queue and thread for each source. Capture callbacks
 * push buffers through the TryEnqueue methods, and each worker runs the caller's convert delegate
 * once per buffer. Stop completes the queues, cancels, and waits for the workers before it clears
 * the shared state. The high-water marks record the deepest each queue got since the last Start.
 */
using System.Collections.Concurrent;
using NAudio.Wave;

namespace ZalreLia.Audio.Capture;

/// <summary>
/// Moves audio format conversion off the capture callbacks.
/// Conversion stays on bounded worker threads.
/// </summary>
internal sealed class AudioConvertWorkerSet : IDisposable
{
    internal const int QueueCapacity = 100;

    private BlockingCollection<byte[]> micQueue;
    private BlockingCollection<byte[]> systemQueue;
    private CancellationTokenSource cts;
    private Thread micThread;
    private Thread systemThread;
    private int micMaximumQueueCount;
    private int systemMaximumQueueCount;
    public int MicQueueCount => micQueue?.Count ?? 0;
    public int SystemQueueCount => systemQueue?.Count ?? 0;
    public int MicMaximumQueueCount => Volatile.Read(ref micMaximumQueueCount);
    public int SystemMaximumQueueCount => Volatile.Read(ref systemMaximumQueueCount);

    public void Start(bool enableMic,
                      bool enableSystem,
                      Action<byte[], CancellationToken> convertMic,
                      Action<byte[], CancellationToken> convertSystem,
                      Action<Exception> onError)
    {
        // At most one worker per source stays alive; if the old workers fail to exit, Stop throws
        // and nothing new starts.
        Stop(onError);

        cts = new CancellationTokenSource();
        Volatile.Write(ref micMaximumQueueCount, 0);
        Volatile.Write(ref systemMaximumQueueCount, 0);
        CancellationToken token = cts.Token;

        if (enableMic)
        {
            micQueue = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>(), QueueCapacity);
            // The worker captures this local queue and token rather than the fields, so a later
            // Start or Stop cannot swap its queue.
            BlockingCollection<byte[]> queue = micQueue;
            micThread = AudioThreadRunner.Start("GalvoMex-MicConvert",
                () => ConvertLoop(queue, token, convertMic, onError));
        }

        if (enableSystem)
        {
            systemQueue = new BlockingCollection<byte[]>(new ConcurrentQueue<byte[]>(), QueueCapacity);
            BlockingCollection<byte[]> queue = systemQueue;
            systemThread = AudioThreadRunner.Start("GalvoMex-SystemConvert",
                () => ConvertLoop(queue, token, convertSystem, onError));
        }
    }

    public void Stop(Action<Exception> onError)
    {
        CancellationTokenSource tokenSource = cts;
        BlockingCollection<byte[]> mic = micQueue;
        BlockingCollection<byte[]> system = systemQueue;
        Thread micWorker = micThread;
        Thread systemWorker = systemThread;

        try { mic?.CompleteAdding(); } catch { }
        try { system?.CompleteAdding(); } catch { }
        // Completing first makes new enqueues fail; cancelling then ends the loops, so buffers
        // still queued at this point may never be converted.
        try { tokenSource?.Cancel(); } catch { }

        bool micStopped = AudioThreadRunner.Wait(micWorker, 500, onError);
        bool systemStopped = AudioThreadRunner.Wait(systemWorker, 500, onError);
        // Throwing before the fields are cleared leaves the workers in place, so a later Stop can
        // wait for them again.
        if (!micStopped || !systemStopped)
        {
            throw new TimeoutException("Audio conversion is still stopping. Retry after the worker has exited.");
        }

        cts = null;
        micQueue = null;
        systemQueue = null;
        micThread = null;
        systemThread = null;
        mic?.Dispose();
        system?.Dispose();
        tokenSource?.Dispose();
    }

    public bool TryEnqueueMic(WaveInEventArgs e)
    {
        return TryEnqueue(micQueue, e);
    }

    public bool TryEnqueueSystem(WaveInEventArgs e)
    {
        return TryEnqueue(systemQueue, e);
    }

    public void Dispose()
    {
        Stop(ZalreLia.Infrastructure.Logging.ClsLog.Error);
    }

    private bool TryEnqueue(BlockingCollection<byte[]> queue, WaveInEventArgs e)
    {
        if (e == null || e.BytesRecorded <= 0 || queue == null) return false;

        try
        {
            if (!RawAudioQueueWriter.TryEnqueue(queue, e))
            {
                return false;
            }

            // Counts only while the queue is still the current one, so a buffer sent to a queue
            // that Start has just replaced does not raise the new run's maximum.
            if (queue == micQueue)
            {
                UpdateMaximum(ref micMaximumQueueCount, queue.Count);
            }
            else if (queue == systemQueue)
            {
                UpdateMaximum(ref systemMaximumQueueCount, queue.Count);
            }

            return true;
        }
        catch (ObjectDisposedException)
        {
            // A queue disposed or completed by a concurrent Stop lands in these handlers, so the
            // capture callback gets false instead of an exception.
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lock-free maximum: with target 3 and value 5 it writes 5 if target is still 3; if another
    /// thread raised it to 7 meanwhile, the exchange fails and the retry reads 7 and returns.
    /// </summary>
    private static void UpdateMaximum(ref int target, int value)
    {
        int current;
        do
        {
            current = Volatile.Read(ref target);
            if (value <= current)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref target, value, current) != current);
    }

    private static void ConvertLoop(BlockingCollection<byte[]> queue,
                                    CancellationToken token,
                                    Action<byte[], CancellationToken> convert,
                                    Action<Exception> onError)
    {
        try
        {
            // Ends once the queue is completed and empty, or throws on cancellation even if
            // buffers remain.
            foreach (byte[] raw in queue.GetConsumingEnumerable(token))
            {
                try
                {
                    // During shutdown, cancellation is rethrown to end the loop quietly and other
                    // errors go to the outer handlers; otherwise a failed buffer is reported and
                    // skipped.
                    convert?.Invoke(raw, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    onError?.Invoke(ex);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
        }
    }
}

/*
 * Runs one audio-mixing loop on a dedicated thread and restarts it cleanly. Start always stops any
 * earlier loop and clears buffers first. Stop cancels the token and waits for the worker, then
 * disposes the token source and clears the buffers again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalreLia.Audio.Capture;

namespace ZalreLia.Audio.Processing;

internal sealed class AudioMixerLoopRunner : IDisposable
{
    private CancellationTokenSource? cts;
    private Thread? thread;

    public bool IsRunning => Volatile.Read(ref thread)?.IsAlive == true;
    public bool MicEnabled { get; private set; }
    public bool SystemEnabled { get; private set; }

    public void Start(
        bool micEnabled,
        bool systemEnabled,
        Func<CancellationToken, Task> loop,
        Action? clearBuffers,
        Action<Exception>? onError)
    {
        Stop(clearBuffers, onError);
        clearBuffers?.Invoke();
        MicEnabled = micEnabled;
        SystemEnabled = systemEnabled;
        // With both sources off no loop runs, but any earlier loop has still been stopped.
        if (!micEnabled && !systemEnabled) return;

        cts = new CancellationTokenSource();
        var token = cts.Token;
        // Blocking on the async loop keeps the dedicated thread alive exactly as long as the loop
        // runs.
        thread = AudioThreadRunner.Start("YYAudio-Mix", () => loop(token).GetAwaiter().GetResult());
    }

    public void Stop(Action? clearBuffers, Action<Exception>? onError)
    {
        var source = cts;
        var worker = thread;
        MicEnabled = false;
        SystemEnabled = false;
        if (source != null)
        {
            try
            {
                source.Cancel();
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
            }
        }
        // On timeout the source and thread stay recorded, so a later Stop or Start waits on the
        // same worker again; Start throws too in that case.
        if (!AudioThreadRunner.Wait(worker, 300, onError))
            throw new TimeoutException("Audio mixer is still stopping. Retry after the worker has exited.");

        cts = null;
        thread = null;
        source?.Dispose();
        clearBuffers?.Invoke();
    }

    public void Dispose()
    {
        Stop(null, null);
    }
}

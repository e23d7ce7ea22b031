/*
 * Runs the recognition start and stop steps in a fixed order through caller-supplied delegates,
 * each of which may be null. Start resets state and starts the conversion workers and the mixing
 * loop before any capture begins, so the consumers exist before audio arrives. Stop halts the
 * mixing loop first, then both captures, then the converters.
 */
using System.Runtime.ExceptionServices;

namespace ZalreLia.Audio.Capture;

internal sealed class AudioRecognitionStartOptions
{
    public int Generation { get; set; }
    public bool MicEnabled { get; set; }
    public bool SystemEnabled { get; set; }
    public Action ResetState { get; set; }
    public Action<bool, bool> StartConvertWorkers { get; set; }
    public Action<bool, bool> StartMixingLoop { get; set; }
    public Action BeforeStartCapture { get; set; }
    public Action<int> StartMicRecord { get; set; }
    public Action<bool, int> StartSystemOutRecord { get; set; }
    public Action UpdateAudioInfo { get; set; }
}

internal sealed class AudioRecognitionStopOptions
{
    public Action StopConvertWorkers { get; set; }
    public Action StopMicRecord { get; set; }
    public Action StopSystemOutRecord { get; set; }
    public Action StopMixingLoop { get; set; }
}

internal static class AudioRecognitionLifecycle
{
    public static void Start(AudioRecognitionStartOptions options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));

        options.ResetState?.Invoke();
        options.StartConvertWorkers?.Invoke(options.MicEnabled, options.SystemEnabled);
        options.StartMixingLoop?.Invoke(options.MicEnabled, options.SystemEnabled);
        options.BeforeStartCapture?.Invoke();

        // The bool tells the system-output starter whether the microphone runs too: it is true
        // here and false when system output runs alone; both starters get the same generation.
        if (options.MicEnabled && options.SystemEnabled)
        {
            options.StartMicRecord?.Invoke(options.Generation);
            options.StartSystemOutRecord?.Invoke(true, options.Generation);
        }
        else if (options.MicEnabled)
        {
            options.StartMicRecord?.Invoke(options.Generation);
        }
        else if (options.SystemEnabled)
        {
            options.StartSystemOutRecord?.Invoke(false, options.Generation);
        }

        // Runs only after every requested capture has been started.
        options.UpdateAudioInfo?.Invoke();
    }

    public static void Stop(AudioRecognitionStopOptions options)
    {
        // Unlike Start, Stop treats a null options object as nothing to stop.
        if (options == null) return;

        Exception failure = null;
        void Stop(Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                // Continue tearing down the remaining resources; report the
                // first failure after every stopper has had a chance to run.
                failure ??= ex;
            }
        }

        Stop(options.StopMixingLoop);
        Stop(options.StopMicRecord);
        Stop(options.StopSystemOutRecord);
        Stop(options.StopConvertWorkers);

        if (failure != null)
        {
            // Rethrows the first failure with its original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}

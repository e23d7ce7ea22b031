/*
 * Runs one mixer session at a time. StartAsync builds a recognition session per input, starts
 * capture, then starts every session, and any failure cancels the run and tears everything down.
 * The lifecycle semaphore keeps start, stop and failure cleanup from overlapping. stateSync guards
 * the active token, the input array and the generation used by the per-slot queries. Generation
 * rises on every start and cancel, so callbacks holding an old run number see IsCurrent as false
 * and cannot cancel a newer run.
 */
using System.Threading;

namespace ZalreLia.Audio.Mixer;

internal sealed class MixerSessionCoordinator
{
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly object stateSync = new();
    private readonly List<IMixerRecognitionSession> sessions = [];
    private MixerInputSession[] inputs = [];
    /// <summary>
    /// Shared by every session factory, so createSession calls never overlap and each one rechecks
    /// cancellation first.
    /// </summary>
    private readonly object factories = new();
    internal bool TryGetInputEnabled(int slot, out bool enabled)
    {
        MixerInputSession? input;
        lock (stateSync)
        {
            // The active test is true when no run exists or it is being canceled, and the slot is
            // then reported as unknown. The input is read under the lock but queried outside it.
            if (active?.IsCancellationRequested != false || slot < 0 || slot >= inputs.Length)
            {
                enabled = false;
                return false;
            }
            input = inputs[slot];
        }
        enabled = input.Enabled;
        return true;
    }
    internal bool IsInputReady(int slot)
    {
        MixerInputSession? input;
        lock (stateSync)
        {
            if (active?.IsCancellationRequested != false || slot < 0 || slot >= inputs.Length) return false;
            input = inputs[slot];
        }
        return input.Ready;
    }
    internal bool IsInputCurrent(int slot, IMixerRecognitionSession session)
    {
        MixerInputSession? input;
        lock (stateSync)
        {
            if (active?.IsCancellationRequested != false || slot < 0 || slot >= inputs.Length) return false;
            input = inputs[slot];
        }
        return input.IsCurrent(session);
    }
    internal Task SetInputEnabledAsync(int slot, bool enabled)
    {
        MixerInputSession? input;
        lock (stateSync)
        {
            if (active?.IsCancellationRequested != false || slot < 0 || slot >= inputs.Length) return Task.CompletedTask;
            input = inputs[slot];
        }
        return input.SetEnabledAsync(enabled);
    }
    private CancellationTokenSource? active;
    private IMixerCaptureSource? capture;
    private long generation;
    public long Generation => Interlocked.Read(ref generation);
    public bool IsCurrent(long expected)
    {
        lock (stateSync) return expected == generation && active is { IsCancellationRequested: false };
    }
    public async Task StartAsync(MixerConfiguration configuration,
        Func<int, MixerInput, long, IMixerRecognitionSession> createSession,
        Func<MixerConfiguration, IReadOnlyList<IMixerRecognitionSession>, Action<Exception>, IMixerCaptureSource> createCapture,
        Action<Exception> failed, CancellationToken token)
    {
        // Cloning and validating before the semaphore wait keeps later edits to the caller's
        // configuration out of this run. It also makes an invalid configuration throw before any
        // state changes.
        var snapshot = configuration.Clone();
        snapshot.Validate();
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            CancellationTokenSource runSource;
            long run;
            Exception? captureError = null;
            lock (stateSync)
            {
                if (active != null) throw new InvalidOperationException("Mixer is already started.");
                active = CancellationTokenSource.CreateLinkedTokenSource(token);
                runSource = active;
                run = Interlocked.Increment(ref generation);
            }
            try
            {
                for (var slot = 0; slot < snapshot.Inputs.Count; slot++)
                {
                    var index = slot;
                    // Copying slot into index gives each factory closure its own slot, and a muted
                    // input starts disabled.
                    try { sessions.Add(new MixerInputSession(() => { lock (factories) { runSource.Token.ThrowIfCancellationRequested(); return createSession(index, snapshot.Inputs[index], run); } }, !snapshot.Inputs[index].Muted, runSource.Token)); }
                    catch (Exception error) { throw MixerFailureException.Input(slot, "認識初期化", error); }
                }
                lock (stateSync) inputs = [.. sessions.Cast<MixerInputSession>()];
                capture = createCapture(snapshot, sessions, error =>
                {
                    // Failures from a canceled or replaced run are ignored. Otherwise the run is
                    // canceled at once and cleanup runs on the thread pool. The error is thrown by
                    // StartAsync while it is still starting, and otherwise reported only if
                    // StopRunAsync still finds this run active.
                    if (!IsCurrent(run)) return;
                    captureError = error;
                    Cancel(run);
                    _ = Task.Run(async () => { if (await StopRunAsync(runSource).ConfigureAwait(false)) failed(error); });
                });
                await capture.StartAsync(active.Token).ConfigureAwait(false);
                var starts = sessions.Select((x, slot) => StartMixerSessionAsync(x, slot, runSource.Token)).ToArray();
                var all = Task.WhenAll(starts);
                // Cancels the whole run as soon as any one input fails or is canceled, so the
                // other starts end early.
                foreach (var completed in starts) _ = completed.ContinueWith(_ => { if (completed.IsFaulted || completed.IsCanceled) Cancel(run); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                try { await all.ConfigureAwait(false); }
                catch when (all.IsFaulted)
                {
                    var errors = all.Exception!.InnerExceptions;
                    // A single failure is rethrown as is, and several are wrapped together. If the
                    // starts were only canceled, the cancellation propagates unchanged.
                    throw errors.Count == 1 ? errors[0] : new AggregateException("Multiple mixer inputs failed to start.", errors);
                }
                active.Token.ThrowIfCancellationRequested();
            }
            catch { Cancel(); Cleanup(); if (captureError != null) throw captureError; throw; }
        }
        finally { lifecycle.Release(); }
    }

    private static async Task StartMixerSessionAsync(IMixerRecognitionSession session, int slot, CancellationToken token)
    {
        try { await session.StartAsync(token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) { throw MixerFailureException.Input(slot, "認識開始", error); }
    }

    public void Cancel() => Cancel(null);
    private void Cancel(long? expected)
    {
        CancellationTokenSource? source;
        lock (stateSync)
        {
            // A stale expected number is a no-op. The increment then makes every holder of the
            // current number stale.
            if (expected.HasValue && expected.Value != generation) return;
            Interlocked.Increment(ref generation);
            source = active;
        }
        try { source?.Cancel(); }
        catch (ObjectDisposedException) { }
    }
    public async Task StopAsync()
    {
        // Canceling first makes a StartAsync that holds the semaphore fail fast and release it.
        Cancel();
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try { Cleanup(); }
        finally { lifecycle.Release(); }
    }

    private async Task<bool> StopRunAsync(CancellationTokenSource expected)
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // If a newer run replaced the failed one, or it was already stopped, nothing is
            // cleaned up and no failure is reported.
            lock (stateSync) if (!ReferenceEquals(active, expected)) return false;
            Cleanup();
            return true;
        }
        finally { lifecycle.Release(); }
    }

    private void Cleanup()
    {
        // The finally releases sessions and the token source even if disposing capture throws.
        // Session dispose errors are swallowed so one session cannot block the rest.
        try { capture?.Dispose(); }
        finally
        {
            capture = null;
            CancellationTokenSource? source;
            lock (stateSync) inputs = [];
            foreach (var session in sessions) { try { session.Dispose(); } catch { } }
            sessions.Clear();
            lock (stateSync) { source = active; active = null; }
            source?.Dispose();
        }
    }
}

/*
 * Keeps one mixer slot's recognizer for the run and lets the slot be muted and unmuted while the
 * run goes on. An enabled slot creates its recognizer at once and starts it with the run; muting
 * disposes it, and unmuting creates and starts a fresh one through the same factory. Feed passes
 * PCM to the current recognizer only while the slot is enabled. Enable changes run one at a time.
 */
namespace ZalreLia.Audio.Mixer;

internal sealed class MixerInputSession : IMixerRecognitionSession
{
    private readonly Func<IMixerRecognitionSession> factory;
    private readonly CancellationToken run;
    private readonly SemaphoreSlim changes = new(1, 1);
    private volatile IMixerRecognitionSession? current;
    private volatile bool enabled;
    private volatile bool ready;
    private bool disposed;

    public MixerInputSession(Func<IMixerRecognitionSession> factory, bool enabled, CancellationToken run)
    {
        this.factory = factory;
        this.run = run;
        this.enabled = enabled;
        if (enabled) current = factory();
    }

    public bool Enabled => enabled;

    /// <summary>True once the current recognizer has started.</summary>
    public bool Ready => ready && current is not null;

    public bool IsCurrent(IMixerRecognitionSession session) => ReferenceEquals(current, session);

    public async Task StartAsync(CancellationToken token)
    {
        var session = current;
        if (session is null) return;
        await session.StartAsync(token).ConfigureAwait(false);
        ready = ReferenceEquals(current, session);
    }

    public async Task SetEnabledAsync(bool value)
    {
        await changes.WaitAsync(run).ConfigureAwait(false);
        try
        {
            if (disposed || enabled == value) return;
            enabled = value;
            ready = false;
            var previous = current;
            current = null;
            previous?.Dispose();
            if (!value) return;
            run.ThrowIfCancellationRequested();
            var session = factory();
            current = session;
            try
            {
                await session.StartAsync(run).ConfigureAwait(false);
                ready = ReferenceEquals(current, session);
            }
            catch
            {
                // A recognizer that failed to start is dropped, so the slot reads as not ready.
                if (ReferenceEquals(current, session)) current = null;
                session.Dispose();
                throw;
            }
        }
        finally { changes.Release(); }
    }

    public void Feed(byte[] pcm16)
    {
        var session = current;
        if (enabled && session is not null) session.Feed(pcm16);
    }

    public void Dispose()
    {
        disposed = true;
        ready = false;
        var session = current;
        current = null;
        session?.Dispose();
    }
}

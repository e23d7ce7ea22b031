/*
 * Paces the mixer control's redraws. Request coalesces any number of calls into one refresh at
 * background priority. SetPeriodic(true) also draws the meters on every rendered frame, passing
 * the time since the previous frame; Suspend stops that until it is switched on again.
 */
using System.Windows.Media;
using System.Windows.Threading;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal sealed class MixerUiRefreshPump : IDisposable
{
    private readonly Dispatcher dispatcher;
    private readonly Action refresh;
    private readonly Action<TimeSpan> render;
    private DispatcherOperation? pending;
    private TimeSpan? lastFrame;
    private bool disposed;

    internal MixerUiRefreshPump(Dispatcher dispatcher, Action refresh, Action<TimeSpan> render)
    {
        this.dispatcher = dispatcher;
        this.refresh = refresh;
        this.render = render;
    }

    /// <summary>Whether the meters should be drawn every frame.</summary>
    internal bool Periodic { get; private set; }

    /// <summary>Whether the per-frame handler is attached right now.</summary>
    internal bool Rendering { get; private set; }

    internal void Request()
    {
        if (disposed || pending?.Status == DispatcherOperationStatus.Pending) return;
        pending = dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            pending = null;
            if (!disposed) refresh();
        }));
    }

    internal void SetPeriodic(bool periodic)
    {
        Periodic = periodic;
        if (periodic) Start();
        else Stop();
    }

    internal void Suspend()
    {
        Periodic = false;
        Stop();
        pending?.Abort();
        pending = null;
    }

    /// <summary>Draws one frame at the given rendering time, as CompositionTarget would.</summary>
    internal void RenderFrame(TimeSpan time)
    {
        if (disposed) return;
        var elapsed = lastFrame is { } last && time > last ? time - last : TimeSpan.Zero;
        lastFrame = time;
        render(elapsed);
    }

    private void Start()
    {
        if (disposed || Rendering) return;
        lastFrame = null;
        CompositionTarget.Rendering += OnRendering;
        Rendering = true;
    }

    private void Stop()
    {
        if (!Rendering) return;
        CompositionTarget.Rendering -= OnRendering;
        Rendering = false;
    }

    private void OnRendering(object? sender, EventArgs e)
        => RenderFrame(e is RenderingEventArgs args ? args.RenderingTime : TimeSpan.Zero);

    public void Dispose()
    {
        if (disposed) return;
        Suspend();
        disposed = true;
    }
}

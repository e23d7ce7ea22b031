/*
 * One shared-mode WASAPI capture of a microphone, or a loopback capture of what a render device
 * plays. The factory methods attach the data and stopped handlers; Start and Stop drive the
 * recording, Dispose detaches the handlers and releases the device client. HandlesSender tells a
 * stopped event from this session apart from one raised by an earlier session.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ZalreLia.Audio.Capture;

internal sealed class WasapiCaptureSession : IDisposable
{
    private readonly WasapiCapture capture;
    private readonly EventHandler<WaveInEventArgs> dataAvailable;
    private readonly EventHandler<StoppedEventArgs> stopped;
    private bool disposed;

    private WasapiCaptureSession(WasapiCapture capture,
        EventHandler<WaveInEventArgs> dataAvailable, EventHandler<StoppedEventArgs> stopped)
    {
        this.capture = capture;
        this.dataAvailable = dataAvailable;
        this.stopped = stopped;
        capture.DataAvailable += dataAvailable;
        capture.RecordingStopped += stopped;
    }

    public static WasapiCaptureSession CreateMicrophone(MMDevice device,
        EventHandler<WaveInEventArgs> dataAvailable, EventHandler<StoppedEventArgs> stopped)
        => new(new WasapiCapture(device), dataAvailable, stopped);

    public static WasapiCaptureSession CreateLoopback(MMDevice device, int bufferMilliseconds,
        EventHandler<WaveInEventArgs> dataAvailable, EventHandler<StoppedEventArgs> stopped)
        => new(new LoopbackCapture(device, bufferMilliseconds), dataAvailable, stopped);

    /// <summary>The endpoint's shared-mode mix format that the data arrives in.</summary>
    public WaveFormat WaveFormat => capture.WaveFormat;

    public void Start() => capture.StartRecording();

    public void Stop()
    {
        if (!disposed && capture.CaptureState != CaptureState.Stopped) capture.StopRecording();
    }

    public bool HandlesSender(object? sender) => ReferenceEquals(sender, capture);

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        capture.DataAvailable -= dataAvailable;
        capture.RecordingStopped -= stopped;
        capture.Dispose();
    }

    /// <summary>Loopback capture with a chosen buffer length.</summary>
    private sealed class LoopbackCapture(MMDevice device, int bufferMilliseconds)
        : WasapiCapture(device, false, bufferMilliseconds)
    {
        protected override AudioClientStreamFlags GetAudioClientStreamFlags() => AudioClientStreamFlags.Loopback;
    }
}

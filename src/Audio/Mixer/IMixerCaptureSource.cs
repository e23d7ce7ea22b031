/*
 * The capture side of a mixer run; StartAsync completes once every endpoint is capturing.
 */
namespace ZalreLia.Audio.Mixer;

internal interface IMixerCaptureSource : IDisposable
{
    Task StartAsync(CancellationToken token);
}

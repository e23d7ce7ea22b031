/*
 * Reads one audio endpoint's current peak meter value (0 to 1) for AudioEndpointLevelPreview.
 */
namespace ZalreLia.Audio.Capture;

internal interface IAudioEndpointPeakReader : IDisposable
{
    double ReadPeak();
}

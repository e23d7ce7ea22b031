/*
 * Keeps one lazily created WebRtcVad detector per input slot and uses it to decide whether a 20
 * ms, 16 kHz mono PCM16 frame contains speech. A slot's detector is created on its first frame.
 * Reset throws away one slot's detector or all of them, so the next frame starts a fresh one.
 * Dispose releases every detector and makes further HasSpeech calls throw.
 */
using WebRtcVadSharp;

namespace ZalreLia.Audio.Mixer;

internal sealed class MixerVadActivity(int slots) : IMixerSpeechActivity
{
    private readonly WebRtcVad[] detectors = new WebRtcVad[slots];
    private bool disposed;

    public bool HasSpeech(int slot, byte[] frame)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (slot < 0 || slot >= detectors.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }
        // 640 bytes is 16,000 samples/s × 0.02 s = 320 samples, at 2 bytes each; any other size is
        // rejected before a detector exists.
        if (frame is null || frame.Length != 640)
        {
            throw new ArgumentException("Expected 20 ms mono PCM16 at 16 kHz.", nameof(frame));
        }
        var detector = detectors[slot] ??= new WebRtcVad
        {
            OperatingMode = OperatingMode.VeryAggressive,
            FrameLength = FrameLength.Is20ms,
            SampleRate = SampleRate.Is16kHz
        };
        return detector.HasSpeech(frame);
    }
    public void Reset(int? slot = null)
    {
        // After disposal the detectors are already gone, so Reset does nothing.
        if (disposed)
        {
            return;
        }
        for (var index = 0; index < detectors.Length; index++)
        {
            if (slot.HasValue == false || slot.Value == index)
            {
                detectors[index]?.Dispose();
                detectors[index] = null;
            }
        }
    }
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // Reset runs before the flag is set because Reset returns early once disposed is true.
        Reset();
        disposed = true;
    }
}

/*
 * Stand-in for WebRtcVadSharp (the WebRTC voice activity detector), which no registry serves here.
 * HasSpeech decides from a frame's energy: a 16-bit PCM frame counts as speech when its level is
 * above a threshold that rises with the operating mode, so a more aggressive mode needs louder
 * audio before it reports speech.
 */
namespace WebRtcVadSharp;

public enum OperatingMode { Aggressive = 2, VeryAggressive = 3 }

public enum FrameLength { Is20ms = 20 }

public enum SampleRate { Is16kHz = 16000 }

public sealed class WebRtcVad : IDisposable
{
    private bool disposed;

    public OperatingMode OperatingMode { get; set; } = OperatingMode.Aggressive;
    public FrameLength FrameLength { get; set; } = FrameLength.Is20ms;
    public SampleRate SampleRate { get; set; } = SampleRate.Is16kHz;

    /// <summary>
    /// Takes one frame of 16-bit little-endian mono PCM (FrameLength at SampleRate: 640 bytes for
    /// 20 ms at 16 kHz) and tells whether its RMS level reaches the mode's threshold: -42 dBFS for
    /// Aggressive, -36 dBFS for VeryAggressive.
    /// </summary>
    public bool HasSpeech(byte[] frame)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var samples = (int)SampleRate * (int)FrameLength / 1000;
        if (frame is null || frame.Length < samples * 2)
            throw new ArgumentException($"Expected {samples * 2} bytes of 16-bit PCM.", nameof(frame));

        double sum = 0;
        for (var index = 0; index < samples; index++)
        {
            double sample = (short)(frame[2 * index] | frame[2 * index + 1] << 8);
            sum += sample * sample;
        }
        var rms = Math.Sqrt(sum / samples) / short.MaxValue;
        var thresholdDbfs = -54 + 6 * (int)OperatingMode;
        return rms > 0 && 20 * Math.Log10(rms) >= thresholdDbfs;
    }

    public void Dispose() => disposed = true;
}

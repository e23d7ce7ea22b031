/*
 * Turns per-packet capture reports (device frame position, raw QPC time, frame count) into a
 * smoothed packet timestamp and an estimated effective sample rate. Each Observe call predicts the
 * next packet's time from the current rate, compares the real QPC with that prediction, and
 * low-pass filters the difference into a bounded rate correction. A frame-position gap, or a phase
 * error beyond 0.25 s, resets the prediction to the raw time and the nominal rate and is counted.
 * The device discontinuity flag is only counted.
 */
namespace ZalreLia.Audio.Mixer;

/// <summary>
/// Smooths per-packet WASAPI QPC while preserving the device frame position
/// as the authoritative timeline.
/// </summary>
internal sealed class MixerContinuousCaptureClock
{
    private const double TicksPerSecond = 10_000_000.0;
    private const double MaximumPhaseErrorSeconds = 0.25;
    private const double MaximumRateCorrection = 0.03;

    private readonly int nominalRate;
    private bool initialized;
    private long previousEnd;
    private double nextQpc;
    private double filteredPhaseSeconds;

    public double EffectiveRate { get; private set; }
    public long PacketQpc100ns { get; private set; }
    public long PositionGaps { get; private set; }
    public long ClockJumps { get; private set; }
    public long Discontinuities => PositionGaps + ClockJumps;
    public long AdvisoryFlags { get; private set; }
    /// <summary>
    /// Negative when the rate runs below nominal; 47952 at 48000 Hz gives about -1000 ppm.
    /// </summary>
    public double DriftPpm => (EffectiveRate / nominalRate - 1.0) * 1_000_000.0;

    public MixerContinuousCaptureClock(int sampleRate)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        nominalRate = sampleRate;
        EffectiveRate = sampleRate;
    }

    public bool Observe(long position, long qpc100ns, int frames, bool discontinuity)
    {
        if (frames <= 0)
            throw new ArgumentOutOfRangeException(nameof(frames));
        if (discontinuity)
            AdvisoryFlags++;

        // Positive when the packet arrives later than predicted.
        double phaseError = initialized
            ? (qpc100ns - nextQpc) / TicksPerSecond
            : 0;
        bool positionGap = initialized && position != previousEnd;
        bool clockJump = !positionGap &&
            Math.Abs(phaseError) > MaximumPhaseErrorSeconds;
        bool structural = positionGap || clockJump;
        if (!initialized || structural)
        {
            if (positionGap)
                PositionGaps++;
            if (clockJump)
                ClockJumps++;
            nextQpc = qpc100ns;
            filteredPhaseSeconds = 0;
            EffectiveRate = nominalRate;
            initialized = true;
        }
        else
        {
            double packetSeconds = frames / (double)nominalRate;
            const double timeConstantSeconds = 0.5;
            // At 48 kHz a 480-frame packet lasts 0.01 s, so alpha ≈ 0.0198, and the filter settles
            // over about half a second whatever the packet size.
            double alpha = 1.0 -
                Math.Exp(-packetSeconds / timeConstantSeconds);
            filteredPhaseSeconds += alpha * (phaseError - filteredPhaseSeconds);
            double correction = Math.Clamp(
                filteredPhaseSeconds,
                -MaximumRateCorrection,
                MaximumRateCorrection);
            // The filtered phase in seconds serves directly as a fractional correction capped at
            // 3%. A late stream lowers the rate, which makes the prediction advance faster.
            EffectiveRate = nominalRate / (1.0 + correction);
        }

        // The reported timestamp is the prediction made before advancing; after a reset it equals
        // the raw QPC.
        PacketQpc100ns = (long)Math.Round(nextQpc);
        nextQpc += frames * TicksPerSecond / EffectiveRate;
        // checked makes overflow of the frame position throw OverflowException instead of
        // wrapping.
        previousEnd = checked(position + frames);
        // The first call initializes without counting as structural, so it returns false.
        return structural;
    }
}

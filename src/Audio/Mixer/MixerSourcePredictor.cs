/*
 * Estimates how much of a microphone window is a linearly filtered copy of a playback window. Both
 * windows are low-passed, decimated by 8 and scaled to unit power. A 192-tap filter is then fitted
 * with normalized LMS and scored on an 80-value window held out from training. Good fits are
 * queued and adopted only by later calls that validate audio after the window they were trained
 * on. A fit is kept across calls while the offset between the two signals stays fixed or drifts
 * slightly.
 */
using System.Numerics;

namespace ZalreLia.Audio.Mixer;

/// <summary>16 kHz 16-bit mono source predictor; owns no WASAPI/speech resources.</summary>
internal sealed class MixerSourcePredictor
{
    internal const int Context = 6_144;
    /// <summary>
    /// In decimated values, Count is 768, the validation window is 80 (640 input samples, 40 ms),
    /// and each tap window runs from 96 before to 95 after the aligned value.
    /// </summary>
    private const int Step = 8, Count = Context / Step, Taps = 192, Margin = 96, Validation = 80;
    internal bool HasValidatedFit => learned is not null || pending.Count > 0;
    private readonly double[] reference = new double[Count + Margin * 2], target = new double[Count];
    private readonly double[] weights = new double[Taps], norm = new double[Count];
    private double[]? learned;
    private readonly Queue<(long, double[])> pending = new();
    private int? pathSignature;
    private int referenceOrigin;
    internal const double MinimumExplained = 0.9;
    internal double Explain(ReadOnlySpan<short> source, ReadOnlySpan<short> observation, int decisionOffset, long? contextStart = null,
        int referenceOffset = 0, int observationOffset = 0, bool allowTraining = true)
    {
        if (source.Length != Context || observation.Length != Context) throw new ArgumentException("Expected 384 ms PCM16 at 16 kHz.");
        var signature = observationOffset - referenceOffset;
        if (pathSignature != signature || referenceOrigin != referenceOffset)
        {
            var drift = signature - (pathSignature ?? signature);
            // A fit survives only if every offset change is within 320 samples (20 ms) and the
            // drift is a multiple of 8. Its taps are then shifted; for example, a drift of +16
            // moves each tap two places later and drops taps pushed past the end.
            if (learned != null && Math.Abs(drift) <= 320 && Math.Abs(referenceOffset - referenceOrigin) <= 320
                && Math.Abs(observationOffset - referenceOrigin - (pathSignature ?? signature)) <= 320 && drift % 8 == 0)
            {
                var shifted = new double[Taps];
                for (var i = 0; i < Taps; i++)
                {
                    var j = i + drift / 8;
                    if (j >= 0 && j < Taps) shifted[j] = learned[i];
                }
                learned = shifted;
            }
            else learned = null;
            pending.Clear();
            pathSignature = signature;
            referenceOrigin = referenceOffset;
        }
        Array.Clear(reference);
        Array.Clear(weights);
        Prepare(source, reference.AsSpan(Margin, Count));
        Prepare(observation, target);
        double ss = 0, yy = 0;
        for (var n = 0; n < Count; n++) { ss += reference[n + Margin] * reference[n + Margin]; yy += target[n] * target[n]; }
        // A near-silent side returns 0 before scaling would divide by almost nothing.
        if (ss < 1 || yy < 1) return 0;
        var referenceScale = Math.Sqrt(Count / ss);
        var targetScale = Math.Sqrt(Count / yy);
        for (var n = 0; n < reference.Length; n++) reference[n] *= referenceScale;
        for (var n = 0; n < Count; n++) target[n] *= targetScale;
        // Validation starts 20 values before the decision point, clamped to fit the window.
        // Example: decisionOffset 3200 gives 400 − 20 = 380, so values 380 to 459 are scored.
        var begin = Math.Clamp(decisionOffset / Step - 20, 0, Count - Validation);
        var end = begin + Validation;
        var learnedScore = 0.0;
        if (contextStart.HasValue)
        {
            var absolute = contextStart.Value + begin * Step;
            while (pending.Count > 0 && pending.Peek().Item1 <= absolute) learned = pending.Dequeue().Item2;
            if (learned != null)
            {
                // Stored fits are kept unscaled and converted through this call's scales.
                for (var i = 0; i < Taps; i++) weights[i] = learned[i] * targetScale / referenceScale;
                learnedScore = Score(begin, end);
                if (learnedScore >= 0.95) return learnedScore;
            }
        }

        if (!allowTraining) return learnedScore;
        for (var i = Margin; i < Count - Margin; i++)
        {
            double energy = 0;
            for (var t = 0; t < Taps; t++) energy += reference[i + t] * reference[i + t];
            norm[i] = energy;
        }
        for (var pass = 0; pass < 40; pass++)
        {
            for (var ordinal = 0; ordinal < Count; ordinal++)
            {
                var n = (ordinal * 137 + pass * 19) % Count;
                // Skips the margins, a band of 80 values on either side of the validation window
                // so the score is not measured on training data, and tap windows with almost no
                // energy.
                if (n < Margin || n >= Count - Margin || n >= begin - Validation && n < end + Validation || norm[n] < 1e-3) continue;
                var error = target[n] - Dot(n);
                // Dividing the error by the tap window energy keeps loud passages from taking
                // oversized steps.
                var factor = 0.5 * error / (norm[n] + 1e-3);
                var t = 0;
                var factors = new Vector<double>(factor);
                for (; t <= Taps - Vector<double>.Count; t += Vector<double>.Count) (new Vector<double>(weights, t) + factors * new Vector<double>(reference, n + t)).CopyTo(weights, t);
                for (; t < Taps; t++) weights[t] += factor * reference[n + t];
            }
        }
        var score = Score(begin, end);
        if (contextStart.HasValue && score >= 0.95)
        {
            var raw = new double[Taps];
            for (var i = 0; i < Taps; i++) raw[i] = weights[i] * referenceScale / targetScale;
            // Keyed by the end of this window, and only the newest 32 are kept.
            pending.Enqueue((contextStart.Value + Context, raw));
            while (pending.Count > 32) pending.Dequeue();
        }
        return Math.Max(score, learnedScore);
    }
    private double Score(int begin, int end)
    {
        double error = 0, power = 0;
        for (var n = begin; n < end; n++) { var e = target[n] - Dot(n); error += e * e; power += target[n] * target[n]; }
        // Fraction of validation power the filter removes; e.g. residual 10 against power 100
        // scores 0.9.
        return power >= 1e-3 ? Math.Clamp(1 - error / power, 0, 1) : 0;
    }
    private double Dot(int start)
    {
        var sum = Vector<double>.Zero;
        var t = 0;
        for (; t <= Taps - Vector<double>.Count; t += Vector<double>.Count) sum += new Vector<double>(weights, t) * new Vector<double>(reference, start + t);
        var value = Vector.Dot(sum, Vector<double>.One);
        for (; t < Taps; t++) value += weights[t] * reference[start + t];
        return value;
    }
    private static void Prepare(ReadOnlySpan<short> source, Span<double> output)
    {
        double l = 0, r = 0, s = 0, h = 0, previous = 0;
        for (var i = 0; i < Context; i++)
        {
            // Four cascaded one-pole smoothers low-pass the input, and every eighth result is kept
            // as a difference from the previous kept value.
            l += .18 * (source[i] - l); r += .18 * (l - r); s += .18 * (r - s); h += .18 * (s - h);
            if (i % Step == Step - 1)
            {
                output[i / Step] = h - previous;
                previous = h;
            }
        }
    }
}

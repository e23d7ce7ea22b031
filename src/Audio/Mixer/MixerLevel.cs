/*
 * Holds one immutable set of mixer level readings for diagnostics, with Silence as an all-default
 * instance. It also provides helpers that turn amplitudes into decibels and energy ratios into
 * suppression.
 */
using System;

namespace ZalreLia.Audio.Mixer;

/// <summary>
/// Immutable mixer level snapshot used by diagnostics.
/// </summary>
internal sealed class MixerLevel
{
    public static readonly MixerLevel Silence = new();

    public double InputPeak { get; init; }

    public double OutputPeak { get; init; }

    public double OutputRms { get; init; }

    public bool Clipped { get; init; }

    public double? SuppressionReduction { get; init; }

    public double? PreSuppressionPeak { get; init; }

    public double? PreAecPeak { get; init; }

    public double? PostAecPeak { get; init; }

    public long Timestamp { get; init; }

    /// <summary>
    /// Floors at -60 dB: 0.5 gives about -6.02, and 0.0005 (about -66) gives -60.
    /// </summary>
    public static double Decibels(double value) => value <= 0 ? -60 : Math.Max(-60, 20 * Math.Log10(value));

    /// <summary>
    /// Energy is squared amplitude, so its square root is an amplitude ratio: before 1.0 and after
    /// 0.25 give 1 - 0.5 = 0.5. Results are clamped to 0–1, and a non-positive before value gives
    /// null.
    /// </summary>
    internal static double? SuppressionFromEnergy(double before, double after) =>
        before <= 0 ? null : Math.Clamp(1 - Math.Sqrt(after / before), 0, 1);
}

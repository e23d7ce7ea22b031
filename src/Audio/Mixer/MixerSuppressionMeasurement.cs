namespace ZalreLia.Audio.Mixer;

/// <summary>Suppression reduction with the PCM16 sample range it was measured on.</summary>
internal readonly record struct MixerSuppressionMeasurement(double? Reduction, short Minimum, short Maximum);

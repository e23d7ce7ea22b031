namespace ZalreLia.Audio.Mixer;

/// <summary>Minimum and maximum PCM16 sample of an AEC input frame.</summary>
internal readonly record struct MixerAecInputLevel(short Minimum, short Maximum);

/*
 * Lists the ways the mixer handles one voice reaching several microphones: no suppression,
 * spectral reduction that keeps double talk, one microphone per voice, and one microphone
 * overall. ReferenceDelay is an older saved value that MixerConfiguration reads as
 * StrongestMicrophone.
 */
namespace ZalreLia.Audio.Mixer;

public enum MixerCrosstalkMode
{
    Off,
    SpectralReduction,
    StrongestMicrophone,
    SingleMicrophonePriority,
    ReferenceDelay
}

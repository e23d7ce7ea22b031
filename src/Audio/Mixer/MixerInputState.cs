/*
 * Lists the states a mixer input strip reports: muted (standby), starting, recognizing,
 * reconnecting, stopped and failed.
 */
namespace ZalreLia.Audio.Mixer;

internal enum MixerInputState
{
    Muted,
    Starting,
    Recognizing,
    Reconnecting,
    Stopped,
    Failed
}

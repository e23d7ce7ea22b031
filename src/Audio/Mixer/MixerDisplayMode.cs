/*
 * Lists how mixer captions are laid out: one integrated timeline, one column per speaker, or the
 * ordinary (non-mixer) board. The numbers are the layout selector's indexes.
 */
namespace ZalreLia.Audio.Mixer;

public enum MixerDisplayMode
{
    Integrated,
    SpeakerColumns,
    Off
}

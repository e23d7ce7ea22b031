/*
 * A meeting participant offered as a mixer display source.
 */
namespace ZalreLia.Audio.Mixer;

internal sealed record MixerParticipantChoice(string UserCode, string Name);

/*
 * Pairs a zero-based mixer slot with a speaker name. Number gives the slot as two digits,
 * one-based, so slot 0 becomes "01".
 */
namespace ZalreLia.Services.Meetings;

internal sealed record SubtitleScriptMixerInput(int Slot, string SpeakerName)
{
    public string Number => $"{Slot + 1:00}";
}

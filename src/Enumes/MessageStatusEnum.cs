/*
 * The state of a caption row: still being recognized, final, or final with its speaker label
 * confirmed by diarization.
 */
namespace ZalreLia.Enumes;

public enum MessageStatusEnum
{
    Recording,
    Final,
    Diarization,
}

/*
 * Records a last result's id, finality, timing and transcript length for slow-gap log lines.
 */
namespace ZalreLia.Speech.Results;

internal sealed class RecognitionLastResultPerformanceSnapshot
{
    public bool IsFinal { get; set; }

    public int OffsetMs { get; set; }

    public int DurationMs { get; set; }

    public int TranscriptLength { get; set; }

    public string ResultId { get; set; } = string.Empty;
}

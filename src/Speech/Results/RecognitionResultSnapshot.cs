/*
 * Plain copy of one recognition result; when the response had none, HasResult stays false and the
 * strings stay empty.
 */
namespace ZalreLia.Speech.Results;

internal sealed class RecognitionResultSnapshot
{
    public bool HasResult { get; set; }

    public string ResultId { get; set; } = string.Empty;

    public bool IsFinal { get; set; }

    public string Transcript { get; set; } = string.Empty;

    /// <summary>
    /// Stays safe even if Transcript is set to null.
    /// </summary>
    public int TranscriptLength => Transcript?.Length ?? 0;

    public int OffsetMs { get; set; }

    public int DurationMs { get; set; }

    public int DetectedLanguageCode { get; set; }

    public string SpeakerId { get; set; } = string.Empty;
}

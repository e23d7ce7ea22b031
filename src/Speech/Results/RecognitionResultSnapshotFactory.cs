/*
 * Turns a streaming response into a RecognitionResultSnapshot and never returns null.
 */
namespace ZalreLia.Speech.Results;

using Obnoza;

internal static class RecognitionResultSnapshotFactory
{
    public static RecognitionResultSnapshot From(StreamResponse? response)
    {
        // A null response, or one without a Result, gives an empty snapshot with HasResult false.
        if (response?.Result is null)
        {
            return new RecognitionResultSnapshot();
        }

        // Null strings from the message become empty strings.
        return new RecognitionResultSnapshot
        {
            HasResult = true,
            ResultId = response.Result.ResultId ?? string.Empty,
            IsFinal = response.Result.IsFinal,
            Transcript = response.Result.Transcript ?? string.Empty,
            OffsetMs = response.Result.Offset,
            DurationMs = response.Result.Duration,
            DetectedLanguageCode = response.Result.DetectedLanguageCode,
            SpeakerId = response.Result.SpeakerId ?? string.Empty,
        };
    }
}

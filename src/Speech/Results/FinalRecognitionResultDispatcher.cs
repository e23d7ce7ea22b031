/*
 * Builds the payload sent for a final recognition result, running the caller's callbacks along the
 * way. It records the recording time, adds dictionary debug text to the remark if asked, and
 * ensures a result id. It clears the pending result and marks the final state before saving the
 * audio. The saved audio length becomes the reported duration.
 */
using System;
using System.Collections.Generic;
using Grpc.Core;
using Obnoza;

namespace ZalreLia.Speech.Results
{
    internal sealed class FinalRecognitionSendRequest
    {
        public string Remark { get; set; } = string.Empty;
        public long DurationSeconds { get; set; }
        public string Language { get; set; } = string.Empty;
        public string ResultId { get; set; } = string.Empty;
        public string Speaker { get; set; } = string.Empty;
        public List<string> DictionaryResults { get; set; }
    }

    internal static class FinalRecognitionResultDispatcher
    {
        public static FinalRecognitionSendRequest BuildSendRequest(
            StreamResponse response,
            RecognitionResultSnapshot result,
            RecognitionTextProcessResult text,
            string speaker,
            bool includeDictionaryDebug,
            Action markFinalState,
            Func<bool> setRecordingTime,
            Func<int, int, string, double> saveAudio,
            Action clearPendingResult)
        {
            setRecordingTime?.Invoke();

            string remark = FinalRemarkDecorator.AppendDictionaryDebugText(text.Remark, response, includeDictionaryDebug);
            // A blank id is replaced by a new GUID in 32-digit form without hyphens, and that id
            // is passed to saveAudio.
            string resultId = string.IsNullOrWhiteSpace(result.ResultId) ? Guid.NewGuid().ToString("N") : result.ResultId;
            clearPendingResult?.Invoke();
            markFinalState?.Invoke();

            // saveAudio receives the offset and duration in milliseconds plus the id, and returns
            // the saved length in seconds.
            double savedAudioDurationSeconds = saveAudio(result.OffsetMs, result.DurationMs, resultId);
            // A saved length of 0 is reported as 3 seconds.
            long durationSeconds = FinalResultDurationSelector.ToSendDurationSeconds(savedAudioDurationSeconds);

            return new FinalRecognitionSendRequest
            {
                Remark = remark,
                DurationSeconds = durationSeconds,
                Language = text.Language,
                ResultId = resultId,
                Speaker = speaker ?? string.Empty,
                DictionaryResults = text.DictionaryResults
            };
        }
    }
}

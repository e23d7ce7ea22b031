/*
 * The transcription board a transparent conversation writes to: its meeting and connection
 * state, the two languages it shows, streaming and final captions tagged with side B, and the
 * keyword media and power/network notices it reacts to.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using ZalreLia.Enumes;
using ZalreLia.Models;

namespace ZalreLia.Features.TransparentConversation.Presentation;

internal interface ITransparentConversationDisplay
{
    bool IsClosed { get; }
    bool IsWebSocketRunning { get; }
    string MeetingId { get; }
    bool HasKeywordMedia { get; }

    event EventHandler KeywordMediaChanged;

    bool UpdateLanguages(LangEnumes sourceLanguage, LangEnumes translationLanguage);
    void MarkRecordingStarted();
    void SendStreamingText(string text, int status, string language, bool hasDictionaryHit, string resultId, bool isSideB);
    bool TrySendFinalText(string text, long duration, string language, string resultId, bool isSideB,
        List<string>? dictionaryResults, string streamingDisplayId);
    void ClearMessages();
    void SendDebugInfo(RecordingSetting setting, bool micOff, long dayTime, long monthTime);
    void ChangeNetworkAvailability(bool isAvailable);
    Task NotifyPowerModeChangedAsync(PowerModes mode);
    void ClearKeywordMedia();
}

/*
 * The reception-mode caption board that MainWindow opens instead of the standard board. It is a
 * PanelStream built with the Reception profile: no local microphone or standard board controls,
 * language changes stay out of the saved settings, and power notices come from the reception
 * coordinator instead of SystemEvents. The transparent conversation writes the two speakers'
 * captions through ITransparentConversationDisplay; side B's final remarks carry the speaker
 * label "B" and side A's "A".
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using ZalreLia.Enumes;
using ZalreLia.Features.TransparentConversation.Presentation;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.Panels;

namespace ZalreLia;

internal sealed class PanelTransparentDisplay : PanelStream, ITransparentConversationDisplay
{
    internal PanelTransparentDisplay(MainWindow mainWindow)
        : base(mainWindow, LegacyMeetingMessageStore.Instance, subscribeToPowerEvents: false,
            PanelStreamInitializationProfile.Reception)
    {
    }

    protected override bool ShouldShowPrimaryMicrophoneButton => false;

    protected override bool ShouldShowStandardBoardControls => false;

    protected override bool ShouldPersistRecognitionLanguageChanges => false;

    bool ITransparentConversationDisplay.IsClosed => IsClosed;

    /// <summary>
    /// Takes the conversation's language pair; a closed board refuses it.
    /// </summary>
    public bool UpdateLanguages(LangEnumes sourceLanguage, LangEnumes translationLanguage)
    {
        if (IsClosed)
            return false;
        ApplyRecognitionLanguages(sourceLanguage, translationLanguage);
        return true;
    }

    public void MarkRecordingStarted() => SetRecordingTime();

    public void SendStreamingText(string text, int status, string language, bool hasDictionaryHit, string resultId, bool isSideB)
        => SendStreamingText(text, status, language, hasDictionaryHit, resultId);

    public bool TrySendFinalText(string text, long duration, string language, string resultId, bool isSideB,
        List<string>? dictionaryResults, string streamingDisplayId)
        => TrySendRecognitionText(text, duration, language, resultId, isSideB ? "B" : "A", dictionaryResults, streamingDisplayId);

    public void ClearMessages() => ClearMessagesOnly();

    void ITransparentConversationDisplay.SendDebugInfo(RecordingSetting setting, bool micOff, long dayTime, long monthTime)
        => SendDebugInfo(setting, micOff, dayTime, monthTime);

    public Task NotifyPowerModeChangedAsync(PowerModes mode) => HandlePowerModeChangedAsync(mode);
}

/*
 * Defines how meeting correction-sync messages are sent: subscribing, adding, editing and deleting
 * remarks, attaching audio and translations, changing diarization labels, signalling edit start
 * and end, reporting streaming status and finishing the meeting. Each call returns a bool, and
 * IsConnected reports the link state.
 */
using System;
using System.Collections.Generic;

namespace ZalreLia.Services.Meetings;

/// <summary>
/// 会議補正同期WebSocketへ送信するメッセージモデルへ型解決する境界を表す。
/// </summary>
internal interface IMeetingMessageTransport
{
    bool IsConnected { get; }
    bool Subscribe();
    bool Unsubscribe();
    bool DeleteRemark(int remarkId);
    bool AddRemarkAudio(int remarkId, string audioPath);
    bool PutTranslation(int remarkId, string text, string language);
    bool EditRemark(int remarkId, string text, string language);
    /// <summary>
    /// Unlike the other remark operations, this one takes the remark id as a string, not an int.
    /// </summary>
    bool EditDiarization(string label, string originalLabel, string remarkId);
    bool NotifyEditStarted(int remarkId, string userCode);
    bool NotifyEditEnded(int remarkId, string userCode);
    bool FinishMeeting();
    /// <summary>
    /// The trailing parameters are optional, so callers may leave out speaker, dictionary results
    /// and the streaming display id.
    /// </summary>
    bool SendRemark(
        string uid,
        string text,
        string language,
        long duration,
        DateTime spokenAt,
        int type,
        bool isAutoCorrect = false,
        string speaker = "",
        List<string>? dictionaryResults = null,
        string streamingDisplayId = "");
    bool SendStreamingStatus(
        string text,
        string userCode,
        int status,
        string language,
        bool translate,
        bool hasDictionaryHit,
        string resultId);
}

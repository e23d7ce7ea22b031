/*
 * Holds the meeting log that the transcription board shares: messages, summaries, participants and
 * an optional list of participating user codes.
 */
using System.Collections.Generic;
using ZalreLia.Models;

namespace ZalreLia.Services.Meetings;

/// <summary>
/// 文字起こしボードの会議ログコレクション境界を表す。
/// </summary>
internal interface IMeetingMessageStore
{
    ObservableCollectionEX<DisplayMessage> Messages { get; set; }
    ObservableCollectionEX<DisplayMessage> Summaries { get; set; }
    List<ParticipantsMeetingCommonModel.Participant> Users { get; set; }
    List<string>? ParticipationUserCodeList { get; set; }
}

/*
 * Gives meeting-info editing the minimum it needs: the dialog owner window, the meeting id and a
 * setter for the meeting name.
 */
namespace ZalreLia.UI.Shared;

/// <summary>
/// 文字起こしボードが会議情報編集へ渡す最小の参照を提供する。
/// </summary>
internal interface ITranscriptionBoardMeetingDialogHost
{
    CWindowBase DialogOwner { get; }
    string MeetingId { get; }
    void SetMeetingName(string name);
}

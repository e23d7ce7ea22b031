/*
 * Event name strings for socket messages, written in snake case. EditDiarization and
 * ControlMicrophone carry longer wire names than their field names suggest.
 */
namespace ZalreLia.Contanst;

public class SocketFunctionType
{
    public const string UpdateStatusUser = "update_status_user";
    public const string Remark = "remark";
    public const string UpdatePresentParticipants = "update_present_participants";
    public const string FinishMeeting = "finish_meeting";
    public const string AddRemarkAudio = "add_remark_audio";
    public const string EditDebug = "edit_debug";
    public const string EditRemark = "edit_remark";
    public const string UserDisconnect = "user_disconnect";
    public const string EditMeeting = "edit_meeting";
    public const string AnalyticsBroadcast = "analytics_meeting_broadcast";
    public const string PutTranslatedRemark = "put_translated_remark";
    public const string EditDiarization = "edit_diarization_label";
    public const string ControlMicrophone = "intervene_microphone_control";
}

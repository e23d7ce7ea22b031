/*
 * Holds one page of the meeting list with totals for paging. Each Meeting works out its display
 * icon on demand from its own flags and the viewing user's code.
 */
using System.Collections.Generic;

namespace ZalreLia.Models
{
    /// <summary>
    /// サーバの会議一覧取得のレスポンスを参照するモデル
    /// アイコン表示に使用します。
    /// </summary>
    [ModelAtr("meetings", "caption", "list/limit_participants", true, false)]
    public class MeetingsFullModel
    {
        public string token { get; set; }

        public int total_meetings { get; set; }
       
        public int total_pages { get; set; }
       
        public List<Meeting> meeting_list { get; set; }

        public class Meeting
        {
            public int id { get; set; }
            public string name { get; set; }
            public string user_code { get; set; }
            public string user_name { get; set; }
            public string started_at { get; set; }
            public int created_by { get; set; }
            public bool exists_password { get; set; }
            public bool limit_participant { get; set; }
            /// <summary>
            /// Recomputed on every read from exists_password, limit_participant, current_user_code,
            /// user_code and id, so it reflects whatever current_user_code holds at that moment.
            /// </summary>
            public string icon => ZalreLia.UI.Shared.MeetingPresentation.GetMeetingIcon(exists_password, limit_participant, current_user_code, user_code, id);
            public string isShow { get; set; }

            public string current_user_code { get; set; }
        }
    }
}

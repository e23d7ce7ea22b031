/*
 * Holds the participant list of a limited-participant meeting; each Participants entry is one
 * member with a user code, role, name and email.
 */
using System.Collections.Generic;

namespace ZalreLia.Models
{
    /// <summary>
    /// 個人モデル参加者取得
    /// </summary>
    [ModelAtr("participants", "caption", "list/limit_participants", true, false)]
    public class GetParticipantsModel
    {
        public class Participants
        {
            /// <summary>
            /// 参加者のユーザコード
            /// </summary>
            public string user_code { get; set; }
            /// <summary>
            /// role is kept as the server's string; no values are checked here.
            /// </summary>
            public string role { get; set; }
            /// <summary>
            /// 参加者のユーザ名
            /// </summary>
            public string user_name { get; set; }
           /// <summary>
           /// 参加者のメールアドレス
           /// </summary>
            public string email { get; set; }
        }

        /// <summary>
        /// リモート会議の認証トークン
        /// </summary>
        public string token { get; set; }
        /// <summary>
        /// エラーコード 異常発生時にのみ返却
        /// </summary>
        public string error_code { get; set; }
        /// <summary>
        /// エラーメッセージ 異常発生時にのみ返却
        /// </summary>
        public string error_discription { get; set; }

        /// <summary>
        /// Named after the nested class; despite its plural name, each Participants item describes
        /// one person.
        /// </summary>
        public List<Participants> participants { get; set; }
    }
}

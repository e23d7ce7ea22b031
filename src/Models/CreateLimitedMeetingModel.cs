/*
 * Holds the reply to creating a meeting limited to chosen participants: the created meeting, the
 * user codes that were added and those that were refused, alongside the token and error pair.
 */
using System.Collections.Generic;

namespace ZalreLia.Models
{
    /// <summary>
    /// 個人モデル作成モデル
    /// </summary>
    [ModelAtr("meetings", "caption", "new/limit_participants", true, false)]
    public class CreateLimitedMeetingModel
    {
        public class Meeting
        {
            /// <summary>
            /// id is a string here, while the other meeting models in these files use an int id.
            /// </summary>
            public string id { get; set; }
            public string name { get; set; }

            public string place_id { get; set; }
            public string user_code { get; set; }

            public int created_by { get; set; }

            public bool exists_password { get; set; }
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

        public List<string> participants { get; set; }
        public List<string> refusal_participants { get; set; }
        public Meeting meeting { get; set; }

    }



}

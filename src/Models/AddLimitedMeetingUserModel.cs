using System.Collections.Generic;

namespace ZalreLia.Models
{
    /// <summary>
    /// 個人モデル参加者追加
    /// </summary>
    [ModelAtr("participants", "caption", "add/limit_participants", true, false)]
    public class AddLimitedMeetingUserModel
    {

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
        /// 追加対象参加者ユーザコード一覧
        /// </summary>
        public List<string> added_participants { get; set; }
        /// <summary>
        /// 追加できなかった 既に参加済の参加者ユーザコード一覧
        /// </summary>
        public List<string> participated_participants { get; set; }
        /// <summary>
        /// 各参加者が招待を受けると、追加できなかった理由
        /// </summary>
        public List<string> refusal_participants { get; set; }
    }
}

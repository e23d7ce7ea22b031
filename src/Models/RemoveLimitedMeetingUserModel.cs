using System.Collections.Generic;

namespace ZalreLia.Models
{
    /// <summary>
    /// 個人モデル参加者削除
    /// </summary>
    [ModelAtr("participants", "caption", "remove/limit_participants", true, false)]
    public class RemoveLimitedMeetingUserModel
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
        /// 削除対象参加者ユーザコード一覧
        /// </summary>
        public List<string> remove_participants { get; set; }
        /// <summary>
        /// 削除できなかった参加者ユーザコード一覧
        /// </summary>
        public List<string> not_remove_participants { get; set; }
    }
}

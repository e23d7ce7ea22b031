/*
 * Holds the server's reply to a meeting rename request: only the refreshed token and the error
 * pair, with no meeting data echoed back.
 */
namespace ZalreLia.Models
{
    [ModelAtr("meetings", "caption", "edit", true, false)]
    public class ChangeMeetingNameModel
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
    }
}

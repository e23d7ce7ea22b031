/*
 * Holds the server's reply when browser keyboard operation is switched to or from viewing. It
 * carries the returned meeting token and the error fields that the caller reads.
 */
namespace ZalreLia.Models
{
    [ModelAtr("meetings", "caption", "viewing/use/keyboard", true, false)]
    public class ShareUseKeyboard
    {
        /// <summary>
        /// ブラウザ上の操作を参照状態にするかを指定します。
        /// </summary>
        public bool browser_viewing_keyboard { get; set; }            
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

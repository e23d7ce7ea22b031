/*
 * Holds the remark list replies and the diarization label replies. list_one returns bare Message
 * rows, while list_two returns Remark rows with a translated second_content, a top-level error
 * pair and a count. Two further models edit and list the diarization labels. Both remark row types
 * share content, diarization, user_name, user_code and timing fields under the same names, so code
 * moving between them can map those fields directly.
 */
using System.Collections.Generic;

namespace ZalreLia.Models
{
    [ModelAtr("remarks", "caption", "list_one", true, true)]
    public class GetRemarkListModel
    {
        /// <summary>
        /// Each Message also carries remark_uuid and its own count_msg, which the Remark rows of
        /// the translated list lack.
        /// </summary>
        public class Message
        {
            public int id { get; set; }
            public string remark_uuid { get; set; }
            public string created_at { get; set; }
            public string user_code { get; set; }
            public string audio_path { get; set; }
            public string speeched_at { get; set; }
            public int remark_type { get; set; }
            public string image_file_name { get; set; }
            public string content { get; set; }
            public string diarization { get; set; }
            public string user_name { get; set; }
            /// <summary>
            /// count_msg sits on every message here, but on the whole reply in
            /// GetRemarkListWithTranslationModel.
            /// </summary>
            public int count_msg { get; set; }
              
        }

        public List<Message> data { get; set; }
    }

    [ModelAtr("remarks", "caption", "list_two", true, false)]
    public class GetRemarkListWithTranslationModel
    {
        public class Remark
        {
            public int id { get; set; }
            public string created_at { get; set; }
            public string user_code { get; set; }
            public string audio_path { get; set; }
            public string speeched_at { get; set; }
            public int remark_type { get; set; }
            public string image_file_name { get; set; }
            public string content { get; set; }
            /// <summary>
            /// 翻訳された文字列
            /// </summary>
            public string second_content { get; set; }
            public string user_name { get; set; }
            public string diarization { get; set; }
        }

        /// <summary>
        /// Unlike GetRemarkListModel, this reply can report an error_code and an error_discription.
        /// </summary>
        public string error_code { get; set; }
        public string error_discription { get; set; }
        public List<Remark> remarks { get; set; }
        public int count_msg { get; set; }
    }

    /// <summary>
    /// ダイアリゼーションラベル編集API
    /// </summary>
    [ModelAtr("remarks", "caption", "edit/diarization_label", true, false)]
    public class EditDiarizationModel
    {
        public string token { get; set; }
        public string error_code { get; set; }
        public string error_discription { get; set; }
        /// <summary>
        /// success and failure are string lists that the server fills to split the edited labels by
        /// outcome.
        /// </summary>
        public List<string> success { get; set; }
        public List<string> failure { get; set; }
    }

    /// <summary>
    /// ダイアリゼーションラベルAPI
    /// </summary>
    [ModelAtr("remarks", "caption", "get/diarization_label/list", true, false)]
    public class GetDiarizationModel
    {
        public string token { get; set; }
        public string error_code { get; set; }
        public string error_discription { get; set; }
        /// <summary>
        /// label_list holds the diarization labels as plain strings.
        /// </summary>
        public List<string> label_list { get; set; }
    }
}

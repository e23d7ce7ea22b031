/*
 * Holds version and dictionary data. DictionaryModel and WordDetailModel are plain lists of
 * dictionary rows and word rows. CurrentAppVersion is the server's desktop version entry, and
 * APIErrResponse is a bare error reply.
 */
using System.Collections.Generic;

namespace ZalreLia.Models
{
    public class DictionaryModel
    {
        public List<Dictionary> data { get; set; }

        public class Dictionary
        {
            public string dictionary_no { get; set; }
            public string dictionary_name { get; set; }
            public string type { get; set; }
            public bool isValid { get; set; }
            public bool isEnabled { get; set; }
            public string remarks { get; set; }
        }
    }

    public class WordDetailModel
    {
        public List<WordDetailModel.WordDetail> data { get; set; }

        public class WordDetail
        {
            public string word_no { get; set; }
            public string word_type { get; set; }
            public string word_reading { get; set; }
            public bool enable { get; set; }
            public bool isValid { get; set; }
            /// <summary>
            /// dictionaryIndex and index are plain ints; nothing here ties them to positions in
            /// DictionaryModel.data.
            /// </summary>
            public int dictionaryIndex { get; set; }
            public int index { get; set; }
        }
    }

    [ModelAtr("desktop_caption_versions", "get", "", true, false)]
    public class CurrentAppVersion
    {
        public string version { get; set; }
        public string update_contents { get; set; }
        public string link { get; set; }
        public string created_at { get; set; }
    }

    /// <summary>
    /// Carries just the error_code and error_discription pair that the reply models here also
    /// declare.
    /// </summary>
    public class APIErrResponse
    {
        public string error_code { get; set; }
        public string error_discription { get; set; }
    }
}

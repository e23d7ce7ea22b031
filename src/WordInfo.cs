/*
 * Holds a word's text and whether it is enabled.
 */
namespace ZalreLia
{
    public class WordInfo
    {
        public string word_text { get; set; }
        public bool isEnabled { get; set; }
    }
}

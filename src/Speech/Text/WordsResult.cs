/*
 * Holds one recognized word with its part of speech, reading and pronunciation, all empty by
 * default.
 */
using Newtonsoft.Json;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Network;

namespace ZalreLia.Speech.Text
{
    public class WordsResult
    {
        public string word = "", partOfSpeech = "", reading = "", pronunciation = "";    
    }
}

/*
 * Collects the words of the dictionary corrections applied to a response and offers a way to
 * remove duplicates from them.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalreLia.Speech.Results
{
    internal static class DictionaryHistoryWords
    {
        public static List<string> CollectWords(Obnoza.StreamResponse response)
        {
            List<string> words = new List<string>();
            Google.Protobuf.Collections.RepeatedField<Obnoza.DictionaryHistory> histories =
                response?.FeatureResult?.DictionaryHistories;
            if (histories == null || histories.Count == 0)
            {
                return words;
            }

            foreach (Obnoza.DictionaryHistory history in histories)
            {
                // Histories with no dictionary, or an empty word, are skipped.
                string word = history.Dictionary?.Word;
                if (!string.IsNullOrEmpty(word))
                {
                    words.Add(word);
                }
            }

            return words;
        }

        /// <summary>
        /// A null list gives an empty list. Duplicates are compared with the default case-sensitive
        /// string comparison.
        /// </summary>
        public static List<string> Distinct(List<string> words)
        {
            return words == null ? new List<string>() : words.Distinct().ToList();
        }
    }
}

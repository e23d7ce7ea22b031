/*
 * Renders the dictionary corrections applied to a response as a Japanese text block for debugging.
 * Build returns an empty string when there are no histories. Otherwise it writes a header line,
 * then one block per history according to its dictionary type, with a separator line after each
 * block.
 */
using System.Collections.Generic;
using System.Text;

namespace ZalreLia.Speech.Results
{
    internal static class DictionaryHistoryDebugFormatter
    {
        public static string Build(Obnoza.StreamResponse response)
        {
            Google.Protobuf.Collections.RepeatedField<Obnoza.DictionaryHistory> histories =
                response?.FeatureResult?.DictionaryHistories;
            if (histories == null || histories.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder debugText = new StringBuilder();
            debugText.AppendLine("---辞書適用ログ---");
            foreach (Obnoza.DictionaryHistory history in histories)
            {
                Obnoza.Dictionary dictionary = history.Dictionary;
                // Histories without a dictionary add nothing.
                if (dictionary == null)
                {
                    continue;
                }

                AppendDictionaryHistory(
                    debugText,
                    dictionary.Type,
                    dictionary.Word,
                    dictionary.Reading,
                    dictionary.SearchWord,
                    dictionary.Pattern);
            }

            // TrimEnd drops the trailing newline, so callers can append the text directly.
            return debugText.ToString().TrimEnd();
        }

        private static void AppendDictionaryHistory(
            StringBuilder builder,
            string type,
            string word,
            string reading,
            string searchWord,
            string pattern)
        {
            // For example, a "reading" entry with reading "abc" and word "X" writes the line
            // "読み辞書ヒット：abc->X". Types are compared case-sensitively, and unknown types add
            // nothing.
            if (string.Equals(type, "reading", System.StringComparison.Ordinal))
            {
                builder.AppendLine("🟩読み辞書🟩");
                builder.AppendLine($"読み辞書ヒット：{reading}->{word}");
                builder.AppendLine("----------------");
                return;
            }

            if (string.Equals(type, "string_replacement", System.StringComparison.Ordinal))
            {
                builder.AppendLine("🟦置換辞書🟦");
                builder.AppendLine($"【{word}】に置換");
                builder.AppendLine("----------------");
                return;
            }

            // A "regex_replacement" entry that carries a search word falls through every branch
            // and adds nothing.
            if (string.Equals(type, "regex_replacement", System.StringComparison.Ordinal)
                && string.IsNullOrEmpty(searchWord))
            {
                builder.AppendLine("🟨正規表現の置換🟨");
                builder.AppendLine($"【{word}】に変換");
                builder.AppendLine();
                builder.AppendLine($"使用した正規表現：{pattern}");
                builder.AppendLine("----------------");
                return;
            }

            if (string.Equals(type, "regex_search_replacement", System.StringComparison.Ordinal))
            {
                builder.AppendLine("🟥正規表現(置換辞書)の置換🟥");
                builder.AppendLine($"【{searchWord}】を【{word}】に変換");
                builder.AppendLine();
                builder.AppendLine($"使用した正規表現：{pattern}");
                builder.AppendLine("----------------");
            }
        }
    }
}

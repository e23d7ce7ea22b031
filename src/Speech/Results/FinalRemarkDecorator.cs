/*
 * Adds the dictionary debug block to a final remark when requested, with a newline between them.
 */
using Obnoza;

namespace ZalreLia.Speech.Results
{
    internal static class FinalRemarkDecorator
    {
        public static string AppendDictionaryDebugText(
            string remark,
            StreamResponse response,
            bool includeDictionaryDebug)
        {
            if (!includeDictionaryDebug)
            {
                return remark ?? string.Empty;
            }

            string dictionaryDebugText = DictionaryHistoryDebugFormatter.Build(response);
            // With debug text present, a null remark yields a leading newline, because null
            // concatenates as empty.
            return string.IsNullOrEmpty(dictionaryDebugText)
                ? remark ?? string.Empty
                : remark + "\n" + dictionaryDebugText;
        }
    }
}

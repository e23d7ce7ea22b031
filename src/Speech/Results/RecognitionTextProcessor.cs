/*
 * Turns a recognised transcript into caption text. It maps the language code, applies dictionary
 * replacement and, for Taiwan, script conversion, then returns the text with its language and the
 * matched dictionary words.
 */
namespace ZalreLia.Speech.Results;

using Obnoza;

internal static class RecognitionTextProcessor
{
    public static RecognitionTextProcessResult Process(
        StreamResponse response,
        RecognitionResultSnapshot result,
        Func<int, string> mapLanguage,
        DictionaryReplaceDelegate replaceByDictionary,
        Func<string, string> convertSimplifiedToTaiwan)
    {
        var dictionaryResults = DictionaryHistoryWords.CollectWords(response);
        var language = mapLanguage(result.DetectedLanguageCode);
        // The replacer may add to dictionaryResults through ref, so de-duplication runs afterwards
        // to cover words from both the response and the replacement.
        var remark = replaceByDictionary(result.Transcript, ref dictionaryResults, language);
        dictionaryResults = DictionaryHistoryWords.Distinct(dictionaryResults);
        // Conversion runs after dictionary replacement, so replaced words are converted as well.
        if (language == "taiwan")
        {
            remark = convertSimplifiedToTaiwan(remark);
        }

        return new RecognitionTextProcessResult
        {
            Remark = remark,
            Language = language,
            DictionaryResults = dictionaryResults,
        };
    }
}

internal sealed class RecognitionTextProcessResult
{
    public string Remark { get; set; } = string.Empty;

    public string Language { get; set; } = string.Empty;

    public List<string> DictionaryResults { get; set; } = new();
}

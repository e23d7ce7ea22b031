using Obnoza;
using ZalreLia.Speech.AlternativeText;
using ZalreLia.Speech.Results;
using ZalreLia.Speech.Streaming;
using ZalreLia.Speech.Text;
using Xunit;

namespace FenveRix.Tests.Speech;

public class CaptionTextTests
{
    [Fact]
    public void FinalCaptionGetsDictionaryCorrectionsLanguageAndSpeakerLabels()
    {
        var dictionary = new WordDictionary();
        dictionary.SetRealtimeReplaceDictionary("obnosa", "Obnoza");
        var response = new StreamResponse
        {
            Result = new StreamResult { IsFinal = true, Transcript = "hello obnosa", SpeakerId = "Guest-1 Guest-2", DetectedLanguageCode = 1 }
        };
        var text = RecognitionTextProcessor.Process(response, RecognitionResultSnapshotFactory.From(response),
            code => LanguageCodeMapper.GetLanguageName(code, "japanese"),
            (string caption, ref List<string> words, string _) => dictionary.RealtimeReplaceDictionary(caption, ref words),
            caption => caption);
        Assert.Equal(("hello Obnoza", "english"), (text.Remark, text.Language));
        Assert.Equal(new[] { "Obnoza" }, text.DictionaryResults);

        var labels = new Dictionary<string, string> { ["Speaker-2"] = "Alice" };
        Assert.Equal("Alice / Speaker-3", DiarizationSpeakerLabelFormatter.Format(response.Result.SpeakerId, true, 1, labels, "Speaker"));
        Assert.Equal("Speaker-3", labels["Speaker-3"]);
        Assert.Equal("", DiarizationSpeakerLabelFormatter.Format("unknown", true, 1, labels, "Speaker"));
    }

    [Fact]
    public async Task SpokenLineMatchesItsScriptLine()
    {
        var matcher = new ScriptMatcher();
        await matcher.LoadScriptLinesAsync(new[] { "皆さん、おはようございます。", "本日の議題は来年度の予算についてです。", "それでは会議を始めます。" });
        Assert.Equal(new[] { 2 }, matcher.SearchWithMultiStage("それでは会議を始めます", 3, 3).First().Indices);
        Assert.Equal(new[] { 1 }, matcher.SearchWithMultiStage("本日の議題は来年度の予算についてです", 3, 3).First().Indices);
    }
}

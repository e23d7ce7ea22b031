/*
 * Drives pieces of the caption pipeline: a recognizer fed two stream results, a matcher that maps
 * spoken lines to script lines, Chinese script conversion, and a user dictionary whose regex rule
 * is loaded through reflection. Each test builds its own objects, so no state passes between
 * tests, though the assembly-wide setting still runs them one at a time.
 */
using System.Reflection;
using Obnoza;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Speech.RenlaNorRecognition;
using ZalreLia.Speech.AlternativeText;
using ZalreLia.Speech.Text;
using Xunit;

namespace FenveRix.Tests.Speech;

public class CaptionTextTests
{
    [Fact]
    public void RecognizerHandsInterimThenCorrectedFinalCaptionToTheBoard()
    {
        // As in a mixer slot, no recording-time handler is set.
        var speech = new SpeechToTextRENLANOR(new RecordingSetting { Lang = (int)LangEnumes.jp, IsDiarization = true }, false, false);
        // Maps the recognized spelling to the display spelling, which the asserts expect in the
        // streamed text, in the final text and in the final's word list.
        speech.SetRealtimeDictionary("obnosa", "Obnoza");
        // The raw speaker string "Guest-1 Guest-2" is expected to come out as "Speaker-1 / Alice",
        // with the second label shown through this map.
        speech.labelMap["Speaker-2"] = "Alice";
        var streamed = new List<(string Text, int Status, string? Id)>();
        var finals = new List<(string Text, string? Language, string? Id, string Speaker, List<string>? Words, string? DisplayId)>();
        speech.StreamingTextHandler = (text, status, _, _, id) => streamed.Add((text, status, id));
        speech.FinalTextAcceptedHandler = (text, _, language, id, speaker, words, displayId) =>
        {
            finals.Add((text!, language, id, speaker, words, displayId));
            return true;
        };

        // Both results share the transcript, result id and speaker, so only IsFinal decides
        // whether the recognizer streams an interim caption or hands over a final one.
        StreamResponse Result(bool isFinal) => new()
        {
            Result = new StreamResult { IsFinal = isFinal, Transcript = "hello obnosa", ResultId = "r1", SpeakerId = "Guest-1 Guest-2", DetectedLanguageCode = 1 }
        };
        Thread.Sleep(250); // interim text goes out at most every 200 ms
        speech.onNext(Result(false));
        speech.onNext(Result(true));

        Assert.Equal("hello Obnoza", streamed[0].Text);
        // Status 2 marks the interim caption; the last streamed entry, checked below, has status 1
        // and empty text.
        Assert.Equal(2, streamed[0].Status);
        var final = Assert.Single(finals);
        Assert.Equal(("hello Obnoza", "english", "r1", "Speaker-1 / Alice"), (final.Text, final.Language, final.Id, final.Speaker));
        Assert.Equal(new[] { "Obnoza" }, final.Words);
        // The final replaces the interim caption in the same display slot, which is then cleared.
        Assert.Equal(streamed[0].Id, final.DisplayId);
        Assert.Equal(("", 1), (streamed[^1].Text, streamed[^1].Status));
    }

    [Fact]
    public async Task SpokenLineMatchesItsScriptLine()
    {
        var matcher = new ScriptMatcher();
        await matcher.LoadScriptLinesAsync(new[] { "皆さん、おはようございます。", "本日の議題は来年度の予算についてです。", "それでは会議を始めます。" });
        // Indices are zero-based script positions, and the spoken text matches even though it
        // lacks the script line's closing punctuation.
        Assert.Equal(new[] { 2 }, matcher.SearchWithMultiStage("それでは会議を始めます", 3, 3).First().Indices);
        Assert.Equal(new[] { 1 }, matcher.SearchWithMultiStage("本日の議題は来年度の予算についてです", 3, 3).First().Indices);
    }

    [Fact]
    public void ChineseScriptConvertsBothWaysWithTheRegionalForms()
    {
        Assert.Equal("這裏爲什麼沒有電話", OpenCCHelper.ToTraditionalFromSimplified("这里为什么没有电话"));
        Assert.Equal("這裡為什麼沒有電話", OpenCCHelper.ToTaiwanFromSimplified("这里为什么没有电话"));
        Assert.Equal("他説這裏為什麼", OpenCCHelper.ToHongKongFromSimplified("他说这里为什么"));
        Assert.Equal("这里为什么没有电话", OpenCCHelper.ToSimplifiedFromTraditional("這裡為什麼沒有電話"));
        Assert.Equal("他说这里只有一只", OpenCCHelper.ToSimplifiedFromTraditional("他説這裏只有一隻"));
    }

    [Fact]
    public void RegexSearchRuleRewritesEachMatchFromItsOwnText()
    {
        var dictionary = new WordDictionary();
        // The regex rule loader is private, so it is invoked by name; renaming it or changing its
        // two parameters breaks this test at run time rather than at compile time.
        typeof(WordDictionary).GetMethod("_UpdateRegExSearchDictionary", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(dictionary, [new DictionaryGroupItem { word = "話", reading = @"[第\d+回]>[回]", enable = true }, true]);
        var words = new List<string>();
        // Each match of the bracketed pattern gets its 回 replaced by 話 while keeping that match's
        // own digit, so 1 and 2 both survive.
        Assert.Equal("第1話と第2話", dictionary.ReplaceDictionaryOnlyUser("第1回と第2回", ref words));
    }
}

/*
 * Tests the AI layer by sending ChatGPTManage and YyTranslationProtocol requests through a message
 * handler that records each request with its body and answers from a function, so a test can check
 * both the JSON sent and how replies, failures and streamed events are read back. Several tests
 * swap the static ChatGPTManage.CreateClient factory before calling in, and one points it at
 * StandInServer's client factory instead. The quota test redirects AppConfig's roaming file to a
 * fresh temp path and then reads and writes the encrypted save data there.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using FenveRix.Tests.Servers;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services.AI;
using Xunit;
using static ZalreLia.Models.GetRemarkListWithTranslationModel;

namespace FenveRix.Tests.AI;

/// <summary>
/// xUnit never runs test classes of one named collection in parallel, which matters because the
/// quota test changes the static AppConfig.RoamingFileName.
/// </summary>
[Collection("AppConfig paths")]
public class AiServiceTests
{
    /// <summary>Answers for the AI services: records each request and replies with answer.</summary>
    private sealed class StandIn(Func<string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Requests are kept in arrival order, so Single() in a test also proves that exactly one
        /// HTTP call was made.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The body is read before answer runs, and a request with no content gives "", so
            // answer always receives a string.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
            Requests.Add((request, body));
            return answer(body);
        }
    }

    private static HttpResponseMessage Reply(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8) };

    /// <summary>
    /// Builds a finished Responses-style reply with one message output holding one output_text
    /// part; Completed("x") gives
    /// {"status":"completed","output":[{"type":"message","content":[{"type":"output_text","text":"x"}]}]}.
    /// </summary>
    private static string Completed(string text) =>
        JsonSerializer.Serialize(new { status = "completed", output = new object[] { new { type = "message", content = new[] { new { type = "output_text", text } } } } });

    [Fact]
    public void SummaryInputKeepsSpokenRemarksAndFlagsTheLimit()
    {
        // Only the first remark shows up in the input: its time of day is taken from speeched_at
        // and the keyboard mark with its space is removed. The other three add nothing, so count
        // comes out as 1.
        var remarks = new List<Remark>
        {
            new() { remark_type = 0, speeched_at = "2024-05-01T10:15:30", user_name = "Ann", content = "⌨\uFE0F hello" },
            new() { remark_type = 6, user_name = "Ann", content = "photo.png" },
            new() { remark_type = 10, user_name = "", content = "AI要約結果\n▶ old" },
            new() { remark_type = 0, user_name = "Bob", content = " " },
        };
        Assert.Equal("10:15:30 Ann: hello", ChatGPTManage.BuildSummaryInput(remarks, false, out var exceeds, out var count));
        Assert.False(exceeds);
        Assert.Equal(1, count);

        // A single 100000-character remark is enough to push the input past its limit, so exceeds
        // turns true.
        remarks.Add(new Remark { remark_type = 0, user_name = "Bob", content = new string('a', 100000) });
        ChatGPTManage.BuildSummaryInput(remarks, false, out exceeds, out _);
        Assert.True(exceeds);
    }

    [Fact]
    public void PromptFilesRoundTripAndTheChosenPromptIsUsed()
    {
        // A fresh GUID folder guarantees that no prompt file exists yet, and loading a missing
        // file still yields one prompt item.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "prompts.json");
        Assert.Single(ChatGPTManage.LoadSubtitlePrompt(path).Items);

        // SelectedIndex 2 with two items ends up choosing the second prompt, "二番目", as the assert
        // below shows.
        var setting = new PromptSetting
        {
            Items = [new NamedPrompt { Name = "A", Text = "first" }, new NamedPrompt { Name = "B", Text = "二番目" }],
            SelectedIndex = 2,
        };
        Assert.True(ChatGPTManage.SavePrompt(path, setting));
        // CreatePrompt runs after the save, and the following assert shows it leaves the saved
        // choice in place.
        ChatGPTManage.CreatePrompt(path);
        Assert.Equal("二番目", ChatGPTManage.GetCurrentPrompt(ChatGPTManage.LoadPrompt(path)));
    }

    [Fact]
    public async Task TranslationRequestCarriesProtocolCodesAndReadsTheFirstText()
    {
        // The first translation is only a space, so the expected "Hello" shows that blank texts
        // are skipped.
        var standIn = new StandIn(_ => Reply("[{\"translations\":[{\"text\":\" \"},{\"text\":\"Hello\"}]}]"));
        var text = await YyTranslationProtocol.TranslateAsync(new HttpClient(standIn), "tok", "こんにちは",
            YyTranslationProtocol.LanguageCode("japanese"), YyTranslationProtocol.LanguageCode("uk"), CancellationToken.None);

        Assert.Equal("Hello", text);
        var (request, body) = standIn.Requests.Single();
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        using var json = JsonDocument.Parse(body);
        // The body carries the source code in from and the target in to, so "japanese" maps to
        // "ja" and "uk" maps to "en".
        Assert.Equal(("こんにちは", "en", "ja"), (json.RootElement.GetProperty("texts")[0].GetString(),
            json.RootElement.GetProperty("to")[0].GetString(), json.RootElement.GetProperty("from").GetString()));
    }

    [Fact]
    public async Task SummaryRequestIsBuiltFromRemarksAndTheAnswerReadBack()
    {
        // The replies are dequeued one per request, in order: a completed answer, an answer cut
        // off at max_output_tokens, and a 429 with a 7-second Retry-After.
        var answers = new Queue<HttpResponseMessage>(
        [
            Reply(Completed("▶ 決定")),
            Reply("{\"status\":\"incomplete\",\"incomplete_details\":{\"reason\":\"max_output_tokens\"}}"),
            new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = new(TimeSpan.FromSeconds(7)) } },
        ]);
        var standIn = new StandIn(_ => answers.Dequeue());
        ChatGPTManage.CreateClient = _ => new HttpClient(standIn);
        var remarks = new List<Remark> { new() { user_name = "Ann", content = "来週リリースします" } };

        var result = await ChatGPTManage.RequestSummaryResultAsync(remarks, CancellationToken.None, "議事録にして");
        Assert.True(result.TryGetText(out _));
        // CompleteMiniSummary puts the "AI要約結果" line in front of the returned text.
        Assert.Equal("AI要約結果\n▶ 決定", ChatGPTManage.CompleteMiniSummary(result));
        var (request, body) = standIn.Requests.Single();
        Assert.Equal(ChatGPTManage.TextEndpoint, request.RequestUri!.ToString());
        Assert.True(request.Headers.Contains("api-key"));
        using var json = JsonDocument.Parse(body);
        Assert.Equal("議事録にして", json.RootElement.GetProperty("instructions").GetString());
        // Without speeched_at the remark is written as "name: content", with no time in front.
        Assert.Equal("Ann: 来週リリースします", json.RootElement.GetProperty("input").GetString());
        Assert.False(json.RootElement.GetProperty("stream").GetBoolean());

        var cut = await ChatGPTManage.RequestSummaryResultAsync(remarks, CancellationToken.None, "p");
        Assert.Equal(MiniSummaryFailure.OutputTokenLimit, cut.Failure);
        // A cut-off answer is reported as OutputTokenLimit, and the meeting summary built from it
        // is empty.
        Assert.Equal("", ChatGPTManage.CompleteMeetingSummary(cut));
        var busy = await ChatGPTManage.RequestSummaryResultAsync(remarks, CancellationToken.None, "p");
        Assert.Equal((MiniSummaryFailure.RateLimited, TimeSpan.FromSeconds(7)), (busy.Failure, busy.RetryAfter));
    }

    [Fact]
    public async Task LiveSummaryStreamsPiecesThenTheCompletedText()
    {
        // Server-sent events are split by blank lines. The first event also has an event: line,
        // while the others are data only, and the last one carries the whole completed response.
        var events = string.Join("\n\n",
            "event: response.output_text.delta\ndata: {\"type\":\"response.output_text.delta\",\"delta\":\"今日は\"}",
            "data: {\"type\":\"response.output_text.delta\",\"delta\":\"晴れ\"}",
            "data: {\"type\":\"response.completed\",\"response\":" + Completed("今日は晴れ") + "}");
        ChatGPTManage.CreateClient = _ => new HttpClient(new StandIn(_ => Reply(events)));
        var pieces = new List<string>();

        var result = await ChatGPTManage.CreateLunaSummaryClient().RequestStreamingAsync(
            "{}", "system", piece => { pieces.Add(piece); return Task.CompletedTask; }, CancellationToken.None);

        // Each delta reaches the callback in order, while the final text is read from the
        // completed event.
        Assert.Equal(["今日は", "晴れ"], pieces);
        Assert.True(result.TryGetText(out var text));
        Assert.Equal("今日は晴れ", text);
    }

    [Fact]
    public async Task TranslationAndMiniSummaryComeBackFromTheStandIn()
    {
        using var server = new StandInServer();
        StandInServer.SignIn();
        // Requests go through the app's own client factory, so the text StandInServer sends back
        // reaches the asserts unchanged.
        ChatGPTManage.CreateClient = endpoint => ApiContext.ApiHttpClientFactory.CreateHttpClient(endpoint);

        Assert.Equal("[en] こんにちは", await ChatGPTManage.RequestTranslation("こんにちは", "japanese", "english"));
        var summary = ChatGPTManage.RequestChatGPTResult("はい\n来週の金曜日にリリースします\nテストは今週中に終えます\n");
        Assert.Equal("AI要約結果\n▶ はい\n▶ 来週の金曜日にリリースします\n▶ テストは今週中に終えます", ChatGPTManage.CompleteMiniSummary(summary));
    }

    [Fact]
    public void QuotaRefusesPastTheDailyAndMonthlyLimits()
    {
        // A fresh roaming path makes the save data start empty, which keeps this test away from
        // any real counts.
        AppConfig.RoamingFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var settings = SeltaVia.YYAppSettingData;
        // The limits are doubles in the settings, so the counts are cast to int before they are
        // stored.
        void Counts(double day, double month) => EncryptedObnoZaDataManager.Update<ObnoZaSaveData>("savedata", data =>
        {
            data.chatGPTDay = (int)day;
            data.chatGPTMonth = (int)month;
        });

        // Counts exactly at both limits are still allowed; only going over a limit refuses.
        Counts(settings.chatGPTCountPerDay, settings.chatGPTCountPerMonth);
        Assert.True(AiUsageLimitService.Check().IsAllowed);
        Counts(settings.chatGPTCountPerDay + 1, 0);
        Assert.Equal((false, MessageDefault.LimitChatgptDay), (AiUsageLimitService.Check().IsAllowed, AiUsageLimitService.Check().Message));
        // With both counts over their limits, the monthly message is the one reported.
        Counts(settings.chatGPTCountPerDay + 1, settings.chatGPTCountPerMonth + 1);
        Assert.Equal(MessageDefault.LimitChatgptMonth, AiUsageLimitService.Check().Message);
        // Increment still adds one to both counts after a refusal, taking each from limit+1 to
        // limit+2.
        AiUsageLimitService.Increment();
        var saved = EncryptedObnoZaDataManager.Load<ObnoZaSaveData>("savedata")!;
        Assert.Equal(((int)settings.chatGPTCountPerDay + 2, (int)settings.chatGPTCountPerMonth + 2), (saved.chatGPTDay, saved.chatGPTMonth));
    }

    [Fact]
    public void GraphicRecordingTranscriptReportsChangesAndEnoughContent()
    {
        // Remarks are matched by id: id 2 has new text (corrected), id 3 is gone (removed), id 4
        // is new (added), and the blank id 5 is not reported.
        var before = new GraphicRecordingTranscript([new(1, "a"), new(2, "b"), new(3, "c")]);
        var after = new GraphicRecordingTranscript([new(1, "a"), new(2, "B"), new(4, "d"), new(5, " ")]);

        Assert.Equal("{\"added\":[\"d\"],\"corrected\":[{\"previous\":\"b\",\"current\":\"B\"}],\"removed\":[\"c\"]}", after.ChangesSince(before));
        // No changes give an empty string rather than an empty JSON object.
        Assert.Equal("", after.ChangesSince(after));
        Assert.False(after.HasEnoughContent);
        // Five remarks of 100 characters are enough and five of 99 are not, so the threshold falls
        // between those two sizes.
        Assert.True(new GraphicRecordingTranscript(Enumerable.Range(1, 5).Select(id => new GraphicRecordingRemark(id, new string('x', 100)))).HasEnoughContent);
        Assert.False(new GraphicRecordingTranscript(Enumerable.Range(1, 5).Select(id => new GraphicRecordingRemark(id, new string('x', 99)))).HasEnoughContent);
    }
}

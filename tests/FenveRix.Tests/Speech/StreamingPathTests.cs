/*
 * Exercises the streaming recogniser's parts one at a time: the config and headers built from a
 * recording setting, the bounded send queue, the response loop, graceful stop, error handling and
 * reconnect backoff. Small in-memory fakes stand in for the gRPC request and response streams.
 * Private members of SpeechToTextRENLANOR are set and invoked through reflection, so the stop and
 * backoff logic run without a real call.
 */
using System.Reflection;
using Google.Protobuf;
using Grpc.Core;
using Obnoza;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Speech.RenlaNorRecognition;
using ZalreLia.Speech.Streaming;
using Xunit;

namespace FenveRix.Tests.Speech;

public class StreamingPathTests
{
    /// <summary>
    /// Stands in for the request stream and keeps every message in write order.
    /// </summary>
    private sealed class RecordingWriter : IClientStreamWriter<StreamRequest>
    {
        public List<StreamRequest> Written { get; } = new();
        public WriteOptions? WriteOptions { get; set; }
        public Task WriteAsync(StreamRequest message) { Written.Add(message); return Task.CompletedTask; }
        public Task CompleteAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Plays back a fixed list of steps. A response becomes Current, and an exception step makes
    /// MoveNext fail with that exception.
    /// </summary>
    private sealed class ScriptedReader(params object[] steps) : IAsyncStreamReader<StreamResponse>
    {
        /// <summary>
        /// Starts at -1 because MoveNext advances before Current is read.
        /// </summary>
        private int index = -1;
        public StreamResponse Current => (StreamResponse)steps[index];
        public Task<bool> MoveNext(CancellationToken cancellationToken)
        {
            // Past the last step the stream reports its end with false, not an error.
            if (++index >= steps.Length) return Task.FromResult(false);
            return steps[index] is Exception error ? Task.FromException<bool>(error) : Task.FromResult(true);
        }
    }

    [Fact]
    public void ConfigAndCallHeadersFollowTheRecordingSetting()
    {
        var setting = new RecordingSetting
        {
            Lang = (int)LangEnumes.jp, TranslationLang = (int)LangEnumes.en, IsTranslationEnable = true,
            IsAutoLangDetect = true, IsDiarization = true, Separation = 2
        };
        var config = StreamingConfigBuilder.Build(setting, "LINEAR16", 16000, true, 10, 11, true).Config;
        // With this Japanese-to-English setting, the config carries language code 4, model 11 and
        // an 800 ms segmentation silence timeout.
        Assert.Equal((4, 11, 800), (config.LanguageCode, config.Model, config.SegmentationSilenceTimeoutMs));
        // The auto-detect list puts the recognition language's code 4 first, followed by 1.
        Assert.Equal(new[] { 4, 1 }, config.AutoDetectLanguageCodes);

        // Choosing endpoint "1" switches the model to 1 and turns auto-detect off, even though
        // IsAutoLangDetect is still true.
        setting.SelectedSpeechEndpointId = "1";
        var google = StreamingConfigBuilder.Build(setting, "LINEAR16", 16000, true, 10, 11, true).Config;
        Assert.Equal(1, google.Model);
        Assert.False(google.EnableAutoDetectLanguage);

        // 600 phrases with a limit of 499 leave 499 phrases in one context and set WasTrimmed.
        var phrases = PhraseListConfigBuilder.Build(Enumerable.Range(0, 600).Select(i => $"word{i}").ToList(), 499);
        Assert.Equal(499, phrases.Config.PhraseContexts.Single().Phrases.Count);
        Assert.True(phrases.WasTrimmed);
        config.PhraseContexts.Add(phrases.Config.PhraseContexts);
        var headers = StreamingConfigBuilder.BuildMetadata(config, "token", "group-7");
        Assert.Equal("Bearer token", headers.GetValue("authorization"));
        Assert.Equal("group-7", headers.GetValue("yyapis-group-id"));
        // The phrases are kept out of the JSON config header, which parses back with no phrase
        // contexts.
        Assert.Empty(JsonParser.Default.Parse<StreamingConfig>(headers.GetValue("x-streaming-config")).PhraseContexts);
        // Building the headers leaves the caller's config unchanged: it still holds its one phrase
        // context.
        Assert.Single(config.PhraseContexts);
    }

    [Fact]
    public async Task SendQueueWritesInOrderAndDropsWhenFullOrClosed()
    {
        // This queue is never started, so nothing drains it: the first item fills capacity 1 and
        // the second is refused.
        var full = new GrpcSendQueue(1, _ => { });
        Assert.True(full.TryAdd(_ => Task.CompletedTask));
        Assert.False(full.TryAdd(_ => Task.CompletedTask));

        var writer = new RecordingWriter();
        var queue = new GrpcSendQueue(8, _ => { });
        queue.Start(writer, CancellationToken.None);
        Assert.True(queue.TryAdd(w => w.WriteAsync(new StreamRequest { StreamingConfig = new StreamingConfig { Model = 10 } })));
        Assert.True(queue.TryAdd(w => w.WriteAsync(new StreamRequest { Audiobytes = ByteString.CopyFrom(1, 2) })));
        // After CompleteAdding every TryAdd is refused, while items already queued are still
        // written.
        queue.CompleteAdding();
        Assert.False(queue.TryAdd(_ => Task.CompletedTask));
        // Waits until the queued writes have reached the writer, so the checks below see both of
        // them in the order they were added.
        await queue.WaitForCompletionAsync();
        Assert.Equal(10, writer.Written[0].StreamingConfig.Model);
        Assert.Equal(2, writer.Written[1].Audiobytes.Length);
    }

    [Fact]
    public async Task ResponseLoopDeliversResultsInOrderThenReportsTheStreamError()
    {
        var seen = new List<string>();
        var connected = new List<bool>();
        Exception? error = null;
        bool completed = false;
        // Two responses, then an Unavailable RpcException, as if the server had gone down
        // mid-stream.
        var reader = new ScriptedReader(new StreamResponse { ResultId = "a" }, new StreamResponse { ResultId = "b" },
            new RpcException(new Grpc.Core.Status(StatusCode.Unavailable, "down")));
        // Each response reaches the handler in read order, connection state is reported as true
        // and then false, and the exception goes to the error callback.
        await GrpcResponseLoop.StartAsync(reader, CancellationToken.None, () => false, connected.Add,
            response => { seen.Add(response.ResultId); return Task.CompletedTask; }, () => completed = true, e => error = e);
        Assert.Equal(new[] { "a", "b" }, seen);
        Assert.Equal(new[] { true, false }, connected);
        Assert.Equal(StatusCode.Unavailable, Assert.IsType<RpcException>(error).StatusCode);
        // A stream that fails does not also report normal completion.
        Assert.False(completed);

        // An empty reader ends the stream normally, and only then is the completion callback run.
        await GrpcResponseLoop.StartAsync(new ScriptedReader(), CancellationToken.None, () => false, _ => { },
            _ => Task.CompletedTask, () => completed = true, e => error = null);
        Assert.True(completed);
    }

    /// <summary>The server end of one call: it answers its last final only once the request stream is completed.</summary>
    private sealed class HalfCloseServer : IClientStreamWriter<StreamRequest>, IAsyncStreamReader<StreamResponse>
    {
        /// <summary>
        /// Continuations run asynchronously so that CompleteAsync does not run the waiting reader
        /// inline on the writer's thread.
        /// </summary>
        private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int reads;
        public List<StreamRequest> Written { get; } = new();
        public WriteOptions? WriteOptions { get; set; }
        /// <summary>
        /// Always the same final result, so the test can tell whether it was read.
        /// </summary>
        public StreamResponse Current { get; } = new() { ResultId = "last", Result = new StreamResult { IsFinal = true } };
        public Task WriteAsync(StreamRequest message) { Written.Add(message); return Task.CompletedTask; }
        public Task CompleteAsync() { closed.TrySetResult(); return Task.CompletedTask; }
        /// <summary>
        /// Blocks until the request stream is completed, then yields one response and reports the
        /// end on the next call. The token lets cancellation break the wait.
        /// </summary>
        public async Task<bool> MoveNext(CancellationToken token) { await closed.Task.WaitAsync(token); return reads++ == 0; }
    }

    [Fact]
    public async Task StopCompletesTheRequestStreamAndTakesTheLastFinalBeforeCancelling()
    {
        using var speech = new SpeechToTextRENLANOR(new RecordingSetting(), false, false) { isStreaming = true };
        var server = new HalfCloseServer();
        var cts = new CancellationTokenSource();
        var queue = new GrpcSendQueue(8, _ => { });
        queue.Start(server, cts.Token);
        queue.TryAdd(w => w.WriteAsync(new StreamRequest { Audiobytes = ByteString.CopyFrom(1, 2) }));
        var seen = new List<string>();
        bool ended = false;
        // These private fields are the live call, its send queue, its cancellation source and its
        // response task. Setting them by reflection makes the stop act on the fake server, whose
        // request and response streams are both the HalfCloseServer object.
        var fields = new Dictionary<string, object>
        {
            ["_call"] = new AsyncDuplexStreamingCall<StreamRequest, StreamResponse>(server, server,
                Task.FromResult(new Metadata()), () => Grpc.Core.Status.DefaultSuccess, () => new Metadata(), () => { }),
            ["_sendQueue"] = queue, ["_cts"] = cts,
            ["_rxTask"] = GrpcResponseLoop.StartAsync(server, cts.Token, () => cts.IsCancellationRequested, _ => { },
                response => { seen.Add(response.ResultId); return Task.CompletedTask; }, () => ended = true, _ => { })
        };
        foreach (var (name, value) in fields)
            typeof(SpeechToTextRENLANOR).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(speech, value);

        // Invokes the private stop with a null argument and awaits the Task it returns.
        await (Task)typeof(SpeechToTextRENLANOR).GetMethod("GracefulStopAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(speech, [null])!;
        // The queued audio was flushed exactly once before the request stream was completed.
        Assert.Equal(2, server.Written.Single().Audiobytes.Length);
        // "last" is only served after CompleteAsync. Had the token been cancelled first, WaitAsync
        // in MoveNext would have thrown and the final would be lost.
        Assert.Equal(new[] { "last" }, seen);
        // The response loop ended through its completion path, not through an error.
        Assert.True(ended);
    }

    [Fact]
    public void StreamRejectionStopsRecognitionWhileAnOutageReconnects()
    {
        using var speech = new SpeechToTextRENLANOR(new RecordingSetting(), false, false) { isMicOff = false };
        var notices = new List<string>();
        var modes = new List<ZalreLia.Speech.RecognitionMicIndicatorMode>();
        var states = new List<ZalreLia.Audio.Mixer.MixerInputState>();
        speech.UserNotificationHandler = (message, closed) => { notices.Add(message); closed?.Invoke(); };
        speech.MicIndicatorHandler = state => modes.Add(state.Mode);
        speech.MixerStateChangedHandler = states.Add;

        // Unavailable counts as an outage: the mixer shows Reconnecting and the mic stays on.
        speech.onError(new RpcException(new Grpc.Core.Status(StatusCode.Unavailable, "down")));
        Assert.Equal(new[] { ZalreLia.Audio.Mixer.MixerInputState.Reconnecting }, states);
        Assert.False(speech.isMicOff);

        // PermissionDenied is a rejection: recognition stops by turning the mic off.
        speech.onError(new RpcException(new Grpc.Core.Status(StatusCode.PermissionDenied, "no")));
        Assert.True(speech.isMicOff);
        Assert.Equal(ZalreLia.Speech.RecognitionMicIndicatorMode.MicOff, modes.Single());
        Assert.Equal(2, notices.Count);
        // The rejection adds no mixer state, so the Reconnecting entry is still the only one.
        Assert.Single(states);
    }

    [Fact]
    public void ReconnectDelayDoublesFromItsBaseUpToTheCap()
    {
        // GetReconnectDelay is private and static, so it is invoked by reflection with a status
        // code and an attempt number.
        var delay = typeof(SpeechToTextRENLANOR).GetMethod("GetReconnectDelay", BindingFlags.NonPublic | BindingFlags.Static)!;
        double Ms(StatusCode code, int attempt) => ((TimeSpan)delay.Invoke(null, [code, attempt])!).TotalMilliseconds;
        // Each range allows up to 249 ms above the exact value. For Unavailable the base is 300 ms
        // and doubles on each attempt: 300 at attempt 1, 1200 at attempt 3, and 300·2⁸ = 76800 at
        // attempt 9, capped to 4000.
        Assert.InRange(Ms(StatusCode.Unavailable, 1), 300, 549);
        Assert.InRange(Ms(StatusCode.Unavailable, 3), 1200, 1449);
        Assert.InRange(Ms(StatusCode.Unavailable, 9), 4000, 4249);
        // ResourceExhausted starts at 1500 ms, and at attempt 5, 1500·16 = 24000 is capped to
        // 10000.
        Assert.InRange(Ms(StatusCode.ResourceExhausted, 1), 1500, 1749);
        Assert.InRange(Ms(StatusCode.ResourceExhausted, 5), 10000, 10249);
    }
}

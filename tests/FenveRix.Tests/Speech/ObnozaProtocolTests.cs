/*
 * Pins the wire contract of the generated speech protobuf and gRPC types. Messages are serialized,
 * their field numbers are read back with a raw tag scanner, and they are round-tripped through
 * both binary and JSON. A second test points a gRPC client at an in-process HTTP handler that
 * captures the outgoing request and answers 404, so the route and metadata can be checked without
 * a server.
 */
using System.Net;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Obnoza;
using Xunit;

namespace FenveRix.Tests.Speech;

public class ObnozaProtocolTests
{
    [Fact]
    public void StreamMessagesKeepTheSchemaFieldNumbers()
    {
        var request = new StreamRequest
        {
            Audiobytes = ByteString.CopyFrom(1, 2, 3),
            StreamingConfig = new StreamingConfig
            {
                Encoding = "LINEAR16",
                LanguageCode = 4,
                Model = 10,
                SegmentationSilenceTimeoutMs = 300,
                CustomSpeechEndpointId = "ep",
                AutoDetectLanguageCodes = { 4, 1 },
                PhraseContexts = { new PhraseContext { Phrases = { new Phrase { Value = "Obnoza" } } } },
                CustomSpeechEndpoints = { new CustomSpeechEndpoint { EndpointId = "ep", LanguageCode = 4 } }
            }
        };

        var bytes = request.ToByteArray();

        // Compares the first six serialized bytes literally, which fixes where the audio payload
        // sits in the encoding.
        Assert.Equal(new byte[] { 0x0A, 3, 1, 2, 3, 0x12 }, bytes[..6]);
        // One number for each config field set above, in the order the serializer writes them;
        // renumbering any schema field changes this list.
        Assert.Equal(new[] { 1, 3, 5, 10, 12, 13, 91, 92 }, FieldNumbers(request.StreamingConfig.ToByteArray()));
        var parsed = StreamRequest.Parser.ParseFrom(bytes);
        Assert.Equal(request, parsed);
        // The timeout field tracks presence, and that flag must survive parsing.
        Assert.True(parsed.StreamingConfig.HasSegmentationSilenceTimeoutMs);
        // The x-streaming-config header carries the config as JSON text.
        Assert.Equal(request.StreamingConfig, JsonParser.Default.Parse<StreamingConfig>(request.StreamingConfig.ToString()));

        var response = new StreamResponse
        {
            EventType = DalveTecEventType.SpeechRecognized,
            ResultId = "r1",
            FeatureEventType = FeatureEventType.FeatureConnected,
            Result = new StreamResult
            {
                IsFinal = true,
                Transcript = "hello world",
                Words = { new WordInfo { StartTime = 1.25, EndTime = 1.5, Word = "hello" } },
                DetectedLanguageCode = 1,
                Offset = 1200,
                Duration = 800
            }
        };

        bytes = response.ToByteArray();

        // Only the fields set above appear at the top level; the nested result's fields are
        // checked separately on their own bytes.
        Assert.Equal(new[] { 2, 5, 6, 92 }, FieldNumbers(bytes));
        Assert.Equal(new[] { 1, 2, 3, 8, 10, 11 }, FieldNumbers(response.Result.ToByteArray()));
        var parsedResponse = StreamResponse.Parser.ParseFrom(bytes);
        Assert.Equal(response, parsedResponse);
        // The word timings are doubles and must come back exactly after parsing.
        Assert.Equal(1.5, parsedResponse.Result.Words[0].EndTime);
    }

    [Fact]
    public async Task ClientStreamsToTheServiceMethodTheSchemaNames()
    {
        var handler = new RecordingHandler();
        using var channel = GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions { HttpHandler = handler });
        var client = new DalveTec.DalveTecClient(channel);

        using var call = client.RecognizeStream(new Metadata { { "authorization", "Bearer t" } });
        // Awaiting the first response makes the client send the request and read the 404 reply,
        // which surfaces as an RpcException; by then the handler holds the request.
        await Assert.ThrowsAsync<RpcException>(() => call.ResponseStream.MoveNext(CancellationToken.None));

        // The gRPC path is package.service/method as named in the schema, independent of the C#
        // client class name.
        Assert.Equal("/yysystem.YYSpeech/RecognizeStream", handler.Request!.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer t", handler.Request.Headers.GetValues("authorization").Single());
    }

    private static int[] FieldNumbers(byte[] bytes)
    {
        // Reads tag after tag until ReadTag returns 0 at the end of input, skipping each field's
        // value; a field written more than once is listed once per occurrence.
        var input = new CodedInputStream(bytes);
        var numbers = new List<int>();
        for (uint tag; (tag = input.ReadTag()) != 0; input.SkipLastField())
            numbers.Add(WireFormat.GetTagFieldNumber(tag));
        return numbers.ToArray();
    }

    /// <summary>
    /// Captures the request the gRPC client sends and replies with an HTTP/2 404, so the call fails
    /// at once without any network.
    /// </summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { Version = HttpVersion.Version20 });
        }
    }
}

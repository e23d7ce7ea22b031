/*
 * Stand-in for the speech server's one call, /yysystem.YYSpeech/RecognizeStream, bound by hand
 * from the program's own messages and descriptor. It admits a call only with a bearer token that
 * get/yyapis/token issued and that has not expired, reads the x-streaming-config header, and takes
 * streaming_config messages (the program sends one first when it has phrase hints; one in
 * mid-stream restarts the offsets at 0). It recognises nothing: it reads the 16 kHz 16-bit mono PCM
 * in 20 ms frames, opens an utterance at the first loud frame, cuts it after the config's silence
 * timeout of quiet frames or when no audio arrives for that long past the end of the audio last
 * received, and describes each utterance by its length and loudness.
 * Interim results go out while an utterance grows, a final one when it ends, and the last final
 * when the program completes its request stream.
 */
using System.Globalization;
using Google.Protobuf;
using Grpc.Core;
using Obnoza;

namespace ServiceStandIn;

[BindServiceMethod(typeof(SpeechRecognizer), nameof(BindService))]
internal class SpeechRecognizer(StandInState state)
{
    private const int BytesPerMillisecond = 32;
    private const int FrameBytes = 640;
    private const int FrameMilliseconds = FrameBytes / BytesPerMillisecond;
    /// <summary>Frames whose RMS reaches this (about -40 dBFS) count as speech.</summary>
    private const double SpeechRms = 328;
    /// <summary>Used when the config asks for no silence timeout (the models other than 10 and 11).</summary>
    private const int DefaultSilenceTimeoutMs = 500;
    private const int DiarizationModel = 11;
    /// <summary>Utterances within this many dB of a known speaker's level are given to that speaker.</summary>
    private const double SpeakerLevelSpreadDb = 6;

    private static readonly Method<StreamRequest, StreamResponse> RecognizeStreamMethod = new(
        MethodType.DuplexStreaming,
        DalveTec.Descriptor.FullName,
        nameof(RecognizeStream),
        Marshallers.Create(message => message.ToByteArray(), StreamRequest.Parser.ParseFrom),
        Marshallers.Create(message => message.ToByteArray(), StreamResponse.Parser.ParseFrom));

    public static void BindService(ServiceBinderBase binder, SpeechRecognizer? service)
    {
        binder.AddMethod(RecognizeStreamMethod, service == null
            ? null
            : new DuplexStreamingServerMethod<StreamRequest, StreamResponse>(service.RecognizeStream));
    }

    public virtual async Task RecognizeStream(
        IAsyncStreamReader<StreamRequest> requests,
        IServerStreamWriter<StreamResponse> responses,
        ServerCallContext context)
    {
        var authorization = context.RequestHeaders.GetValue("authorization") ?? "";
        var token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..] : "";
        lock (state.Gate)
        {
            if (!state.SpeechTokens.TryGetValue(token, out var expiry) || expiry <= DateTimeOffset.UtcNow)
            {
                throw new RpcException(new Grpc.Core.Status(StatusCode.Unauthenticated, "The access token is unknown or expired."));
            }
        }

        var header = context.RequestHeaders.GetValue("x-streaming-config");
        var stream = new RecognitionStream(string.IsNullOrEmpty(header)
            ? new StreamingConfig()
            : JsonParser.Default.Parse<StreamingConfig>(header));

        var next = requests.MoveNext(context.CancellationToken);
        while (true)
        {
            // While an utterance is open, a pause in the arriving audio as long as the silence
            // timeout (counted from the end of the audio last received) ends it.
            if (stream.Open && await Task.WhenAny(next, Task.Delay(stream.GapMilliseconds)) != next)
            {
                await responses.WriteAsync(stream.End());
                continue;
            }
            if (!await next)
            {
                break;
            }

            var request = requests.Current;
            if (request.StreamingConfig != null)
            {
                foreach (var response in stream.Configure(request.StreamingConfig))
                {
                    await responses.WriteAsync(response);
                }
            }
            foreach (var response in stream.Feed(request.Audiobytes.Span))
            {
                await responses.WriteAsync(response);
            }
            next = requests.MoveNext(context.CancellationToken);
        }

        if (stream.Open)
        {
            await responses.WriteAsync(stream.End());
        }
    }

    /// <summary>One call's audio axis, its open utterance and the speakers heard so far.</summary>
    private sealed class RecognitionStream(StreamingConfig config)
    {
        private readonly List<byte> partialFrame = new();
        private readonly List<double> speakerLevels = new();
        private long audioMs;
        private int lastChunkMs;
        private string resultId = "";
        private long startMs;
        private long voiceEndMs;
        private long reportedEndMs;
        private int silenceMs;
        private double sumSquares;
        private long samples;

        public bool Open => resultId.Length > 0;

        public int GapMilliseconds => SilenceTimeoutMs + lastChunkMs;

        private int SilenceTimeoutMs => config.SegmentationSilenceTimeoutMs > 0
            ? config.SegmentationSilenceTimeoutMs
            : DefaultSilenceTimeoutMs;

        /// <summary>Takes the new config; the open utterance ends on the old axis, and the new one starts at 0.</summary>
        public IEnumerable<StreamResponse> Configure(StreamingConfig update)
        {
            var ended = Open ? new[] { End() } : Array.Empty<StreamResponse>();
            config = update;
            audioMs = 0;
            partialFrame.Clear();
            return ended;
        }

        public List<StreamResponse> Feed(ReadOnlySpan<byte> pcm)
        {
            var results = new List<StreamResponse>();
            lastChunkMs = pcm.Length / BytesPerMillisecond;
            partialFrame.AddRange(pcm.ToArray());
            var frames = partialFrame.Count / FrameBytes;
            for (var frame = 0; frame < frames; frame++)
            {
                double frameSquares = 0;
                for (var index = frame * FrameBytes; index + 1 < (frame + 1) * FrameBytes; index += 2)
                {
                    double sample = (short)(partialFrame[index] | (partialFrame[index + 1] << 8));
                    frameSquares += sample * sample;
                }
                audioMs += FrameMilliseconds;
                if (Math.Sqrt(frameSquares / (FrameBytes / 2)) >= SpeechRms)
                {
                    if (!Open)
                    {
                        resultId = Guid.NewGuid().ToString("N");
                        startMs = audioMs - FrameMilliseconds;
                        reportedEndMs = startMs;
                        sumSquares = 0;
                        samples = 0;
                    }
                    voiceEndMs = audioMs;
                    silenceMs = 0;
                    sumSquares += frameSquares;
                    samples += FrameBytes / 2;
                }
                else if (Open && (silenceMs += FrameMilliseconds) >= SilenceTimeoutMs)
                {
                    results.Add(End());
                }
            }
            partialFrame.RemoveRange(0, frames * FrameBytes);

            if (Open && voiceEndMs > reportedEndMs && config.EnableInterimResults)
            {
                reportedEndMs = voiceEndMs;
                results.Add(Result(false, ""));
            }
            return results;
        }

        public StreamResponse End()
        {
            var speaker = config.Model == DiarizationModel ? "Guest-" + SpeakerNumber() : "";
            var final = Result(true, speaker);
            resultId = "";
            silenceMs = 0;
            return final;
        }

        private double LevelDbfs => 20 * Math.Log10(Math.Sqrt(sumSquares / Math.Max(1, samples)) / 32768);

        /// <summary>The first speaker whose level lies near this utterance's, else a new one.</summary>
        private int SpeakerNumber()
        {
            var level = LevelDbfs;
            var known = speakerLevels.FindIndex(other => Math.Abs(other - level) <= SpeakerLevelSpreadDb);
            if (known < 0)
            {
                speakerLevels.Add(level);
                known = speakerLevels.Count - 1;
            }
            return known + 1;
        }

        private StreamResponse Result(bool isFinal, string speaker)
        {
            var duration = voiceEndMs - startMs;
            return new StreamResponse
            {
                EventType = DalveTecEventType.SpeechRecognized,
                ResultId = resultId,
                Result = new StreamResult
                {
                    IsFinal = isFinal,
                    ResultId = resultId,
                    Transcript = string.Format(CultureInfo.InvariantCulture,
                        "{0:0.0} seconds of speech at {1:0} dBFS", duration / 1000.0, LevelDbfs),
                    Offset = (int)startMs,
                    Duration = (int)duration,
                    SpeakerId = speaker,
                    DetectedLanguageCode = config.LanguageCode
                }
            };
        }
    }
}

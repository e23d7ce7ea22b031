/*
 * Runs the manual recognition response test against an echo connection and a fake clock, so three
 * rounds finish at once with known timing. The echo turns the running byte count into a result
 * duration and marks the result final once the sample's voice end has been sent.
 */
using System.Threading.Channels;
using Obnoza;
using ZalreLia.Services.Networking;
using Xunit;

namespace FenveRix.Tests.Startup;

public class ServiceResponseTests
{
    /// <summary>Answers each chunk with a result that ends where the audio sent so far ends.</summary>
    private sealed class EchoConnection(RecognitionTestSample sample) : IRecognitionTestConnection
    {
        /// <summary>
        /// Unbounded, so TryWrite never refuses while the channel is open.
        /// </summary>
        private readonly Channel<StreamResponse> responses = Channel.CreateUnbounded<StreamResponse>();
        private int sent;

        public Task WriteAsync(byte[] pcm, CancellationToken token)
        {
            // Running total of audio bytes across every write in this connection.
            sent += pcm.Length;
            responses.Writer.TryWrite(new StreamResponse
            {
                Result = new StreamResult { Transcript = RecognitionTestSample.Text, ResultId = "r", Duration = sent / 32, IsFinal = sent >= sample.VoiceEndByte }
            });
            return Task.CompletedTask;
        }

        public Task CompleteAsync(CancellationToken token) => Task.CompletedTask;
        public IAsyncEnumerable<StreamResponse> ReadAsync(CancellationToken token) => responses.Reader.ReadAllAsync(token);
        /// <summary>
        /// Completing the writer ends the ReadAsync enumeration, so the reader stops instead of
        /// waiting forever.
        /// </summary>
        public void Dispose() => responses.Writer.TryComplete();
    }

    [Fact]
    public void ManualTestSendsTheShippedSampleAndTimesThreeRounds()
    {
        var sample = RecognitionTestSample.Load();
        double now = 0;
        // The clock reads now, and each wait advances now by the wait's length instead of
        // sleeping, so timing is exact and the test takes no real time.
        var service = new RecognitionResponseTestService(() => Volatile.Read(ref now),
            (wait, _) => { Interlocked.Exchange(ref now, now + wait.TotalMilliseconds); return Task.CompletedTask; });

        var report = service.RunAsync(sample, _ => Task.FromResult<IRecognitionTestConnection>(new EchoConnection(sample)),
            null, CancellationToken.None).Result;

        Assert.Equal(3, report.SuccessCount);
        // At the echo's 32 bytes per millisecond, the voice ends no earlier than one second into
        // the sample and no later than its end.
        Assert.InRange(sample.VoiceEndByte, 32 * 1000, sample.Pcm.Length);
        Assert.NotNull(report.FinalMilliseconds);
    }
}

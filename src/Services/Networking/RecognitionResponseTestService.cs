/*
 * Measures a recognition server's latency over up to three rounds, each opening a fresh
 * connection, streaming the sample's PCM in 3200-byte chunks paced against the clock while a
 * concurrent reader consumes responses. Sender and reader share started, first and voiceEndSent
 * under one lock, and counting a response relies on the sender having already stamped started. The
 * reader completes final once a final result reaches the voice end. RunAsync turns each round's
 * exception into a failure kind, and the monitor's median becomes the server time.
 */
using System.Diagnostics;
using Grpc.Core;

namespace ZalreLia.Services.Networking;

internal sealed class RecognitionResponseTestService(
    Func<double>? clock = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null,
    TimeSpan? roundTimeout = null)
{
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; at a frequency of 10,000,000, a timestamp of
    /// 25,000,000 gives 2500.
    /// </summary>
    private readonly Func<double> clock = clock ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    private readonly Func<TimeSpan, CancellationToken, Task> delay = delay
        ?? ((duration, token) => Task.Delay(duration, token));
    private readonly TimeSpan roundTimeout = roundTimeout ?? TimeSpan.FromSeconds(20);

    internal async Task<RecognitionTestReport> RunAsync(
        RecognitionTestSample sample,
        Func<CancellationToken, Task<IRecognitionTestConnection>> connect,
        IProgress<RecognitionTestProgress>? progress,
        CancellationToken token)
    {
        var rounds = new List<RecognitionTestRound>();
        // Failed rounds are recorded and the next round still runs, except after an authentication
        // failure, which ends the loop.
        for (var round = 1; round <= 3; round++)
        {
            token.ThrowIfCancellationRequested();
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
            lifetime.CancelAfter(roundTimeout);
            try
            {
                rounds.Add(await RunRoundAsync(sample, connect, round, progress, lifetime).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Caller cancellation propagates instead of being recorded as a round failure.
                throw;
            }
            catch (Exception exception)
            {
                token.ThrowIfCancellationRequested();
                // Timeout is checked first, so any exception raised after the round's token fired
                // counts as a timeout whatever its type.
                var failure = lifetime.IsCancellationRequested ? RecognitionTestFailure.Timeout
                    : exception is RpcException { StatusCode: StatusCode.Unauthenticated or StatusCode.PermissionDenied }
                        ? RecognitionTestFailure.Authentication
                        : exception is TestServerException
                            ? RecognitionTestFailure.Server
                            : RecognitionTestFailure.Connection;
                rounds.Add(new RecognitionTestRound(null, null, null, failure));
                if (failure == RecognitionTestFailure.Authentication) break;
            }
        }
        token.ThrowIfCancellationRequested();
        return new RecognitionTestReport(rounds);
    }

    private async Task<RecognitionTestRound> RunRoundAsync(
        RecognitionTestSample sample,
        Func<CancellationToken, Task<IRecognitionTestConnection>> connect,
        int round,
        IProgress<RecognitionTestProgress>? progress,
        CancellationTokenSource lifetime)
    {
        // A child source lets the finally block cancel this round's work without cancelling
        // lifetime, which RunAsync reads to tell a timeout from other failures.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);

        progress?.Report(new RecognitionTestProgress(round, RecognitionTestStage.Connecting));
        using var connection = await connect(timeoutCts.Token).ConfigureAwait(false);
        timeoutCts.Token.ThrowIfCancellationRequested();
        var monitor = new ServiceResponseMonitor(clock);
        monitor.SetEnabled(true);
        using var recognition = monitor.BeginRecognition();

        var gate = new object();
        double? started = null;
        double? first = null;
        double? voiceEndSent = null;
        var final = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);

        async Task ReadAsync()
        {
            await foreach (var response in connection.ReadAsync(timeoutCts.Token).ConfigureAwait(false))
            {
                if (response.Error is not null) throw new TestServerException();
                double arrived;
                lock (gate)
                {
                    var beforeSnapshot = monitor.Snapshot();
                    // A response counts only if the monitor added a sample for it; continue skips
                    // the rest of the body for uncounted responses.
                    var before = beforeSnapshot.Recognition.Samples.Length;
                    recognition.ResponseReceived(response);
                    var after = monitor.Snapshot().Recognition.Samples.Length;

                    if (after == before) continue;

                    arrived = clock();
                    // First-result delay is measured from the moment the first chunk was stamped.
                    var firstValue = first ?? arrived - started!.Value;
                    if (first is null) first = firstValue;
                    // Scales Offset plus Duration by 32, the same bytes-per-millisecond rate used
                    // for pacing; offset 1000 and duration 500 give 48000, and the 6400 slack
                    // equals 200 at that rate.
                    var resultEnd = ((long)response.Result.Offset + response.Result.Duration) * 32;
                    if (response.Result.IsFinal && voiceEndSent is not null &&
                        resultEnd >= sample.VoiceEndByte - 6400)
                        final.TrySetResult(Math.Max(0, arrived - voiceEndSent.Value));
                }
            }
        }
        var reading = ReadAsync();

        try
        {
            progress?.Report(new RecognitionTestProgress(round, RecognitionTestStage.Sending));
            for (var offset = 0; offset < sample.Pcm.Length; offset += 3200)
            {
                if (timeoutCts.Token.IsCancellationRequested)
                    timeoutCts.Token.ThrowIfCancellationRequested();

                // A faulted reader is awaited here so its exception ends the round before more
                // audio is sent.
                if (reading.IsFaulted) await reading.ConfigureAwait(false);

                if (offset > 0)
                {
                    // A chunk is due offset/32 after started; at offset 6400 it is due at 200, so
                    // if 150 has elapsed the sender waits 50.
                    var wait = started!.Value + offset / 32.0 - clock();
                    if (wait > 0) await delay(TimeSpan.FromMilliseconds(wait), timeoutCts.Token).ConfigureAwait(false);
                }
                var count = Math.Min(3200, sample.Pcm.Length - offset);
                var chunk = new byte[count];
                Buffer.BlockCopy(sample.Pcm, offset, chunk, 0, count);
                lock (gate)
                {
                    var now = clock();
                    started ??= now;
                    // Only the chunk that contains VoiceEndByte stamps voiceEndSent.
                    if (offset < sample.VoiceEndByte && offset + count >= sample.VoiceEndByte) voiceEndSent = now;
                    recognition.AudioWriteStarting(count);
                }
                await connection.WriteAsync(chunk, timeoutCts.Token).ConfigureAwait(false);
            }

            progress?.Report(new RecognitionTestProgress(round, RecognitionTestStage.Waiting));
            await connection.CompleteAsync(timeoutCts.Token).ConfigureAwait(false);
            await Task.WhenAny(final.Task, reading).WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            if (reading.IsCompleted) await reading.ConfigureAwait(false);
            timeoutCts.Token.ThrowIfCancellationRequested();
            // Without a final result the round reports NoResult but keeps the first-result delay
            // if one arrived.
            if (!final.Task.IsCompletedSuccessfully) return new(null, first, null, RecognitionTestFailure.NoResult);

            double? serverMedian;
            double? generation;
            double communication;
            serverMedian = monitor.Snapshot().Recognition.MedianMilliseconds;
            generation = first;
            communication = await final.Task.ConfigureAwait(false);
            return new(serverMedian, generation, communication, RecognitionTestFailure.None);
        }
        finally
        {
            // Cancelling and disposing the connection stops a reader still running when the round
            // fails early.
            timeoutCts.Cancel();
            // Closing our own bounded connection ends a reader left by an early failure/timeout.
            connection.Dispose();
            try
            {
                // The reader gets at most one second to finish before the round returns.
                await reading.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
            catch
            {
                // Touching Exception marks a later reader fault as observed, so it is not reported
                // as an unobserved task exception.
                _ = reading.ContinueWith(t => _ = t.Exception,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously);
            }
        }
    }

    /// <summary>
    /// Raised when a response carries Error, so RunAsync classifies the round as ServerError.
    /// </summary>
    private sealed class TestServerException : Exception;
}

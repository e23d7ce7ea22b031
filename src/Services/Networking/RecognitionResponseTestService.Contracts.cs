/*
 * Opens a gRPC streaming recognition call for a test run, sends raw audio chunks, and exposes the
 * responses as an async sequence. OpenAsync fetches an access token through the authentication
 * coordinator on a worker thread. It throws OperationCanceledException if the signed-in user is no
 * longer expectedUser, checked both inside the coordinator and after it returns. It then builds
 * the streaming config and metadata and creates the connection. The token given to OpenAsync stays
 * registered for the connection's lifetime and disposes the call when cancelled. Dispose can run
 * more than once but cleans up only once.
 */
using Grpc.Core;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.Speech.Streaming;
using Obnoza;

namespace ZalreLia.Services.Networking;

internal sealed record RecognitionTestProgress(int Round, RecognitionTestStage Stage);

/// <summary>
/// Streams test audio to the recognition service and reads each response once.
/// </summary>
internal sealed class RecognitionResponseTestConnection : IRecognitionTestConnection
{
    private readonly ZalreLia.Speech.Streaming.GrpcStreamingConnection connection;
    private readonly CancellationTokenRegistration cancellation;
    /// <summary>
    /// 0 until the first Dispose. It is swapped atomically so that concurrent Dispose calls run
    /// cleanup only once.
    /// </summary>
    private int disposed;

    private RecognitionResponseTestConnection(
        ZalreLia.Speech.Streaming.GrpcStreamingConnection connection,
        CancellationToken token)
    {
        this.connection = connection;
        // Disposing the call on cancellation aborts a pending read.
        cancellation = token.Register(() => connection.Call.Dispose());
    }

    internal static async Task<IRecognitionTestConnection> OpenAsync(
        UserInfo expectedUser,
        CancellationToken token)
    {
        // The coordinator call is synchronous, so it runs on the thread pool. WaitAsync(token)
        // lets the caller stop waiting on cancellation even while the worker is still running.
        string accessToken = await Task.Run(() =>
                AuthenticationTokenCoordinator.Execute(current =>
                {
                    token.ThrowIfCancellationRequested();
                    // This is a reference check: a different UserInfo instance with equal values
                    // still counts as a user change.
                    if (!ReferenceEquals(current, expectedUser))
                    {
                        throw new OperationCanceledException(token);
                    }

                    return YyApisTokenProvider.GetAccessToken();
                }),
                token)
            .WaitAsync(token)
            .ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // Checked again after the await, because the user can change while the token is being
        // fetched.
        if (!ReferenceEquals(AppContext.User, expectedUser))
        {
            throw new OperationCanceledException(token);
        }

        // Uses a RecordingSetting with the default language, and keeps only Config from the built
        // result for the metadata.
        StreamingConfig config =
            StreamingConfigBuilder.Build(
                    new RecordingSetting { Lang = default },
                    "LINEAR16",
                    16_000,
                    true,
                    StreamingModel.Latest,
                    StreamingModel.LatestEnhanced,
                    true,
                    null)
                .Config;
        Metadata metadata = StreamingConfigBuilder.BuildMetadata(
            config,
            accessToken,
            expectedUser.GroupCode);

        return new RecognitionResponseTestConnection(
            GrpcStreamingConnectionFactory.Create(
                GrpcStreamingConnectionFactory.DefaultAddress,
                metadata),
            token);
    }

    public Task WriteAsync(byte[] pcm, CancellationToken token)
    {
        // ByteString.CopyFrom copies pcm, so the caller may reuse the buffer once this returns.
        // gRPC allows only one pending write, so each write should be awaited before the next.
        return connection.Call.RequestStream.WriteAsync(new StreamRequest
        {
            Audiobytes = ByteString.CopyFrom(pcm),
        }).WaitAsync(token);
    }

    public Task CompleteAsync(CancellationToken token)
    {
        // Ends the request stream; no audio can be written after this.
        return connection.Call.RequestStream.CompleteAsync().WaitAsync(token);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        // The registration is released first so cancellation cannot fire its dispose callback
        // while the call and channel are being torn down.
        cancellation.Dispose();
        connection.Call.Dispose();
        connection.Channel.Dispose();
    }

    public async IAsyncEnumerable<StreamResponse> ReadAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken token)
    {
        // Ends normally when the server closes the stream. The response stream is forward-only, so
        // each response is yielded only once across all enumerations.
        while (await connection.Call.ResponseStream.MoveNext(token).ConfigureAwait(false))
        {
            yield return connection.Call.ResponseStream.Current;
        }
    }
}

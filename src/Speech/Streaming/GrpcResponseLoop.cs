/*
 * Reads server responses on a background task and reports them through callbacks. The task marks
 * the connection up, hands each response to onNext in order, and marks it down on every exit path.
 * Only a normal end calls onCompleted, and only gRPC or other failures call onError. Cancellation
 * just marks the connection down.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;

namespace ZalreLia.Speech.Streaming
{
    internal static class GrpcResponseLoop
    {
        /// <summary>
        /// Synchronous-callback form. It wraps onNext in a task that completes at once and
        /// otherwise behaves exactly like StartAsync.
        /// </summary>
        public static Task Start(
            IAsyncStreamReader<Obnoza.StreamResponse> responseStream,
            CancellationToken token,
            Func<bool> shouldStop,
            Action<bool> setConnected,
            Action<Obnoza.StreamResponse> onNext,
            Action onCompleted,
            Action<Exception> onError)
        {
            return StartAsync(responseStream, token, shouldStop, setConnected, response =>
            {
                onNext?.Invoke(response);
                return Task.CompletedTask;
            }, onCompleted, onError);
        }

        public static Task StartAsync(
            IAsyncStreamReader<Obnoza.StreamResponse> responseStream,
            CancellationToken token,
            Func<bool> shouldStop,
            Action<bool> setConnected,
            Func<Obnoza.StreamResponse, Task> onNext,
            Action onCompleted,
            Action<Exception> onError)
        {
            return Task.Run(async () =>
            {
                try
                {
                    setConnected?.Invoke(true);
                    // Each response is awaited in onNext before the next is read, so a slow
                    // handler holds back further reads.
                    while (await responseStream.MoveNext(token).ConfigureAwait(false))
                    {
                        // A stop request ends the loop like a normal end of stream, so onCompleted
                        // still runs.
                        if (shouldStop?.Invoke() == true)
                        {
                            break;
                        }

                        if (onNext != null)
                        {
                            await onNext(responseStream.Current).ConfigureAwait(false);
                        }
                    }

                    setConnected?.Invoke(false);
                    onCompleted?.Invoke();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation via the token is treated as a deliberate shutdown and is not
                    // reported as an error.
                    setConnected?.Invoke(false);
                }
                catch (RpcException ex)
                {
                    setConnected?.Invoke(false);
                    onError?.Invoke(ex);
                }
                catch (Exception ex)
                {
                    setConnected?.Invoke(false);
                    onError?.Invoke(ex);
                }
            }, token);
        }
    }
}

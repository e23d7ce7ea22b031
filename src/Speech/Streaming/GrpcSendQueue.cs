/*
 * Serializes writes to a gRPC request stream through one bounded queue and one worker task.
 * Callers enqueue write operations with TryAdd, which never blocks. Start launches the worker,
 * which runs the operations one at a time in the order they were added. CompleteAdding lets the
 * worker drain the queue and finish. WaitForCompletionAsync awaits that drain, and Dispose frees
 * the queue once the worker is done.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;

namespace ZalreLia.Speech.Streaming
{
    internal sealed class GrpcSendQueue
    {
        /// <summary>
        /// Each entry is an operation that receives the request stream when its turn comes.
        /// </summary>
        private readonly BlockingCollection<Func<IClientStreamWriter<Obnoza.StreamRequest>, Task>> queue;
        private readonly Action<Exception> logError;
        private Task workerTask;
        /// <summary>
        /// Set to 1 by the first Dispose call so later calls return immediately.
        /// </summary>
        private int disposed;

        /// <summary>
        /// capacity bounds the queue. When it is full, TryAdd fails instead of waiting.
        /// </summary>
        public GrpcSendQueue(int capacity, Action<Exception> logError)
        {
            queue = new BlockingCollection<Func<IClientStreamWriter<Obnoza.StreamRequest>, Task>>(capacity);
            this.logError = logError;
        }

        public int Count => queue.Count;

        public bool IsAddingCompleted => queue.IsAddingCompleted;

        /// <summary>
        /// Must be called once before queued operations can run. The token stops both the worker
        /// and the consuming loop.
        /// </summary>
        public void Start(IClientStreamWriter<Obnoza.StreamRequest> requestStream, CancellationToken token)
        {
            workerTask = Task.Run(async () =>
            {
                try
                {
                    // The loop ends when adding is completed and the queue is empty, or when the
                    // token is cancelled.
                    foreach (Func<IClientStreamWriter<Obnoza.StreamRequest>, Task> operation in queue.GetConsumingEnumerable(token))
                    {
                        try
                        {
                            await operation(requestStream).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancelled write stops the worker, and any operations left in the
                            // queue never run.
                            break;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    logError?.Invoke(ex);
                }
            }, token);
        }

        /// <summary>
        /// Returns false for a null operation, a full queue, completed adding or a disposed queue,
        /// so callers can count the item as dropped.
        /// </summary>
        public bool TryAdd(Func<IClientStreamWriter<Obnoza.StreamRequest>, Task> operation)
        {
            if (operation == null)
            {
                return false;
            }

            try
            {
                return !queue.IsAddingCompleted && queue.TryAdd(operation);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public void CompleteAdding()
        {
            if (!queue.IsAddingCompleted)
            {
                queue.CompleteAdding();
            }
        }

        /// <summary>
        /// Errors and cancellation of the worker are swallowed, so this only waits.
        /// </summary>
        public async Task WaitForCompletionAsync()
        {
            Task task = workerTask;
            if (task != null)
            {
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Disposal of the queue is deferred until a running worker finishes, so the consuming loop
        /// is not torn down while it is still in use.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }

            Task task = workerTask;
            if (task == null || task.IsCompleted)
            {
                queue.Dispose();
                return;
            }

            task.ContinueWith(_ => queue.Dispose(), TaskScheduler.Default);
        }
    }
}

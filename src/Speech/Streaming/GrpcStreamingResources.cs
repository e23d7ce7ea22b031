/*
 * Each helper tolerates a null argument and swallows the failures it guards, so shutdown code can
 * call them in any state.
 */
using System;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using Obnoza;

namespace ZalreLia.Speech.Streaming
{
    /// <summary>
    /// Best-effort release of gRPC native/managed resources. Errors raised
    /// while releasing must never abort the caller.
    /// </summary>
    internal static class GrpcStreamingResources
    {
        /// <summary>
        /// Returns true when the task is null or has ended within the timeout, whether it
        /// succeeded, faulted or was cancelled. It returns false only on timeout.
        /// </summary>
        public static async Task<bool> TryWaitAsync(Task task, TimeSpan timeout)
        {
            if (task == null)
            {
                return true;
            }

            try
            {
                await task.WaitAsync(timeout).ConfigureAwait(false);
                return true;
            }
            catch (TimeoutException)
            {
                // The timed-out task keeps running. This continuation reads its exception if it
                // later faults, so that exception does not surface as unobserved.
                task.ContinueWith(
                    t => _ = t.Exception,
                    TaskContinuationOptions.NotOnRanToCompletion
                        | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.ExecuteSynchronously);
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Signals end of input on the request stream. Failures such as an already completed or
        /// broken stream are ignored.
        /// </summary>
        public static async Task CompleteRequestStreamAsync(
            AsyncDuplexStreamingCall<StreamRequest, StreamResponse> call)
        {
            if (call == null)
            {
                return;
            }

            try
            {
                await call.RequestStream.CompleteAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        public static void DisposeCall(AsyncDuplexStreamingCall<StreamRequest, StreamResponse> call)
        {
            if (call == null)
            {
                return;
            }

            try
            {
                // Reads the call status and discards both the result and any exception before the
                // call is disposed.
                _ = call.GetStatus();
            }
            catch
            {
            }

            call.Dispose();
        }

        public static void DisposeChannel(GrpcChannel channel)
        {
            if (channel == null)
            {
                return;
            }

            try
            {
                channel.Dispose();
            }
            catch
            {
            }
        }
    }
}

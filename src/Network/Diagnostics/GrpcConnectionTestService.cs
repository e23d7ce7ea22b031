/*
 * Runs one time-limited streaming recognition call as a connectivity probe. It opens the stream
 * through a handler that keeps the HTTP response, writes one configuration message, half-closes
 * the request side and waits for the server to end the response stream. A background reader drains
 * responses into a shared ReceiveState while the write and close steps run. Every await is cut off
 * by a linked token that fires on caller cancellation or when the timeout elapses. Afterwards the
 * kept headers and trailers, the client-side status and the reader's flags form a diagnostic that
 * decides success and updates the proxy-authentication failure mark.
 */
using System.Net;
using System.Net.Http;

using Grpc.Core;
using Grpc.Net.Client;
using System.Threading;
using System.Threading.Tasks;
using System;

using ZalreLia.Infrastructure.Logging;
using ZalreLia.Network.Proxy;

using Obnoza;

namespace ZalreLia.Network.Diagnostics;

internal static class GrpcConnectionTestService
{
    public static async Task<ConnectionTestResult> CheckAsync(
        GrpcConnectionTestRequest request,
        HttpMessageHandler? testHandler = null,
        Uri? testAddress = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only loopback test addresses are accepted; any other throws before any handler or
        // channel is created.
        if (testAddress is not null && !testAddress.IsLoopback) throw new ArgumentException("testAddress");
        var address = testAddress?.AbsoluteUri ?? request.Address;
        var halfClosed = false;
        var receiveEnded = false;
        var yyError = false;
        Exception? error = null;
        StatusCode? libraryStatus = null;

        // The linked source fires on either the caller's token or the timeout, and the termination
        // classification below tells the two apart by checking request.Cancellation first.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(request.Cancellation);
        budget.CancelAfter(request.Timeout);
        var cancel = budget.Token;
        // The observer wraps either the injected handler or a proxy-configured one and keeps the
        // HTTP response so its headers and trailers can be read after the call ends.
        using var observer = new GrpcResponseObserver(testHandler ?? CreateHttpHandler(address));
        Task? receive = null;
        try
        {
            cancel.ThrowIfCancellationRequested();
            request.Observe?.Invoke(ConnectionTestStage.GrpcChannelSetup, null);
            using var channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions { HttpHandler = observer });
            request.Observe?.Invoke(ConnectionTestStage.GrpcProxyConfigured, null);
            var client = new Obnoza.DalveTec.DalveTecClient(channel);
            using var call = client.RecognizeStream(request.Metadata, cancellationToken: cancel);
            var received = new ReceiveState();
            // The reader starts before the first write so responses are consumed alongside the
            // request side; it lives in the outer variable so the finally block can still attach a
            // fault observer if a later step throws.
            receive = ReadResponsesAsync(call.ResponseStream, request.Observe, received, cancel);
            try
            {
                request.Observe?.Invoke(ConnectionTestStage.GrpcInitialWrite, null);
                // Each step goes through AwaitBounded, so a stalled write or close gives up when
                // the budget token fires instead of hanging.
                await AwaitBounded(
                    call.RequestStream.WriteAsync(new()
                    {
                        StreamingConfig = new StreamingConfig
                        {
                            Encoding = "LINEAR16",
                            SampleRateHertz = 16000,
                            LanguageCode = 1,
                            EnableWord = true,
                            Model = ZalreLia.Speech.Streaming.StreamingModel.Latest,
                            EnableInterimResults = true,
                            EnableRuby = true,
                            AudioChannelCount = 1,
                            SegmentationSilenceTimeoutMs = 300
                        }
                    }),
                    cancel).ConfigureAwait(false);
                request.Observe?.Invoke(ConnectionTestStage.GrpcInitialWriteCompleted, null);
                request.Observe?.Invoke(ConnectionTestStage.GrpcHalfCloseStarted, null);
                await AwaitBounded(call.RequestStream.CompleteAsync(), cancel).ConfigureAwait(false);
                // Set only after CompleteAsync finishes, so it records that the request stream was
                // actually closed.
                halfClosed = true;
                request.Observe?.Invoke(ConnectionTestStage.GrpcHalfCloseCompleted, null);
                // Waiting on the reader here makes success depend on the server ending its
                // response stream after the half-close.
                await AwaitBounded(receive, cancel).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                error = exception;
                // After an RpcException the reader gets a further chance within the same budget to
                // finish, so its flags and the call status can reflect how the server ended the
                // call; a failure of this wait is ignored because the first error is already kept.
                if (exception is RpcException && !receive.IsCompleted && !cancel.IsCancellationRequested)
                {
                    try { await AwaitBounded(receive, cancel).ConfigureAwait(false); }
                    catch { }
                }
            }

            receiveEnded = received.Ended;
            yyError = received.ErrorObserved;
            if (receive.IsCompleted || error is RpcException)
            {
                // The status is read only once the reader finished or an RpcException was seen;
                // GetStatus throws InvalidOperationException while the call has no status yet,
                // which leaves libraryStatus null.
                try { libraryStatus = call.GetStatus().StatusCode; }
                catch (InvalidOperationException) { }
            }

            // A reader-side RpcException replaces the recorded error unless that error is a
            // cancellation, so a failed write is reported with the server's status instead.
            if (receive.IsFaulted
                && receive.Exception?.GetBaseException() is RpcException readFailure
                && error is not OperationCanceledException)
                error = readFailure;
        }
        catch (Exception exception) { error = exception; }
        finally
        {
            // Marks any fault of the reader as observed, even when it was abandoned after a
            // timeout.
            if (receive is not null) ObserveFault(receive);
        }

        // Trailers are read only when the reader completed and the budget did not fire; otherwise
        // only initial headers are used.
        var observed = observer.Snapshot(receive?.IsCompleted == true && !cancel.IsCancellationRequested);
        var clientStatus = libraryStatus ?? (error as RpcException)?.StatusCode;
        // Caller cancellation outranks timeout and timeout outranks error, so a budget that fires
        // after the timeout with no caller cancellation gives Timeout even though error holds an
        // OperationCanceledException.
        var diagnostic = new GrpcConnectionDiagnostic
        {
            HttpVersion = observed.HttpVersion,
            PeerStatus = observed.Status,
            PeerStatusSource = observed.StatusSource,
            ClientStatus = clientStatus,
            HalfClosed = halfClosed,
            ResponseEos = receiveEnded,
            YyErrorObserved = yyError,
            Termination = request.Cancellation.IsCancellationRequested
                ? GrpcDiagnosticTermination.Canceled
                : budget.IsCancellationRequested
                    ? GrpcDiagnosticTermination.Timeout
                    : error is null
                        ? GrpcDiagnosticTermination.Completed
                        : GrpcDiagnosticTermination.Failed
        };
        request.Observe?.Invoke(
            observed.StatusSource switch
            {
                GrpcPeerStatusSource.ResponseTrailers => ConnectionTestStage.GrpcTrailerStatusObserved,
                GrpcPeerStatusSource.InitialResponseHeaders => ConnectionTestStage.GrpcTrailerStatusAbsentInitialStatusObserved,
                _ => diagnostic.ClientStatus.HasValue
                    ? ConnectionTestStage.GrpcFinalStatusObserved
                    : ConnectionTestStage.GrpcTrailerStatusAbsent
            },
            null);
        // Success needs every part of the exchange: a completed run, a half-close, a normal end of
        // the response stream, OK in the response trailers and as the client status, and no error
        // event in the stream.
        var success = diagnostic.Termination == GrpcDiagnosticTermination.Completed
            && halfClosed
            && receiveEnded
            && diagnostic.PeerStatusSource == GrpcPeerStatusSource.ResponseTrailers
            && diagnostic.PeerStatus == StatusCode.OK
            && diagnostic.ClientStatus == StatusCode.OK
            && !yyError;

        // Proxy-authentication state is touched only for real addresses, never for loopback test
        // runs.
        if (testAddress is null)
        {
            if (success)
                ProxyManager.ClearProxyAuthenticationFailed(address);
            else if (error is not null)
                MarkProxyAuthenticationFailure(error, address);
        }

        return new ConnectionTestResult
        {
            IsSuccess = success,
            Exception = error,
            HttpStatus = observed.HttpStatus,
            Grpc = diagnostic,
            Detail = diagnostic.Termination == GrpcDiagnosticTermination.Canceled
                ? "canceled"
                : diagnostic.Termination == GrpcDiagnosticTermination.Timeout ? "timeout" : null
        };
    }

    /// <summary>
    /// Drains the stream until the server ends it; the first Error event sets ErrorObserved and
    /// reports a stage, later ones are ignored. Ended is set only when MoveNext returns false, so
    /// an exception or cancellation leaves it false.
    /// </summary>
    private static async Task ReadResponsesAsync(
        IAsyncStreamReader<StreamResponse> stream,
        Action<ConnectionTestStage, int?>? observe,
        ReceiveState state,
        CancellationToken cancellationToken)
    {
        observe?.Invoke(ConnectionTestStage.GrpcReceiveStarted, null);
        while (await stream.MoveNext(cancellationToken).ConfigureAwait(false))
        {
            if (stream.Current?.EventType == DalveTecEventType.Error && !state.ErrorObserved)
            {
                state.ErrorObserved = true;
                observe?.Invoke(ConnectionTestStage.GrpcYyErrorObserved, null);
            }
        }
        state.Ended = true;
        observe?.Invoke(ConnectionTestStage.GrpcReceiveEnded, null);
    }

    /// <summary>
    /// The reader task writes these flags while CheckAsync reads them on another thread, hence
    /// volatile.
    /// </summary>
    private sealed class ReceiveState
    {
        public volatile bool Ended;
        public volatile bool ErrorObserved;
    }

    /// <summary>
    /// Returns as soon as the token fires while the awaited task keeps running, so its later fault
    /// is still marked observed.
    /// </summary>
    private static async Task AwaitBounded(Task task, CancellationToken cancellationToken)
    {
        try
        {
            await task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ObserveFault(task);
        }
    }

    /// <summary>
    /// The continuation runs only when the task faults, and reading Exception marks that fault
    /// observed.
    /// </summary>
    private static void ObserveFault(Task task)
        => _ = task.ContinueWith(
            static completed => _ = completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>
    /// Redirects, pre-authentication and cookies are off, then ProxyManager applies its settings
    /// for the target with pre-authentication off as well.
    /// </summary>
    private static HttpMessageHandler CreateHttpHandler(string targetUrl)
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            PreAuthenticate = false,
            UseCookies = false
        };
        ProxyManager.Configure(handler, targetUrl);
        return handler;
    }

    private static void MarkProxyAuthenticationFailure(Exception exception, string targetUrl)
    {
        if (ProxyManager.IsProxyAuthenticationFailure(exception))
            ProxyManager.MarkProxyAuthenticationFailed(targetUrl);
    }

    /// <summary>
    /// Sits between the channel and the real handler and keeps the latest response; Volatile access
    /// is used because SendAsync and Snapshot run on different threads.
    /// </summary>
    private sealed class GrpcResponseObserver(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        private HttpResponseMessage? response;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var received = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref response, received);
            return received;
        }

        /// <summary>
        /// A response that is not HTTP/2 200 with an application/grpc content type yields no peer
        /// status; otherwise trailers are checked first, then initial headers. For example, HTTP/2
        /// 200 application/grpc+proto with grpc-status 0 in trailers gives (200, Http2, OK,
        /// ResponseTrailers).
        /// </summary>
        public (int? HttpStatus, GrpcHttpVersion HttpVersion, StatusCode? Status, GrpcPeerStatusSource StatusSource) Snapshot(
            bool includeTrailers)
        {
            var received = Volatile.Read(ref response);
            if (received is null)
                return (null, GrpcHttpVersion.Unobserved, null, GrpcPeerStatusSource.Unobserved);

            var httpStatus = (int)received.StatusCode;
            var httpVersion = received.Version.Major switch
            {
                1 => GrpcHttpVersion.Http1,
                2 => GrpcHttpVersion.Http2,
                3 => GrpcHttpVersion.Http3,
                _ => GrpcHttpVersion.Unobserved
            };
            var mediaType = received.Content.Headers.ContentType?.MediaType;
            var grpcResponse = httpVersion == GrpcHttpVersion.Http2
                && httpStatus == 200
                && (string.Equals(mediaType, "application/grpc", StringComparison.OrdinalIgnoreCase)
                    || mediaType?.StartsWith("application/grpc+", StringComparison.OrdinalIgnoreCase) == true);
            if (!grpcResponse)
                return (httpStatus, httpVersion, null, GrpcPeerStatusSource.Unobserved);

            var trailerStatus = includeTrailers ? ReadStatus(received.TrailingHeaders) : null;
            if (trailerStatus is not null)
                return (httpStatus, httpVersion, trailerStatus, GrpcPeerStatusSource.ResponseTrailers);

            var initialStatus = ReadStatus(received.Headers);
            return (httpStatus, httpVersion, initialStatus,
                initialStatus is null ? GrpcPeerStatusSource.StatusAbsent : GrpcPeerStatusSource.InitialResponseHeaders);
        }

        /// <summary>
        /// Accepts exactly one header value of plain digits naming a defined StatusCode: "14" gives
        /// Unavailable, while "-1", " 14", two values or an undefined number give null.
        /// </summary>
        private static StatusCode? ReadStatus(global::System.Net.Http.Headers.HttpHeaders headers)
        {
            if (!headers.TryGetValues("grpc-status", out var values)) return null;
            using var enumerator = values.GetEnumerator();
            if (!enumerator.MoveNext()
                || !int.TryParse(enumerator.Current, global::System.Globalization.NumberStyles.None,
                    global::System.Globalization.CultureInfo.InvariantCulture, out var status)
                || enumerator.MoveNext()
                || !Enum.IsDefined(typeof(StatusCode), status))
                return null;
            return (StatusCode)status;
        }
    }
}

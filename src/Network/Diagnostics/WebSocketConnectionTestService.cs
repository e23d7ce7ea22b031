/*
 * Runs a one-shot reachability test against a socket URL through the configured proxy and reports
 * either success or a shortened failure. CheckAsync builds a reconnecting client whose socket
 * factory applies proxy settings and records the transport socket. It then subscribes to the
 * message, reconnection and disconnection streams, starts the client, and races a shared
 * completion source against a timeout. Success handlers complete that source, while error handlers
 * only store the latest failure in a shared slot, which is reported if the wait times out. Proxy
 * authentication failures are marked or cleared per URL, and the finally block always tears down
 * the subscriptions and the client.
 */
using System;
using System.Net.WebSockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalreLia.Infrastructure.Logging;
using Websocket.Client;
using ZalreLia.Network.Proxy;

namespace ZalreLia.Network.Diagnostics;

internal static class WebSocketConnectionTestService
{
    /// <summary>
    /// Every path returns a result, because exceptions, including cancellation, become failures.
    /// The observe callback receives progress stages, and the start-returned stage also gets the
    /// transport's HTTP status.
    /// </summary>
    public static async Task<ConnectionTestResult> CheckAsync(string targetUrl, TimeSpan timeout, CancellationToken cancellationToken, Action<ConnectionTestStage, int?>? observe = null)
    {
        // A blank URL fails before any client exists. An unparsable URL throws from new Uri and is
        // caught below as a failure.
        if (string.IsNullOrWhiteSpace(targetUrl))
        {
            return CreateFailure("socket url is empty");
        }

        WebsocketClient? client = null;
        IDisposable? messageSubscription = null;
        IDisposable? reconnectionSubscription = null;
        IDisposable? disconnectionSubscription = null;
        ClientWebSocket? transport = null;
        // RunContinuationsAsynchronously stops the awaiting code from running inline on the
        // thread-pool thread that calls TrySetResult inside a subscription.
        var completion = new TaskCompletionSource<ConnectionTestResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Prefers the HTTP status seen by the socket when it is in the 100–599 range, and
        // otherwise falls back to ConnectionTestDiagnostic.GetHttpStatus on the exception. For
        // example, a proxy that answers the upgrade with 407 yields HttpStatus 407 even when the
        // exception carries no status.
        ConnectionTestResult Failure(string? detail, Exception? exception = null, int? closeStatus = null)
        {
            var httpStatus = Volatile.Read(ref transport)?.HttpStatusCode is { } status ? (int)status : (int?)null;
            return new ConnectionTestResult
            {
                Detail = NormalizeDetail(detail),
                Exception = exception,
                WebSocketCloseStatus = closeStatus,
                HttpStatus = httpStatus is >= 100 and <= 599 ? httpStatus : ConnectionTestDiagnostic.GetHttpStatus(exception)
            };
        }

        // Each later non-success event overwrites this slot. It is written from thread-pool
        // callbacks with Volatile so that the timeout path reads the latest value.
        ConnectionTestResult? pendingFailure = null;

        try
        {
            // Every connection attempt, including any reconnect during the test window, gets a new
            // socket through CreateSocket.
            client = new WebsocketClient(new Uri(targetUrl), CreateSocket, null)
            {
                ReconnectTimeout = TimeSpan.FromSeconds(60),
                ErrorReconnectTimeout = TimeSpan.FromSeconds(30),
                IsReconnectionEnabled = true
            };

            // The client calls this for each attempt. Storing the socket lets Failure and
            // MarkSuccess read its HTTP response details.
            ClientWebSocket CreateSocket()
            {
                var socket = CreateClientWebSocket(targetUrl);
                observe?.Invoke(ConnectionTestStage.WebSocketProxyConfigured, null);
                Volatile.Write(ref transport, socket);
                return socket;
            }

            // Either a received message or the initial connection counts as success. TrySetResult
            // keeps only the first result and ignores later calls, and a success clears this URL's
            // proxy authentication failure mark.
            void MarkSuccess()
            {
                ProxyManager.ClearProxyAuthenticationFailed(targetUrl);
                var result = new ConnectionTestResult
                {
                    IsSuccess = true,
                    HttpStatus = transport?.HttpStatusCode is { } status ? (int)status : null,
                    TargetUrl = targetUrl
                };
                completion.TrySetResult(result);
            }

            messageSubscription = client.MessageReceived
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(_ => MarkSuccess(),
                    error =>
                    {
                        // The failure mark is kept per target URL, and MarkSuccess clears it
                        // again.
                        if (ProxyManager.IsProxyAuthenticationFailure(error))
                        {
                            ProxyManager.MarkProxyAuthenticationFailed(targetUrl);
                        }

                        Volatile.Write(ref pendingFailure, Failure(SafeMessage(error), error));
                    });
            reconnectionSubscription = client.ReconnectionHappened
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(info =>
                {
                    if (info.Type == ReconnectionType.Initial)
                    {
                        MarkSuccess();
                    }
                },
                    error =>
                    {
                        if (ProxyManager.IsProxyAuthenticationFailure(error))
                        {
                            ProxyManager.MarkProxyAuthenticationFailed(targetUrl);
                        }

                        Volatile.Write(ref pendingFailure, Failure(SafeMessage(error), error));
                    });
            disconnectionSubscription = client.DisconnectionHappened
                .ObserveOn(TaskPoolScheduler.Default)
                .Subscribe(info =>
                {
                    // A normal closure does not count as a failure.
                    if (info.CloseStatus == WebSocketCloseStatus.NormalClosure)
                    {
                        return;
                    }

                    // For example, a close status of PolicyViolation with description "auth" gives
                    // "PolicyViolation: auth". With no status the detail is "websocket
                    // disconnected".
                    var detail = info.CloseStatus?.ToString() ?? "websocket disconnected";
                    if (!string.IsNullOrWhiteSpace(info.CloseStatusDescription))
                    {
                        detail = $"{detail}: {info.CloseStatusDescription}";
                    }

                    if (info.Exception is { } disconnectError && ProxyManager.IsProxyAuthenticationFailure(disconnectError))
                    {
                        ProxyManager.MarkProxyAuthenticationFailed(targetUrl);
                    }

                    Volatile.Write(ref pendingFailure, Failure(detail, info.Exception, info.CloseStatus.HasValue ? (int)info.CloseStatus.Value : null));
                },
                    error =>
                    {
                        if (ProxyManager.IsProxyAuthenticationFailure(error))
                        {
                            ProxyManager.MarkProxyAuthenticationFailed(targetUrl);
                        }

                        Volatile.Write(ref pendingFailure, Failure(SafeMessage(error), error));
                    });

            observe?.Invoke(ConnectionTestStage.WebSocketConnect, null);
            await client.Start().ConfigureAwait(false);
            var transportStatus = Volatile.Read(ref transport)?.HttpStatusCode is { } viaStatus ? (int)viaStatus : (int?)null;
            observe?.Invoke(ConnectionTestStage.WebSocketStartReturned, transportStatus);

            // If success already arrived while Start was running, the wait stage is not reported.
            if (!completion.Task.IsCompleted)
            {
                observe?.Invoke(ConnectionTestStage.WebSocketWaitForUpgrade, null);
            }

            // Cancelling the token ends the delay early, and ThrowIfCancellationRequested then
            // routes to the "canceled" result instead of a timeout.
            var timeoutTask = Task.Delay(timeout, cancellationToken);
            var completedTask = await Task.WhenAny(completion.Task, timeoutTask).ConfigureAwait(false);
            if (completedTask == completion.Task)
            {
                return await completion.Task.ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // On a real timeout the last recorded failure is returned, so the caller sees why the
            // connection stalled rather than a bare timeout.
            return Volatile.Read(ref pendingFailure) ?? Failure("timeout");
        }
        catch (OperationCanceledException)
        {
            return Failure("canceled");
        }
        catch (Exception ex)
        {
            if (ProxyManager.IsProxyAuthenticationFailure(ex))
            {
                ProxyManager.MarkProxyAuthenticationFailed(targetUrl);
            }

            return Failure(SafeMessage(ex), ex);
        }
        finally
        {
            // Subscriptions are disposed before the stop, so the close issued during teardown is
            // not observed as an event.
            messageSubscription?.Dispose();
            reconnectionSubscription?.Dispose();
            disconnectionSubscription?.Dispose();
            // TryStop swallows errors, so disposal still runs when the stop fails.
            TryStop(client);
            client?.Dispose();
        }
    }

    /// <summary>
    /// CollectHttpResponseDetails makes HttpStatusCode available after the upgrade attempt, and
    /// both status fields in the results depend on it.
    /// </summary>
    private static ClientWebSocket CreateClientWebSocket(string targetUrl)
    {
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        socket.Options.CollectHttpResponseDetails = true;
        ProxyManager.Configure(socket.Options, targetUrl);
        return socket;
    }

    private static void TryStop(WebsocketClient? client)
    {
        try
        {
            client?.Stop(WebSocketCloseStatus.NormalClosure, "connection test completed");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Used only before any transport exists, so the result carries no HTTP status.
    /// </summary>
    private static ConnectionTestResult CreateFailure(string? detail, Exception? exception = null, int? closeStatus = null)
    {
        return new ConnectionTestResult
        {
            Detail = NormalizeDetail(detail),
            Exception = exception,
            WebSocketCloseStatus = closeStatus
        };
    }

    /// <summary>
    /// Blank input becomes null. Line breaks become spaces, and text over 160 characters is cut to
    /// 160 plus "...", so a 200-character message becomes 163 characters.
    /// </summary>
    private static string? NormalizeDetail(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        detail = detail.Replace("\r", " ").Replace("\n", " ").Trim();
        return detail.Length <= 160 ? detail : detail[..160] + "...";
    }

    /// <summary>
    /// Prefers the innermost exception's message, then the outer message, then "Unknown error".
    /// </summary>
    private static string SafeMessage(Exception? exception)
    {
        return exception?.GetBaseException()?.Message ?? exception?.Message ?? "Unknown error";
    }
}

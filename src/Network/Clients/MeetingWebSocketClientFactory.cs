/*
 * Builds socket clients for meeting streams whose sockets use the configured proxy and whose
 * events go to caller callbacks. The client is returned unstarted, so the caller must call Start
 * and later dispose it. Each event stream is observed on the thread pool. Every callback runs
 * inside InvokeSafely, so a throwing handler is logged rather than ending the subscription.
 */
using System;
using System.Net.WebSockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Websocket.Client;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Network.Proxy;

namespace ZalreLia.Network.Clients;

internal static class MeetingWebSocketClientFactory
{
    private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ErrorReconnectTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(10);

    public static WebsocketClient Create(
        string url,
        Action<ResponseMessage>? onMessage,
        Action<ReconnectionInfo>? onReconnected,
        Action<DisconnectionInfo>? onDisconnected,
        Action<Exception>? onError)
    {
        // Runs for every connection attempt, reconnections included, so the proxy configuration is
        // applied to each new socket.
        Func<ClientWebSocket> socketFactory = () =>
        {
            var socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = KeepAliveInterval;
            ProxyManager.Configure(socket.Options, url);
            return socket;
        };
        // Reconnects after 60 seconds without messages, or 30 seconds after an error.
        var client = new WebsocketClient(new Uri(url), socketFactory)
        {
            ReconnectTimeout = ReconnectTimeout,
            ErrorReconnectTimeout = ErrorReconnectTimeout,
            IsReconnectionEnabled = true
        };

        // The subscription handles are not kept and last as long as the client's streams. Errors
        // from all three streams go to the same onError callback.
        client.MessageReceived
            .ObserveOn(TaskPoolScheduler.Default)
            .Subscribe(message => InvokeSafely(() => onMessage?.Invoke(message), "message"), error => InvokeSafely(() => onError?.Invoke(error), "message-error"));

        client.ReconnectionHappened
            .ObserveOn(TaskPoolScheduler.Default)
            .Subscribe(info => InvokeSafely(() => onReconnected?.Invoke(info), "reconnected"), error => InvokeSafely(() => onError?.Invoke(error), "reconnected-error"));

        client.DisconnectionHappened
            .ObserveOn(TaskPoolScheduler.Default)
            .Subscribe(info => InvokeSafely(() => onDisconnected?.Invoke(info), "disconnected"), error => InvokeSafely(() => onError?.Invoke(error), "disconnected-error"));

        return client;
    }

    /// <summary>
    /// A null callback does nothing, and exceptions are logged through ClsLog and not rethrown.
    /// </summary>
    private static void InvokeSafely(Action? callback, string source)
    {
        try
        {
            callback?.Invoke();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }
}

/*
 * The meeting boards' shared handling of their WebSocket's life events. A reconnection reopens the
 * channel and reports a failed reopen. A disconnection that the app did not ask for (not Exit or
 * ByUser) is logged with its URL and shown with its detail text. An error is logged with the
 * caller's prefix and shown with its message. The callers pass the UI steps, so this holds no
 * window.
 */
using Websocket.Client;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.UI.Shared;

internal static class MeetingWebSocketLifecycleHelper
{
    public static void HandleReconnected(ReconnectionInfo? info, Action open, Action showError)
    {
        ClsLog.Info($"WebSocket connected. Type={info?.Type}");
        try
        {
            open();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            showError();
        }
    }

    public static void HandleDisconnected(DisconnectionInfo? info, string? url, Action<string> showDetail)
    {
        if (info?.Type is DisconnectionType.Exit or DisconnectionType.ByUser)
        {
            return;
        }

        string detail = info?.CloseStatusDescription ?? info?.Exception?.Message ?? info?.Type.ToString() ?? string.Empty;
        ClsLog.Warn("WebSocket disconnected. Url={0} Type={1} Detail={2}", url ?? "-", info?.Type.ToString() ?? "-", detail);
        showDetail(detail);
    }

    public static void HandleError(Exception ex, string? url, string prefix, Action<string> showMessage)
    {
        ClsLog.Error(ex, prefix + (url ?? "-"));
        showMessage(ex.Message);
    }
}

/*
 * The popups every screen reaches through one static call, from any thread. ShowMessage hands the
 * text to the shared message dialog and returns at once. The proxy-authentication prompt runs on
 * the dispatcher and blocks until the user answers: when a proxy is in use the user can enter its
 * credentials, which are kept for this session so the next request can pass; otherwise, or when
 * the prompt is cancelled, the blocked-access message is shown. The join/leave and audio-device
 * notices are opened over the given caption board and handed back, so the board can close them.
 */
using System.Windows;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Network.Proxy;

namespace ZalreLia.UI.Shared;

public static class PopupHelper
{
    public static void ShowMessage(string message) => ShowMessage(message, null);

    public static void ShowMessage(string message, Window? owner) =>
        _ = AppDialogService.ShowMessageAsync(message, owner);

    /// <summary>
    /// Returns true only when the user entered proxy credentials, so the caller can retry the
    /// request. showResult false leaves out the blocked-access message after a cancelled prompt.
    /// </summary>
    public static bool ShowProxyAuthenticationRequiredMessage(Window? owner = null, string? requestUrl = null, bool showResult = true)
    {
        if (!ProxyManager.HasResolvedProxy(requestUrl))
        {
            ShowMessage(MessageDefault.ProxyAuthenticationRequired, owner);
            return false;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return false;
        }

        bool entered = dispatcher.Invoke(() =>
        {
            var (userName, password) = ProxyManager.GetSessionCredentials(requestUrl);
            var prompt = new CProxyAuthentication();
            if (!prompt.ShowPrompt(userName, password, owner))
            {
                return false;
            }

            return ProxyManager.SetSessionCredentials(prompt.ProxyUserName, prompt.ProxyPassword, requestUrl);
        });

        if (!entered && showResult)
        {
            ShowMessage(MessageDefault.ProxyAuthenticationRequired, owner);
        }
        return entered;
    }

    /// <summary>
    /// The AI service's hook: its callers report a proxy 407 (isSelfSecretFailure false), which
    /// gets the same prompt for the failed URL.
    /// </summary>
    public static bool ShowProxyAuthenticationRequiredMessage(string? requestUrl, bool isSelfSecretFailure) =>
        ShowProxyAuthenticationRequiredMessage(null, requestUrl);

    /// <summary>
    /// Returns true when the exception was a proxy-authentication failure and the prompt was
    /// shown; other exceptions are left to the caller.
    /// </summary>
    public static bool TryHandleProxyAuthenticationException(Exception exception, string? requestUrl)
    {
        if (!ProxyManager.IsProxyAuthenticationFailure(exception))
        {
            return false;
        }

        ShowProxyAuthenticationRequiredMessage(null, requestUrl);
        return true;
    }

    public static CInOutMsg ShowInOutPopup(bool isJoin, string userName, CWindowBase parent)
    {
        var popup = new CInOutMsg(isJoin, userName, parent);
        popup.Show();
        return popup;
    }

    public static CInOutAudioDeviceMsg ShowInOutAudioDevicePopup(string micName, string systemOutName, CWindowBase parent)
    {
        var popup = new CInOutAudioDeviceMsg(micName, systemOutName, parent);
        popup.Show();
        return popup;
    }
}

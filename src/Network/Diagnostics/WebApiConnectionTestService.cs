/*
 * Checks whether the web API is usable for the signed-in user. It first asks the OS whether any
 * network is available. If the user has both a code and a token, it validates the token through
 * TokenEx with the context from the provider. Status codes and errors come back through callbacks
 * into locals that the local Result helper copies into every failure result. Exceptions become
 * readable detail text, and proxy-authentication failures are marked or cleared.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

using ZalreLia.Models;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Network.Proxy;

namespace ZalreLia.Network.Diagnostics;

/// <summary>
/// Inputs for Check; every member may be null, and a missing provider or context skips the token
/// request.
/// </summary>
internal sealed class WebApiConnectionTestRequest
{
    public UserInfo? CurrentUser { get; init; }
    public Func<ApiContext?>? ApiContextProvider { get; init; }
    public Action<ConnectionTestStage, int?>? Observe { get; init; }
}

internal static class WebApiConnectionTestService
{
    public static ConnectionTestResult Check(WebApiConnectionTestRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        int? status = null;
        Exception? failure = null;
        string? targetUrl = null;
        try
        {
            request.Observe?.Invoke(ConnectionTestStage.NetworkAvailabilityCheck, null);
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return Result("network disconnected");
            }

            var user = request.CurrentUser;
            // Both the user code and the token must be non-blank, otherwise the result is "login
            // required".
            if (!string.IsNullOrWhiteSpace(user?.UserCode) && !string.IsNullOrWhiteSpace(user.Token))
            {
                var context = request.ApiContextProvider?.Invoke();
                targetUrl = context?.GetTokenCommonVersion?.RequestUrl;
                if (context is not null)
                    request.Observe?.Invoke(ConnectionTestStage.HttpTokenRequest, null);
                // The first callback keeps any earlier status when its code is null but always
                // replaces failure, even with null; the second overwrites status. So a 401 set by
                // the second callback survives a later failure callback with a null code.
                var tokenChecked = context is not null
                    && TokenEx.CheckToken(
                        context,
                        true,
                        (code, error) =>
                        {
                            var registeredStatus = code is null ? null : (int?)code.Value;
                            status = registeredStatus ?? status;
                            failure = error;
                        },
                        code => status = (int)code);

                if (context is not null)
                    request.Observe?.Invoke(ConnectionTestStage.HttpTokenResult, status);
                if (tokenChecked)
                {
                    // Clears the mark with no target, unlike the gRPC check, which passes its
                    // address.
                    ProxyManager.ClearProxyAuthenticationFailed();
                    return new()
                    {
                        IsSuccess = true,
                        HttpStatus = status,
                        TargetUrl = targetUrl
                    };
                }

                // Prefers TokenEx's last failure message.
                return Result(
                    TokenEx.ConsumeLastFailureMessage() ?? "token check failed");
            }

            return Result("login required");
        }
        catch (WebException exception)
        {
            // Builds text such as "ProtocolError: 407 ProxyAuthenticationRequired: message",
            // adding the HTTP part only when a response exists.
            MarkProxyAuthenticationFailure(exception);
            var message = exception.Status.ToString();
            if (exception.Response is HttpWebResponse response)
            {
                message += $": {(int)response.StatusCode} {response.StatusCode}";
            }

            var detail = SafeMessage(exception);
            if (!string.IsNullOrWhiteSpace(detail))
            {
                message += ": " + detail;
            }

            return Result(message, exception);
        }
        catch (HttpRequestException exception)
        {
            MarkProxyAuthenticationFailure(exception);
            return Result(SafeMessage(exception), exception);
        }
        catch (TaskCanceledException exception)
        {
            // Any TaskCanceledException is labelled a timeout.
            return Result("timeout: " + SafeMessage(exception), exception);
        }
        catch (Exception exception)
        {
            return Result(SafeMessage(exception), exception);
        }

        // An explicit exception wins over one captured by the token callback; status and target
        // URL are whatever was captured before the failure.
        ConnectionTestResult Result(string detail, Exception? error = null)
            => new()
            {
                Detail = detail,
                Exception = error ?? failure,
                HttpStatus = status,
                TargetUrl = targetUrl
            };
    }

    private static void MarkProxyAuthenticationFailure(Exception exception)
    {
        if (ProxyManager.IsProxyAuthenticationFailure(exception))
            ProxyManager.MarkProxyAuthenticationFailed();
    }

    /// <summary>
    /// Uses the innermost exception's message, falling back to the outer one, then to fixed text,
    /// so it never returns null.
    /// </summary>
    private static string SafeMessage(Exception exception)
    {
        return exception?.GetBaseException()?.Message
            ?? exception?.Message
            ?? "Unknown error";
    }
}

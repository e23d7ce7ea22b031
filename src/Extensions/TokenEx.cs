/*
 * Creates a random session token, registers it with the web API for the current user, and later
 * checks the server's stored token against the local one. InitializeSessionToken and CheckToken
 * both run their work inside AuthenticationTokenCoordinator.Execute. Before relying on a result,
 * they check that AppContext.User is still the same object they were handed, so a user that
 * changed mid-call makes them return false. Every outcome writes the shared static
 * LastFailureMessage: null on success, a failure text otherwise. Callers read and clear it once
 * through ConsumeLastFailureMessage. Popups are shown unless suppressDialogs is set.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Network.Diagnostics;
using ZalreLia.Properties;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Shared;

namespace ZalreLia.Extensions;

/// <summary>
/// クラス:トークン拡張クラス<br />
/// Class: Token extension class
/// </summary>
internal static class TokenEx
{
    /// <summary>
    /// A single static slot shared by every call and user; each success sets it to null and each
    /// failure overwrites it, so it only reflects the most recent outcome.
    /// </summary>
    public static string? LastFailureMessage { get; private set; }

    /// <summary>
    /// Read-and-clear, so one failure text is handed to a caller once; a second call returns null
    /// until another failure is recorded.
    /// </summary>
    public static string? ConsumeLastFailureMessage()
    {
        var message = LastFailureMessage;
        LastFailureMessage = null;
        return message;
    }

    /// <summary>
    /// トークン生成<br />
    /// token generation
    /// </summary>
    /// <returns>トークン情報<br />token information</returns>
    public static string GenerateToken()
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var sb = new StringBuilder();
        // Draws 32 characters from the 62 above with RandomNumberGenerator.GetInt32, which picks
        // each index uniformly. The result is always 32 alphanumeric characters, about 32 ×
        // log2(62) ≈ 190 bits of randomness.
        for (var i = 0; i < 32; i++)
        {
            sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns true at once, with no network call, when the user already holds a token; only a user
    /// with a code but no token gets a fresh one registered.
    /// </summary>
    public static bool InitializeSessionToken(ApiContext apiContext, bool suppressDialogs = false)
    {
        return AuthenticationTokenCoordinator.Execute(user =>
        {
            // Fails when the coordinator's user is no longer the current AppContext.User or has no
            // user code.
            if (!ReferenceEquals(AppContext.User, user) || string.IsNullOrWhiteSpace(user.UserCode))
            {
                LastFailureMessage = Resources.AuthenticationFailed;
                return false;
            }

            if (!string.IsNullOrWhiteSpace(user.Token))
            {
                LastFailureMessage = null;
                return true;
            }

            return SaveTokenCore(user, apiContext, suppressDialogs);
        });
    }

    static bool SaveTokenCore(UserInfo user, ApiContext apiContext, bool suppressDialogs)
    {
        // The new token is sent to the server before it is stored locally, so any rejected request
        // leaves user.Token unchanged.
        var tokenStr = GenerateToken();
        var result = apiContext.UpdateTokenCommonVersion.PostCall("\"user_code\":\"{0}\",\"caption_authentication_token\":\"{1}\"", user.UserCode, tokenStr);
        if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
        {
            LastFailureMessage = CommunicationErrorMessages.BuildWebApiMessage(result.StatusCode, result.Message);
            // LastFailureMessage is always set here; the popup is skipped when dialogs are
            // suppressed or the response message is exactly "-1".
            if (!suppressDialogs && result.Message != "-1")
                PopupHelper.ShowProxyAuthenticationRequiredMessage();
            return false;
        }

        if (result.StatusCode != HttpStatusCode.OK)
        {
            ClsLog.Error(result.StatusCode);
            var message = CommunicationErrorMessages.BuildWebApiMessage(result.StatusCode, result.Message);
            LastFailureMessage = message;
            // If the server's message is one of the known responses, the popup shows it verbatim,
            // while LastFailureMessage keeps the built text.
            if (MessageDefault.ResponseMessages.Contains(result.Message))
            {
                message = result.Message;
            }

            if (!suppressDialogs)
            {
                PopupHelper.ShowMessage(message);
            }

            return false;
        }

        // Re-checks the user after the network round trip; if it changed, nothing is stored and
        // LastFailureMessage is set to AuthenticationFailed.
        if (!ReferenceEquals(AppContext.User, user))
        {
            LastFailureMessage = Resources.AuthenticationFailed;
            return false;
        }
        AuthenticationTokenCoordinator.UpdateTokenUnderLock(
            user,
            tokenStr,
            "login-initialization");
        LastFailureMessage = null;
        return true;
    }

    /// <summary>
    /// A purely local check with no server call; it sets the shared message either way.
    /// </summary>
    public static bool HasSessionToken()
    {
        var user = AppContext.User;
        var result = !string.IsNullOrWhiteSpace(user?.UserCode) && !string.IsNullOrWhiteSpace(user.Token);
        LastFailureMessage = result ? null : Resources.AuthenticationFailed;
        return result;
    }

    static GetTokenModel? GetAPITokenCore(
        UserInfo? user,
        ApiContext apiContext,
        bool suppressDialogs,
        Action<HttpStatusCode?, Exception?>? failureObserver,
        Action<HttpStatusCode>? responseObserver)
    {
        var refApiContext = apiContext.GetTokenCommonVersion;
        // Fetches the server's record by user code.
        var result = refApiContext.GetCall("{0}", user!.UserCode);

        // responseObserver sees every status code. failureObserver is called only when the call
        // was unsuccessful or the status is not OK.
        responseObserver?.Invoke(result.StatusCode);

        if (!result.Success || result.StatusCode != HttpStatusCode.OK)
        {
            failureObserver?.Invoke(result.StatusCode, null);
        }

        // Success needs both the Success flag and status OK; a 200 without Success still counts as
        // a failure below.
        if (result is { Success: true, StatusCode: HttpStatusCode.OK })
        {
            LastFailureMessage = null;
            return result.Data;
        }

        if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
        {
            LastFailureMessage = CommunicationErrorMessages.BuildWebApiMessage(result.StatusCode, result.Message);
            if (!suppressDialogs)
                PopupHelper.ShowProxyAuthenticationRequiredMessage();
            return null;
        }

        ClsLog.Error(result.StatusCode);
        var message = CommunicationErrorMessages.BuildWebApiMessage(result.StatusCode, result.Message);
        LastFailureMessage = message;
        if (MessageDefault.ResponseMessages.Contains(result.Message))
        {
            message = result.Message;
        }

        if (!suppressDialogs)
        {
            PopupHelper.ShowMessage(message);
        }

        return null;
    }

    /// <summary>
    /// Fails early, with AuthenticationFailed, when there is no local token. Otherwise it asks the
    /// server and succeeds only if the server's token is non-blank and equals user.Token exactly.
    /// </summary>
    public static bool CheckToken(
        this ApiContext apiContext,
        bool suppressDialogs = false,
        Action<HttpStatusCode?, Exception?>? failureObserver = null,
        Action<HttpStatusCode>? responseObserver = null)
    {
        if (!HasSessionToken())
        {
            return false;
        }

        return AuthenticationTokenCoordinator.Execute(user =>
        {
            try
            {
                var apiResult = GetAPITokenCore(
                    user,
                    apiContext,
                    suppressDialogs,
                    failureObserver,
                    responseObserver);

                if (apiResult != null &&
                    ReferenceEquals(AppContext.User, user) &&
                    !string.IsNullOrWhiteSpace(apiResult.caption_authentication_token) &&
                    user.Token == apiResult.caption_authentication_token)
                {
                    return true;
                }

                // A null result means GetAPITokenCore already recorded the message and showed any
                // dialog. A non-null result here is a token mismatch or a user switch, so it is
                // reported to failureObserver with status OK and no exception.
                if (apiResult != null)
                {
                    failureObserver?.Invoke(HttpStatusCode.OK, null);
                    LastFailureMessage = Resources.AuthenticationFailed;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the call are logged, passed to failureObserver with a null
                // status, and turned into the failure message; the method then returns false
                // instead of throwing.
                ClsLog.Error(ex);
                failureObserver?.Invoke(null, ex);
                LastFailureMessage = CommunicationErrorMessages.BuildWebApiMessage(null, ex.Message);
            }

            return false;
        });
    }
}

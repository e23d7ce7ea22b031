/*
 * Turns a model class into a callable endpoint. The constructor reads positional arguments from
 * the class's first attribute and formats them into the schema's URL template. The public call
 * methods build a JSON body or query with string.Format and send it synchronously through a
 * per-call HttpClient. They then turn the response, or any thrown exception, into a Result<T>.
 * When a user is signed in, calls run through AuthenticationTokenCoordinator for that user: a
 * successful reply carrying a string token updates the user's token, and a reply arriving after
 * the current user object was replaced is discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Network.Diagnostics;
using ZalreLia.Network.Proxy;
using ZalreLia.Properties;
using ZalreLia.Services.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalreLia.Models;

/// <summary>
/// T must carry the ModelAtr endpoint attribute (the compiler may add others before it); without
/// it the constructor throws.
/// </summary>
public class Model<T> : IModel<T> where T : new()
{
    protected string? nameUrl;
    protected string? controllerUrl;
    protected string? actionUrl;
    /// <summary>
    /// hasVariable decides whether a successful body is parsed into T at all; hasData decides
    /// whether the body is first wrapped as the value of a data property.
    /// </summary>
    protected bool hasVariable;
    protected bool hasData;
    protected SchemaVersionEnum schemaVersionEnum;
    protected string url;
    public string RequestUrl => url;

    public Model(SchemaVersionEnum schemaVersionEnum)
    {
        var sb = new StringBuilder();

        // Arguments are read by position. For example, [ModelAtr("users", "caption", "login",
        // true, false)] gives name users, controller caption and action login, with the body
        // parsed and not wrapped.
        var attr = typeof(T).GetCustomAttributesData().First(data => data.AttributeType == typeof(ModelAtrAttribute));
        nameUrl = attr.ConstructorArguments[0].Value!.ToString();
        controllerUrl = attr.ConstructorArguments[1].Value!.ToString();
        actionUrl = attr.ConstructorArguments[2].Value!.ToString();
        hasVariable = (bool)attr.ConstructorArguments[3].Value!;
        hasData = (bool)attr.ConstructorArguments[4].Value!;

        url = sb.AppendFormat(schemaVersionEnum.GetUrl(), nameUrl!, controllerUrl!, actionUrl!).ToString();

        // With an empty action, as on GroupIdCheckingModel, the final character of the formatted
        // URL is dropped, so nothing the template adds for the missing action segment remains at
        // the end.
        if (string.IsNullOrEmpty(actionUrl))
        {
            url = url[0..^1];
        }

        this.schemaVersionEnum = schemaVersionEnum;
    }

#pragma warning disable VSTHRD002
    /// <summary>
    /// Blocks until the whole body is buffered. The client comes from ApiContext's factory per call
    /// and is disposed on return, and the Lite schema selects the factory's lite base. The response
    /// itself is returned undisposed, and ExecuteCallCore disposes it after reading.
    /// </summary>
    private HttpResponseMessage Send(HttpMethod method, string requestUrl, string? jsonBody = null, Dictionary<string, string>? headers = null)
    {
        using var httpClient = ApiContext.ApiHttpClientFactory.CreateHttpClient(
            requestUrl,
            timeout: null,
            forceLite: schemaVersionEnum == SchemaVersionEnum.Lite);

        using var request = new HttpRequestMessage(method, requestUrl);
        // A null or whitespace body sends no content, so plain GET calls carry no Content-Type.
        if (!string.IsNullOrWhiteSpace(jsonBody))
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        if (headers != null)
        {
            foreach (var header in headers)
            {
                // Removing first makes the caller's value replace any header of the same name
                // instead of adding a second value; the unvalidated add passes values such as
                // tokens through unchanged.
                request.Headers.Remove(header.Key);
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        return httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead).GetAwaiter().GetResult();
    }
#pragma warning restore VSTHRD002

    /// <summary>
    /// Returns a new array in which strings get backslashes, double quotes and control characters
    /// escaped, so they can sit inside a JSON string literal; other values pass through to
    /// string.Format. Each character is escaped once: a"b\c becomes a\"b\\c. A null input gives
    /// an empty array.
    /// </summary>
    private object[] NormalizeParams(object[]? parameters)
    {
        if (parameters == null)
        {
            return Array.Empty<object>();
        }

        var normalized = new object[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            if (parameters[i] is string value)
            {
                normalized[i] = JsonConvert.ToString(value)[1..^1];
            }
            else
            {
                normalized[i] = parameters[i];
            }
        }

        return normalized;
    }

    /// <summary>
    /// templateParam is the inside of a JSON object, so literal braces in it must be doubled.
    /// Example: template "mail":"{0}","pin":{1} with x"y and 42 sends {"mail":"x\"y","pin":42}.
    /// </summary>
    protected HttpResponseMessage Post(string templateParam, object[] _params)
    {
        var parameters = NormalizeParams(_params);
        var json = "{" + string.Format(templateParam, parameters) + "}";
        return Send(HttpMethod.Post, url, json);
    }

    protected HttpResponseMessage Patch(string templateParam, object[] _params)
    {
        var parameters = NormalizeParams(_params);
        var json = "{" + string.Format(templateParam, parameters) + "}";
        return Send(HttpMethod.Patch, url, json);
    }

    protected HttpResponseMessage PatchWithHeaders(Dictionary<string, string> headers, string templateParam, object[] _params)
    {
        var parameters = NormalizeParams(_params);
        var json = "{" + string.Format(templateParam, parameters) + "}";
        return Send(HttpMethod.Patch, url, json, headers);
    }

    protected HttpResponseMessage Get()
    {
        return Send(HttpMethod.Get, url);
    }

    /// <summary>
    /// The formatted template is appended straight to the URL; no URL encoding is applied.
    /// </summary>
    protected HttpResponseMessage Get(string templateParam, object[] _params)
    {
        var query = string.Format(templateParam, NormalizeParams(_params));
        return Send(HttpMethod.Get, url + query);
    }

    protected HttpResponseMessage GetWithHeaders(Dictionary<string, string> headers)
    {
        return Send(HttpMethod.Get, url, null, headers);
    }

    /// <summary>
    /// A suffix starting with ? is treated as a query: trailing slashes are trimmed from the URL
    /// first, so .../get/ plus ?id=5 becomes .../get?id=5. Any other suffix is appended as is, and
    /// null or empty sends the bare URL.
    /// </summary>
    protected HttpResponseMessage GetWithHeaders(Dictionary<string, string> headers, string _params)
    {
        var requestUrl = !string.IsNullOrEmpty(_params) && _params.StartsWith("?", StringComparison.Ordinal)
            ? url.TrimEnd('/') + _params
            : url + _params;
        return Send(HttpMethod.Get, requestUrl, null, headers);
    }

    /// <summary>
    /// Here _params is the complete JSON body, sent without braces being added or strings being
    /// escaped.
    /// </summary>
    protected HttpResponseMessage PostWithHeaders(Dictionary<string, string> headers, string _params)
    {
        return Send(HttpMethod.Post, url, _params, headers);
    }

    protected HttpResponseMessage PostWithHeaders(Dictionary<string, string> headers, string templateParam, object[] _params)
    {
        var parameters = NormalizeParams(_params);
        var json = "{" + string.Format(templateParam, parameters) + "}";
        return Send(HttpMethod.Post, url, json, headers);
    }

    /// <summary>
    /// Maps a transport failure to a status code after logging the exception and an endpoint
    /// diagnostic line. Success is never set here.
    /// </summary>
    private Result<T> CreateErrorResult(Exception ex)
    {
        Infrastructure.Logging.ClsLog.Error(ex);

        Infrastructure.Logging.ClsLog.Error($"ApiCall[TransportFailed] model={typeof(T).Name} endpoint={YyApisAuthenticationDiagnostics.Endpoint(url)} {YyApisAuthenticationDiagnostics.Failure(ex)}");

        var result = new Result<T>();

        // タイムアウトの場合
        if (ex is System.Threading.Tasks.TaskCanceledException || ex is OperationCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, a subclass of
            // OperationCanceledException, so timeouts and cancellations both become 408.
            result.StatusCode = HttpStatusCode.RequestTimeout;
            result.Message = ex.Message;
            return result;
        }

        // プロキシ認証エラーの場合
        if (ProxyManager.IsProxyAuthenticationFailure(ex))
        {
            // This check runs before the HttpRequestException branch, so a proxy failure raised as
            // that type is reported as 407 rather than 400. The proxy is also marked as failed for
            // this URL and schema.
            ProxyManager.MarkProxyAuthenticationFailed(url, schemaVersionEnum == SchemaVersionEnum.Lite);
            result.StatusCode = HttpStatusCode.ProxyAuthenticationRequired;
            result.Message = ex.Message;
            return result;
        }

        // .NETの HttpRequestException の場合
        if (ex is HttpRequestException httpRequestException)
        {
            result.StatusCode = HttpStatusCode.BadRequest;
            result.Message = httpRequestException.Message;
            return result;
        }

        // 旧.NET Framework の WebException の場合（万が一残っていた場合のフォールバック）
        if (ex is WebException webException)
        {
            result.StatusCode = HttpStatusCode.BadRequest;
            result.Message = webException.Message;
            return result;
        }

        // その他のエラー
        result.StatusCode = HttpStatusCode.BadRequest;
        result.Message = ex.Message;
        return result;
    }

    /// <summary>
    /// Builds a new failed 401 with the localized authentication message. ExecuteSessionCall
    /// returns it for replies from a replaced session, and also hands it to the coordinator as its
    /// alternative result.
    /// </summary>
    private static Result<T> SessionEnded()
    {
        // 送信中にSessionを差し替えた古い応答は、
        // 新Sessionへ適用せずRestartを要求する。
        return new Result<T>
        {
            Success = false,
            StatusCode = HttpStatusCode.Unauthorized,
            Message = Resources.AuthenticationFailed,
        };
    }

    /// <summary>
    /// Header calls are tied to a session only when both Code and Access-Token keys are present.
    /// Otherwise they go through ExecuteCall, with a null dictionary replaced by an empty one.
    /// </summary>
    private Result<T> ExecuteAuthenticatedCall(
        Dictionary<string, string>? headers,
        Func<Dictionary<string, string>, HttpResponseMessage> send,
        List<HttpStatusCode>? deserializeStatusCodes = null)
    {
        if (headers == null
            || !headers.ContainsKey("Code")
            || !headers.ContainsKey("Access-Token"))
        {
            return ExecuteCall(() => send(headers ?? []), deserializeStatusCodes);
        }

        // The headers are copied, so the caller's dictionary is never changed by the token rewrite
        // below.
        var owner = AuthenticatedRequestHeaders.GetOwner(headers)!;
        var requestHeaders = new Dictionary<string, string>(headers);

        // Tokenの読み出し・送信・更新成功時の書き戻しは1回の更新操作として扱う。
        return ExecuteSessionCall(
            owner,
            () =>
            {
                // The owner's token is read inside the coordinated section, so a token refreshed
                // by an earlier call replaces whatever Access-Token value the caller passed in.
                requestHeaders["Access-Token"] = owner.Token;
                return send(requestHeaders);
            },
            deserializeStatusCodes);
    }

    private Result<T> ExecuteCall(
        Func<HttpResponseMessage> send,
        List<HttpStatusCode>? deserializeStatusCodes = null)
    {
        // The current user is captured once before sending; ExecuteSessionCall later compares the
        // reply's session against this object.
        var initialSession = AppContext.User;

        // LoginModel自体はTokenを送らず先行する必要がある。
        if (initialSession is null || typeof(LoginModel).IsAssignableFrom(typeof(T)))
        {
            // Calls made with nobody signed in, and calls for LoginModel or a subclass such as
            // LoginFullModel, run outside the coordinator and never update a token.
            return ExecuteCallCore(send, deserializeStatusCodes);
        }

        return ExecuteSessionCall(initialSession, send, deserializeStatusCodes);
    }

    private Result<T> ExecuteSessionCall(
        UserInfo owner,
        Func<HttpResponseMessage> send,
        List<HttpStatusCode>? deserializeStatusCodes)
    {
        // The send, the session check and the token write run as one unit under the coordinator
        // for this owner.
        return AuthenticationTokenCoordinator.ExecuteForUser(
            owner,
            () =>
            {
                var result = ExecuteCallCore(send, deserializeStatusCodes);

                // Loginまたは他操作がSessionを差し替えた場合、
                // この送信開始時Sessionの応答を採用しない。
                if (!ReferenceEquals(owner, AppContext.User))
                {
                    return SessionEnded();
                }

                // Because && binds tighter than ||, this means any 2xx status, or a 409 whose
                // parsed data is a NewMeetingChannelModel with a meeting. The 409 case only
                // reaches the update when the caller's accepted codes include Conflict, since
                // Success must also be true.
                var isSessionUpdateResponse = (result.StatusCode >= HttpStatusCode.OK && result.StatusCode < HttpStatusCode.MultipleChoices) ||
                                              result.StatusCode == HttpStatusCode.Conflict && result.Data is NewMeetingChannelModel { meeting: not null };

                // 更新成功時のtokenを読み直さず、送信時Sessionの最新内容へ反映する。
                if (result.Success && isSessionUpdateResponse && !string.IsNullOrWhiteSpace(result.Message))
                {
                    try
                    {
                        // The token is read from the raw body rather than from Data, so models
                        // with hasVariable false still refresh it. Example: a 201 body
                        // {"token":"abc"} stores abc for the owner, while a missing, null or
                        // numeric token changes nothing. A body that is not a JSON object, such as
                        // an array, throws a JsonException subtype and is ignored.
                        var token = JObject.Parse(result.Message)["token"];
                        if (token?.Type == JTokenType.String)
                        {
                            AuthenticationTokenCoordinator.UpdateTokenUnderLock(owner, token.Value<string>()!, "api-response");
                        }
                    }
                    catch (JsonException)
                    {
                        // tokenを持たない応答、または不正JSONはToken更新しない。
                    }
                }

                return result;
            },
            SessionEnded);
    }

    /// <summary>
    /// Message holds the raw body and StatusCode the HTTP status, whatever they are. Success and
    /// Data come from DeserializeObject, which uses 200, 201 and 204 unless a list of accepted
    /// codes is given. Exceptions from the send or the body read become a CreateErrorResult result.
    /// </summary>
    private Result<T> ExecuteCallCore(
        Func<HttpResponseMessage> send,
        List<HttpStatusCode>? deserializeStatusCodes = null)
    {
        try
        {
            using var response = send();
            if (response == null)
            {
                return new Result<T>
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    Message = "No response was returned.",
                };
            }

            // Failure statuses are logged but still read and returned, so callers can inspect the
            // error body.
            if (!response.IsSuccessStatusCode)
            {
                Infrastructure.Logging.ClsLog.Error(response.StatusCode);
            }

            var result = new Result<T>
            {
                Message = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
                StatusCode = response.StatusCode,
            };

            return deserializeStatusCodes == null
                ? DeserializeObject(result)
                : DeserializeObject(result, deserializeStatusCodes);
        }
        catch (Exception ex)
        {
            return CreateErrorResult(ex);
        }
    }

    public Result<T> PostCall(string templateParam, params object[] _params)
    {
        return ExecuteCall(() => Post(templateParam, _params));
    }

    public Result<T> PatchCall(string templateParam, params object[] _params)
    {
        return ExecuteCall(() => Patch(templateParam, _params));
    }

    public Result<T> PatchWithHeaderCall(Dictionary<string, string> headers, string templateParam, params object[] _params)
    {
        return ExecuteAuthenticatedCall(headers, effective => PatchWithHeaders(effective, templateParam, _params));
    }

    public Result<T> PostWithHeaderCall(Dictionary<string, string> headers, string templateParam, params object[] _params)
    {
        return ExecuteAuthenticatedCall(headers, effective => PostWithHeaders(effective, templateParam, _params));
    }

    /// <summary>
    /// The accepted codes decide both Success and whether the body is parsed; for example, passing
    /// OK and Conflict lets a 409 body fill Data.
    /// </summary>
    public Result<T> PostWithHeaderCall(Dictionary<string, string> headers, List<HttpStatusCode> deserializeStatusCodes, string _params)
    {
        return ExecuteAuthenticatedCall(
            headers,
            effective => PostWithHeaders(effective, _params),
            deserializeStatusCodes);
    }

    public Result<T> GetCall()
    {
        return ExecuteCall(Get);
    }

    public Result<T> GetCall(string templateParam, params object[] _params)
    {
        return ExecuteCall(() => Get(templateParam, _params));
    }

    public Result<T> GetWithHeaderCall(Dictionary<string, string> headers, List<HttpStatusCode> deserializeStatusCodes)
    {
        return ExecuteAuthenticatedCall(
            headers,
            effective => GetWithHeaders(effective),
            deserializeStatusCodes);
    }

    /// <summary>
    /// Builds the same body as Post, but escapes the strings in the caller's own array, so that
    /// array holds the escaped values afterwards.
    /// </summary>
    public string CreateHttpPostParamString(string templateParam, params object[] _params)
    {
        for (var i = 0; i < _params.Length; ++i)
        {
            if (_params[i].GetType() == typeof(string))
            {
                _params[i] = JsonConvert.ToString(_params[i].ToString()!)[1..^1];
            }
        }

        return "{" + string.Format(templateParam, _params) + "}";
    }

    public Result<T> GetWithHeaderCall(Dictionary<string, string> headers, List<HttpStatusCode> deserializeStatusCodes, string _params)
    {
        return ExecuteAuthenticatedCall(
            headers,
            effective => GetWithHeaders(effective, _params),
            deserializeStatusCodes);
    }

    /// <summary>
    /// Uses the same in-place escaping without adding braces; the result is appended to the URL by
    /// Get.
    /// </summary>
    public string CreateHttpGetParamString(string templateParam, params object[] _params)
    {
        for (var i = 0; i < _params.Length; ++i)
        {
            if (_params[i].GetType() == typeof(string))
            {
                _params[i] = _params[i].ToString()!.Replace("\\", "\\\\");
                _params[i] = _params[i].ToString()!.Replace("\"", "\\\"");
            }
        }

        return string.Format(templateParam, _params) ?? "";
    }

    public Result<T> GetWithHeaderCall(Dictionary<string, string> headers)
    {
        return ExecuteAuthenticatedCall(headers, effective => GetWithHeaders(effective));
    }

    /// <summary>
    /// A null body gives Success false and an empty Message. Otherwise Success means 200, 201 or
    /// 204, and only then, with hasVariable set, is the body parsed into T. With hasVariable false,
    /// Data stays unset even on success.
    /// </summary>
    private Result<T> DeserializeObject(Result<T> result)
    {
        try
        {
            if (result.Message == null)
            {
                result.Success = false;
                result.Message = string.Empty;
                return result;
            }

            result.Success = result.StatusCode == HttpStatusCode.OK ||
                             result.StatusCode == HttpStatusCode.Created ||
                             result.StatusCode == HttpStatusCode.NoContent;
            if (result.Success && hasVariable)
            {
                if (hasData)
                {
                    // The body becomes the value of a data property, so [1,2] is parsed as
                    // {"data":[1,2]}, and T needs a data member.
                    result.Data = JsonConvert.DeserializeObject<T>("{\"data\":" + result.Message + "}");
                }
                else
                {
                    result.Data = JsonConvert.DeserializeObject<T>(result.Message);
                }
            }
        }
        catch (Exception e)
        {
            // A parse failure keeps Message and StatusCode but clears Success, so callers still
            // get the raw body of an unreadable reply.
            Infrastructure.Logging.ClsLog.Error(e);
            result.Success = false;
        }

        return result;
    }

    /// <summary>
    /// Same flow, but Success is membership in the caller's list; an empty list makes every reply a
    /// failure.
    /// </summary>
    private Result<T> DeserializeObject(Result<T> result, List<HttpStatusCode> deserializeStatusCodes)
    {
        try
        {
            if (result.Message == null)
            {
                result.Success = false;
                result.Message = string.Empty;
                return result;
            }

            result.Success = deserializeStatusCodes.Contains(result.StatusCode);
            if (result.Success && hasVariable)
            {
                if (hasData)
                {
                    result.Data = JsonConvert.DeserializeObject<T>("{\"data\":" + result.Message + "}");
                }
                else
                {
                    result.Data = JsonConvert.DeserializeObject<T>(result.Message);
                }
            }
        }
        catch (Exception e)
        {
            Infrastructure.Logging.ClsLog.Error(e);
            result.Success = false;
        }

        return result;
    }
}

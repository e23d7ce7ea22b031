/*
 * Classify turns a message, an exception chain, an HTTP status and a WebSocket close status into
 * one failure category, and OutcomeFor maps that category to passed, not started or failed.
 * Display first runs the diagnostic through Sanitize. It then appends codes taken from the live
 * exception chain, or from recorded exception data when the chain lacks them, and joins the pieces
 * with slashes. Every method that inspects exceptions goes through Exceptions, which bounds how
 * much of an exception tree is examined. ConnectionTestLogEntry keeps one test's raw results next
 * to its diagnostic.
 */
using System.Net;
using System.Net.Http;
using Grpc.Core;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Collections;
using System.Text.Json.Serialization;
using ZalreLia.Contanst;
using ZalreLia.Properties;
using ZalreLia.Speech.Streaming;

namespace ZalreLia.Infrastructure.Logging;

internal sealed class ConnectionTestDiagnostic
{
    public ConnectionTestOutcome Outcome { get; set; }
    public ConnectionTestService Service { get; set; }
    public ConnectionTestFailure Failure { get; set; }
    public string? TargetHost { get; set; }
    public int? TargetPort { get; set; }
    public ConnectionTestProtocol Protocol { get; set; }
    public ConnectionTestProxyMode ProxyMode { get; set; }
    /// <summary>
    /// When UsesProxy is null it is left out of the JSON, while the other nullable properties are
    /// written as null.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public bool? UsesProxy { get; set; }
    public bool? HasPacConfiguration { get; set; }
    public int? ElapsedMilliseconds { get; set; }
    public int? TimeoutMilliseconds { get; set; }
    public int? WebSocketCloseStatus { get; set; }
    /// <summary>
    /// Like UsesProxy, this is omitted from the JSON when null; Sanitize only keeps it for the
    /// YyApis service.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GrpcConnectionDiagnostic? Grpc { get; set; }

    /// <summary>
    /// Success wins over any failure value. LoginRequired, EndpointNotConfigured and Canceled mean
    /// the test never really ran, so they give NotStarted; for example, false with Timeout gives
    /// Failed.
    /// </summary>
    internal static ConnectionTestOutcome OutcomeFor(bool success, ConnectionTestFailure failure) =>
        success ? ConnectionTestOutcome.Passed :
        failure is ConnectionTestFailure.LoginRequired or ConnectionTestFailure.EndpointNotConfigured or ConnectionTestFailure.Canceled ? ConnectionTestOutcome.NotStarted : ConnectionTestOutcome.Failed;

    /// <summary>
    /// Parts are appended in a fixed order. Each transport code comes from the exception chain
    /// first and from the first matching recorded entry second, and codes outside their enum or
    /// valid range are dropped.
    /// </summary>
    internal static string Display(ConnectionTestDiagnostic? value, int? httpStatus, Exception? exception,
        List<DiagnosticException>? recorded = null)
    {
        // Sanitize returns null for a null input, so a missing diagnostic is shown with the
        // default enum values and no optional fields.
        var safe = Sanitize(value) ?? new();
        var parts = new List<string> { safe.Outcome.ToString(), safe.ProxyMode.ToString(), safe.Protocol.ToString() };
        if (safe.HasPacConfiguration == true) parts.Add("PAC configured");
        if (safe.Outcome != ConnectionTestOutcome.Passed) parts.Add(safe.Failure.ToString());
        // A status outside 100–599 is treated as absent rather than printed.
        if (httpStatus is >= 100 and <= 599) parts.Add("HTTP " + httpStatus);
        var rpc = Exceptions(exception).OfType<RpcException>().FirstOrDefault();
        // A live RpcException status takes priority over any recorded gRPC status.
        var status = rpc?.StatusCode is { } rpcStatus ? (int)rpcStatus : recorded?.FirstOrDefault(item => item.GrpcStatus is not null)?.GrpcStatus;
        // This is skipped when safe.Grpc is present, because its own description is appended
        // later. For example, a status of 14 adds "gRPC 14 Unavailable".
        if (safe.Grpc is null && status is not null && Enum.IsDefined(typeof(StatusCode), status.Value)) parts.Add("gRPC " + status + " " + (StatusCode)status.Value);
        var socket = Exceptions(exception).OfType<SocketException>().FirstOrDefault();
        // The recorded NativeCode is accepted only if it is a defined SocketError member; for
        // example, 10061 prints as "Socket 10061 ConnectionRefused".
        var socketCode = (int?)socket?.SocketErrorCode ?? recorded?.FirstOrDefault(item => item.Type == "SocketException")?.NativeCode;
        if (socketCode is not null && Enum.IsDefined(typeof(SocketError), socketCode.Value)) parts.Add("Socket " + socketCode + " " + (SocketError)socketCode.Value);
        if (safe.WebSocketCloseStatus is not null) parts.Add("WS " + safe.WebSocketCloseStatus);
        if (safe.ElapsedMilliseconds is not null) parts.Add(safe.ElapsedMilliseconds + " ms");
        if (safe.TimeoutMilliseconds is not null) parts.Add("wait limit " + safe.TimeoutMilliseconds + " ms");
        // TargetHost survives Sanitize only when it is on the allow-list, so unlisted hosts never
        // appear, and the port is only printed next to a kept host.
        if (safe.TargetHost is not null) parts.Add(safe.TargetHost + (safe.TargetPort is null ? "" : ":" + safe.TargetPort));
        var transport = Exceptions(exception).OfType<HttpRequestException>().FirstOrDefault()?.HttpRequestError
            ?? recorded?.FirstOrDefault(item => item.HttpTransportError is not null)?.HttpTransportError;
        // Unknown is excluded because it carries no location information.
        if (transport is not null && Enum.IsDefined(transport.Value) && transport != System.Net.Http.HttpRequestError.Unknown) parts.Add("HTTP transport " + (int)transport + " " + transport);
        var ws = Exceptions(exception).OfType<System.Net.WebSockets.WebSocketException>().FirstOrDefault()?.WebSocketErrorCode
            ?? recorded?.FirstOrDefault(item => item.WebSocketTransportError is not null)?.WebSocketTransportError;
        if (ws is not null && Enum.IsDefined(ws.Value)) parts.Add("WS transport " + (int)ws + " " + ws);
        if (safe.Grpc is not null) parts.Add(GrpcConnectionDiagnostic.Describe(safe.Grpc));
        // When gRPC detail exists, only its PeerStatus is passed on, even if that is null. The
        // exception-derived gRPC status is used only when there is no gRPC detail.
        var interpretation = ConnectionTestTimeline.Interpret(httpStatus, safe.Grpc?.PeerStatus is { } peer ? (int)peer : safe.Grpc is null ? status : null,
            safe.WebSocketCloseStatus, socketCode, safe.Failure);
        if (interpretation is not null) parts.Add(interpretation);
        else if (socketCode is not null || transport is not null || ws is not null) parts.Add("The reported transport code alone does not locate the failure.");
        return string.Join(" / ", parts);
    }

    /// <summary>
    /// This is an allow-list of hosts that may appear in diagnostics, compared without regard to
    /// case: the hosts of each edition's web API and socket URLs and of the speech server.
    /// </summary>
    static readonly HashSet<string> PublicHosts = new(new[]
    {
        ApiConst.FullVersion.URL, ApiConst.FullVersion.SocketUrl, ApiConst.FullVersion.SocketUrlHttps,
        ApiConst.LiteVersion.URL, ApiConst.LiteVersion.SocketUrl, ApiConst.LiteVersion.SocketUrlHttps,
        ApiConst.ObnoZa2019.URL, ApiConst.ObnoZa2019.SocketUrl, ApiConst.ObnoZa2019.SocketUrlHttps,
        "https://" + GrpcStreamingConnectionFactory.DefaultEndpoint
    }.Select(url => new Uri(url).IdnHost), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// TryGetValue returns the listed entry, so the output uses the list's casing, and any host not
    /// on the list becomes null.
    /// </summary>
    internal static string? SafeHost(string? host) => host is not null && PublicHosts.TryGetValue(host, out var safe) ? safe : null;
    /// <summary>
    /// Values outside the enum, such as out-of-range integers read back from JSON, fall back to the
    /// zero value.
    /// </summary>
    internal static T SafeEnum<T>(T value) where T : struct, Enum => Enum.IsDefined(value) ? value : default;

    /// <summary>
    /// Builds a new instance and never changes the input. Every field is validated separately, so
    /// one bad value does not discard the rest.
    /// </summary>
    internal static ConnectionTestDiagnostic? Sanitize(ConnectionTestDiagnostic? value)
    {
        if (value is null) return null;
        return new()
        {
            Outcome = SafeEnum(value.Outcome),
            Service = SafeEnum(value.Service),
            Failure = SafeEnum(value.Failure),
            TargetHost = SafeHost(value.TargetHost),
            TargetPort = SafeHost(value.TargetHost) is not null && value.TargetPort is >= 1 and <= 65535 ? value.TargetPort : null,
            Protocol = SafeEnum(value.Protocol),
            ProxyMode = SafeEnum(value.ProxyMode),
            UsesProxy = value.UsesProxy,
            HasPacConfiguration = value.HasPacConfiguration,
            Grpc = value.Service == ConnectionTestService.YyApis ? GrpcConnectionDiagnostic.Sanitize(value.Grpc) : null,
            ElapsedMilliseconds = value.ElapsedMilliseconds is >= 0 and <= 600000 ? value.ElapsedMilliseconds : null,
            TimeoutMilliseconds = value.TimeoutMilliseconds is > 0 and <= 600000 ? value.TimeoutMilliseconds : null,
            WebSocketCloseStatus = value.WebSocketCloseStatus is not null &&
                Enum.IsDefined(typeof(System.Net.WebSockets.WebSocketCloseStatus), value.WebSocketCloseStatus.Value)
                ? value.WebSocketCloseStatus : null
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "web api" maps to Unknown.
    /// </summary>
    internal static ConnectionTestService GetService(string name) => name switch
    {
        "WEB API" => ConnectionTestService.WebApi,
        "WebSocket" => ConnectionTestService.WebSocket,
        "YYAPIs" => ConnectionTestService.YyApis,
        _ => ConnectionTestService.Unknown
    };

    /// <summary>
    /// Walks the chain breadth-first and lazily, comparing by reference so that cycles and repeated
    /// exceptions are visited once. It yields at most 8 distinct exceptions and queues at most 8
    /// inner exceptions per AggregateException. Display enumerates it again on each call.
    /// </summary>
    internal static IEnumerable<Exception> Exceptions(Exception? exception)
    {
        var pending = new Queue<Exception>();
        var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        if (exception is not null) pending.Enqueue(exception);
        while (pending.Count > 0 && seen.Count < 8)
        {
            var item = pending.Dequeue();
            // A duplicate is skipped without counting toward the limit of 8.
            if (!seen.Add(item)) continue;
            yield return item;
            if (item is AggregateException aggregate) foreach (var inner in aggregate.InnerExceptions.Take(8)) pending.Enqueue(inner);
            else if (item.InnerException is not null) pending.Enqueue(item.InnerException);
        }
    }
    /// <summary>
    /// Returns the first exception in the chain whose status lies in 100–599, or null when none
    /// does.
    /// </summary>
    internal static int? GetHttpStatus(Exception? exception) =>
        Exceptions(exception).Select(item => item switch
        {
            HttpRequestException { StatusCode: { } status } => (int?)status,
            WebException { Response: HttpWebResponse response } => (int)response.StatusCode,
            _ => null
        }).FirstOrDefault(code => code is >= 100 and <= 599);

    /// <summary>
    /// Checks run in this priority: HTTP status, then typed exceptions in chain order, then
    /// decisive gRPC codes, then message text, then softer gRPC codes, then text fallbacks. The
    /// first match wins.
    /// </summary>
    internal static ConnectionTestFailure Classify(string? detail, Exception? exception = null, int? httpStatus = null, int? closeStatus = null)
    {
        var exceptions = Exceptions(exception).ToArray();
        // A valid explicit status overrides anything found in the exception chain.
        var status = httpStatus is >= 100 and <= 599 ? httpStatus : GetHttpStatus(exception);
        if (status == 407) return ConnectionTestFailure.ProxyAuthenticationFailed;
        if (status is 401 or 403) return ConnectionTestFailure.AuthenticationFailed;
        if (status is 408 or 504) return ConnectionTestFailure.Timeout;
        if (status == 429) return ConnectionTestFailure.RateLimited;
        if (status is 502 or 503) return ConnectionTestFailure.ServiceUnavailable;
        // Any other 5xx, such as 500, counts as ServerError, while unlisted 4xx codes such as 404
        // fall through to the later checks.
        if (status >= 500) return ConnectionTestFailure.ServerError;
        // The first exception in traversal order that has a recognised code wins. A socket error
        // without a listed code lets the loop go on to later exceptions.
        foreach (var error in exceptions)
        {
            if (error is SocketException socket)
            {
                if (socket.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData) return ConnectionTestFailure.DnsFailure;
                if (socket.SocketErrorCode == SocketError.ConnectionRefused) return ConnectionTestFailure.ConnectionRefused;
                if (socket.SocketErrorCode == SocketError.TimedOut) return ConnectionTestFailure.Timeout;
                if (socket.SocketErrorCode is SocketError.NetworkDown or SocketError.NetworkUnreachable) return ConnectionTestFailure.NetworkUnavailable;
            }
            if (error is AuthenticationException) return ConnectionTestFailure.TlsFailure;
            if (error is HttpRequestException httpError)
            {
                if (httpError.HttpRequestError == System.Net.Http.HttpRequestError.NameResolutionError) return ConnectionTestFailure.DnsFailure;
                if (httpError.HttpRequestError == System.Net.Http.HttpRequestError.SecureConnectionError) return ConnectionTestFailure.TlsFailure;
                if (httpError.HttpRequestError == System.Net.Http.HttpRequestError.ProxyTunnelError) return ConnectionTestFailure.ProxyConnectionFailed;
            }
            if (error is WebException web)
            {
                if (web.Status is WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ProxyNameResolutionFailure) return ConnectionTestFailure.DnsFailure;
                if (web.Status is WebExceptionStatus.TrustFailure or WebExceptionStatus.SecureChannelFailure) return ConnectionTestFailure.TlsFailure;
                if (web.Status == WebExceptionStatus.Timeout) return ConnectionTestFailure.Timeout;
            }
        }
        var rpc = exceptions.OfType<RpcException>().FirstOrDefault();
        if (rpc?.StatusCode is StatusCode.Cancelled or StatusCode.Aborted) return ConnectionTestFailure.Canceled;
        if (rpc?.StatusCode == StatusCode.DeadlineExceeded) return ConnectionTestFailure.Timeout;
        if (rpc?.StatusCode == StatusCode.ResourceExhausted) return ConnectionTestFailure.RateLimited;
        if (rpc?.StatusCode is StatusCode.Unauthenticated or StatusCode.PermissionDenied) return ConnectionTestFailure.AuthenticationFailed;
        var text = detail ?? "";
        // Only the first 4096 characters are searched, which bounds the cost of the substring
        // scans below.
        if (text.Length > 4096) text = text[..4096];
        if (Has(text, ZalreLia.Properties.Resources.NetworkDisconnected)) return ConnectionTestFailure.NetworkUnavailable;
        if (Has(text, "login required")) return ConnectionTestFailure.LoginRequired;
        if (Has(text, "socket url is empty")) return ConnectionTestFailure.EndpointNotConfigured;
        if (Has(text, "407", "proxy authentication", "proxyauthenticationrequired", "プロキシ認証")) return ConnectionTestFailure.ProxyAuthenticationFailed;
        // This comes after the proxy-authentication check so that a 407 message is not caught by
        // the broader proxy match.
        if (Has(text, "proxy", "プロキシ")) return ConnectionTestFailure.ProxyConnectionFailed;
        if (Has(text, "ssl", "tls", "secure channel")) return ConnectionTestFailure.TlsFailure;
        if (Has(text, "name or service not known", "no such host", "host not found", "name resolution", "nameresolutionfailure", "名前解決", "ホストが見つかりません")) return ConnectionTestFailure.DnsFailure;
        if (Has(text, "connection refused", "actively refused", "接続を拒否")) return ConnectionTestFailure.ConnectionRefused;
        if (Has(text, "timeout", "timed out", "deadlineexceeded", "一定の時間を過ぎても正しく応答しなかった", "タイムアウト") || exceptions.Any(error => error is TimeoutException)) return ConnectionTestFailure.Timeout;
        // The whole text also counts when it exactly equals the AuthenticationFailed resource
        // string.
        if (Has(text, "token check failed", "unauthenticated", "permissiondenied", "unauthorized", "authentication failed", "認証に失敗") ||
            string.Equals(text, Resources.AuthenticationFailed, StringComparison.Ordinal)) return ConnectionTestFailure.AuthenticationFailed;
        // Unavailable and Internal gRPC codes are checked after the text, so a timeout message
        // wrapped in an Unavailable RpcException still gives Timeout.
        if (rpc?.StatusCode == StatusCode.Unavailable) return ConnectionTestFailure.ServiceUnavailable;
        if (rpc?.StatusCode is StatusCode.Internal or StatusCode.DataLoss) return ConnectionTestFailure.ServerError;
        if (Has(text, "unavailable")) return ConnectionTestFailure.ServiceUnavailable;
        if (Has(text, "internal")) return ConnectionTestFailure.ServerError;
        if (Has(text, "cancelled", "canceled") || exceptions.Any(error => error is OperationCanceledException)) return ConnectionTestFailure.Canceled;
        // Any close status at all gives ConnectionClosed once the earlier checks have failed.
        if (closeStatus is not null || Has(text, "websocket disconnected", "connectionclosed", "closed")) return ConnectionTestFailure.ConnectionClosed;
        // Unknown is returned only when there is neither non-blank text nor any exception.
        if (!string.IsNullOrWhiteSpace(text) || exceptions.Length > 0) return ConnectionTestFailure.TransportError;
        return ConnectionTestFailure.Unknown;

        // Case-insensitive substring test that is true if any of the phrases appears.
        static bool Has(string value, params string[] parts) =>
            parts.Any(part => value.Contains(part, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Holds the raw result of one test run. ProxyMode and Port are kept as strings here, while the
/// diagonstic holds them as typed values.
/// </summary>
internal sealed class ConnectionTestLogEntry
{
    public DateTime Timestamp { get; set; }
    public string ServiceName { get; set; } = "";
    public bool Success { get; set; }
    public string? Target { get; set; }
    public string? Port { get; set; }
    public string ProxyMode { get; set; } = "";
    public string ProxyAddress { get; set; } = "";
    public string ProxyCredentialSource { get; set; } = "";
    public string RouteInference { get; set; } = "";
    public string Summary { get; set; } = "";
    public string? Detail { get; set; }
    public Exception? Exception { get; set; }
    public int? HttpStatus { get; set; }
    public ConnectionTestDiagnostic? Diagnostic { get; set; }
}

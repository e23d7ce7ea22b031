/*
 * The vocabulary of a connection test: which service was tested, the stages observed on the way,
 * the outcome and failure classes, protocol and proxy mode, and what was seen of a gRPC call's end.
 * Several stages and values appear under two names because the transport tracer and the report
 * were written at different times; those names are aliases of one value. ConnectionTestTimeline
 * gives the English names and descriptions the timeline lines use, and Interpret says where a set
 * of status codes places a failure.
 */
using ZalreLia.Network.Diagnostics;

namespace ZalreLia.Infrastructure.Logging;

public enum ConnectionTestService
{
    Unknown,
    WebApi,
    WebSocket,
    YyApis,
    AzureSpeech,
}

public enum ConnectionTestStage
{
    Started,
    NetworkAvailabilityCheck,
    RequestDirect,
    RequestViaProxy,
    WindowsPolicyDirect,
    WindowsPolicyProxy,
    HttpTokenRequest,
    HttpTokenResult,
    WebSocketEndpointPreparation,
    WebSocketConnect,
    WebSocketProxyConfigured,
    WebSocketStartReturned,
    WebSocketWaitForUpgrade,
    GrpcTokenPreparation,
    GrpcChannelSetup,
    GrpcProxyConfigured,
    GrpcInitialWrite,
    GrpcInitialWriteCompleted,
    GrpcHalfCloseStarted,
    GrpcHalfCloseCompleted,
    GrpcReceiveStarted,
    GrpcReceiveEnded,
    GrpcYyErrorObserved,
    GrpcPeerStatusObserved,
    GrpcTrailerStatusObserved = GrpcPeerStatusObserved,
    GrpcInitialHeaderStatusObserved,
    GrpcTrailerStatusAbsentInitialStatusObserved = GrpcInitialHeaderStatusObserved,
    GrpcClientStatusOnly,
    GrpcFinalStatusObserved = GrpcClientStatusOnly,
    GrpcFinalStatusNotObserved,
    GrpcTrailerStatusAbsent = GrpcFinalStatusNotObserved,
    ManagedProxyPolicyStarted,
    ManagedProxyPolicyEnded,
    ManagedHttpStarted,
    ManagedHttpEnded,
    ManagedConnectionQueueEnded,
    ManagedRequestHeadersStarted,
    ManagedRequestHeadersEnded,
    ManagedResponseHeadersStarted,
    ManagedResponseHeadersReceived,
    ManagedDnsStarted,
    ManagedDnsEnded,
    ManagedDnsFailed,
    ManagedTcpStarted,
    ManagedTcpEnded,
    ManagedTcpFailed,
    ManagedTlsStarted,
    ManagedTlsEnded,
    ManagedTlsFailed,
}

public enum ConnectionTestOutcome
{
    NotStarted,
    Passed,
    Failed,
    Skipped,
}

public enum ConnectionTestFailure
{
    Unknown,
    LoginRequired,
    EndpointNotConfigured,
    Canceled,
    NetworkUnavailable,
    DnsFailure,
    ConnectionRefused,
    ConnectionClosed,
    TlsFailure,
    Timeout,
    ProxyConnectionFailed,
    ProxyAuthenticationFailed,
    AuthenticationFailed,
    AccessDenied,
    RateLimited,
    ServiceUnavailable,
    ServerError,
    TransportError,
    GrpcHttp2NegotiationFailed,
    GrpcPeerRejected,
    GrpcYyError,
    GrpcIncomplete,
    GrpcFinalStatusUnobserved,
}

public enum ConnectionTestProtocol
{
    None,
    Unknown,
    Http,
    Https,
    WebSocket,
    SecureWebSocket,
    GrpcHttp2,
}

public enum ConnectionTestProxyMode
{
    Unknown,
    Direct,
    OperatingSystem,
    Manual,
    ManualInvalid,
    InvalidManual = ManualInvalid,
    LiteDisabled,
}

public enum GrpcPeerStatusSource
{
    None,
    Unobserved,
    StatusAbsent,
    InitialResponseHeaders,
    ResponseTrailers,
}

public enum GrpcHttpVersion
{
    Unknown,
    Unobserved,
    Http1,
    Http2,
    Http3,
}

public enum GrpcDiagnosticTermination
{
    Unknown,
    Completed,
    TransportCompleted = Completed,
    Failed,
    Canceled,
    Timeout,
}

internal static class ConnectionTestTimeline
{
    /// <summary>
    /// The same names ConnectionTestDiagnostic.GetService reads back.
    /// </summary>
    internal static string Name(ConnectionTestService service) => service switch
    {
        ConnectionTestService.WebApi => "WEB API",
        ConnectionTestService.WebSocket => "WebSocket",
        ConnectionTestService.YyApis => "YYAPIs",
        ConnectionTestService.AzureSpeech => "Azure Speech",
        _ => "Unknown",
    };

    internal static string LegName(ConnectionTestLeg leg) => leg switch
    {
        ConnectionTestLeg.WebApi => "Web API",
        ConnectionTestLeg.WebSocket => "WebSocket",
        ConnectionTestLeg.GrpcAuthorization => "gRPC authorization",
        ConnectionTestLeg.GrpcStream => "gRPC stream",
        _ => "",
    };

    /// <summary>
    /// Spells the stage name out in words, so ManagedDnsStarted reads "Managed dns started".
    /// </summary>
    internal static string Describe(ConnectionTestStage stage)
    {
        var name = stage.ToString();
        var text = new System.Text.StringBuilder();
        foreach (var c in name)
        {
            if (char.IsUpper(c) && text.Length > 0) text.Append(' ').Append(char.ToLowerInvariant(c));
            else text.Append(c);
        }
        return text.ToString();
    }

    /// <summary>
    /// Says which hop a status code comes from, or null when the codes alone do not place the
    /// failure. An HTTP status wins over a gRPC status, which wins over a WebSocket close status,
    /// which wins over a socket code.
    /// </summary>
    internal static string? Interpret(int? httpStatus, int? grpcStatus, int? closeStatus, int? socketCode, ConnectionTestFailure failure)
    {
        if (httpStatus == 407) return "The proxy answered and asked for authentication.";
        if (httpStatus is >= 400 and <= 599) return $"An HTTP {httpStatus} response arrived, so a server, gateway or proxy was reached.";
        if (grpcStatus is { } grpc and not 0) return $"The gRPC status {grpc} came back, so the connection reached a responding endpoint.";
        if (closeStatus is { } close and not 1000) return $"The WebSocket closed with status {close}.";
        return socketCode switch
        {
            10061 => "The TCP connection was refused at the destination or the proxy.",
            10060 => "The TCP connection attempt timed out.",
            10054 => "The TCP connection was reset by a device on the path or the destination.",
            11001 => "The host name could not be resolved.",
            _ => failure == ConnectionTestFailure.ProxyAuthenticationFailed ? "The failure points at proxy authentication." : null,
        };
    }
}

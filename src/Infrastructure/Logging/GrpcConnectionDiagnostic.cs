/*
 * Holds the observed end state of one gRPC call made during a connection test and turns it into a
 * failure cause and a readable line. Sanitize clamps each enum to a defined value and keeps a peer
 * status only when HTTP/2 evidence backs it. Describe sanitizes before formatting, while
 * OverrideFailure reads the instance as it stands.
 */
using System.Net.Http;
using Grpc.Core;

namespace ZalreLia.Infrastructure.Logging;

internal sealed class GrpcConnectionDiagnostic
{
    public GrpcDiagnosticTermination Termination { get; set; }
    public GrpcHttpVersion HttpVersion { get; set; }
    public GrpcPeerStatusSource PeerStatusSource { get; set; }
    public StatusCode? PeerStatus { get; set; }
    public StatusCode? ClientStatus { get; set; }
    public bool HalfClosed { get; set; }
    public bool ResponseEos { get; set; }
    public bool YyErrorObserved { get; set; }

    /// <summary>
    /// An undefined status value becomes null rather than being stored as a bare number.
    /// </summary>
    private static StatusCode? SafeCode(StatusCode? code) => code is { } value && Enum.IsDefined(value) ? value : null;

    internal static GrpcConnectionDiagnostic? Sanitize(GrpcConnectionDiagnostic value)
    {
        if (value is null) return null;
        var source = ConnectionTestDiagnostic.SafeEnum(value.PeerStatusSource);
        var httpVersion = ConnectionTestDiagnostic.SafeEnum(value.HttpVersion);
        // A peer status needs a source and an HTTP/2 response; an HTTP/1.1 response reporting
        // Unavailable ends with status null and source reset to None.
        var status = source == GrpcPeerStatusSource.None || httpVersion != GrpcHttpVersion.Http2 ? null : SafeCode(value.PeerStatus);
        return new GrpcConnectionDiagnostic
        {
            Termination = Enum.IsDefined(value.Termination) ? value.Termination : GrpcDiagnosticTermination.Unknown,
            HttpVersion = httpVersion,
            PeerStatusSource = status is null ? GrpcPeerStatusSource.None : source,
            PeerStatus = status,
            ClientStatus = SafeCode(value.ClientStatus),
            HalfClosed = value.HalfClosed,
            ResponseEos = value.ResponseEos,
            YyErrorObserved = value.YyErrorObserved,
        };
    }

    /// <summary>
    /// Checks run in priority order: local cancel or timeout first, then HTTP/2 negotiation, then
    /// the peer's own non-OK status, then the YyErrorObserved flag, then incompleteness.
    /// </summary>
    internal ConnectionTestFailure? OverrideFailure(Exception? error)
    {
        if (Termination == GrpcDiagnosticTermination.Canceled) return ConnectionTestFailure.Canceled;
        if (Termination == GrpcDiagnosticTermination.Timeout) return ConnectionTestFailure.Timeout;
        if (ConnectionTestDiagnostic.Exceptions(error).OfType<HttpRequestException>()
            .Any(e => e.HttpRequestError == HttpRequestError.VersionNegotiationError))
            return ConnectionTestFailure.GrpcHttp2NegotiationFailed;
        if (PeerStatus is { } peerStatus && peerStatus != StatusCode.OK)
            return ConnectionTestFailure.GrpcPeerRejected;
        if (YyErrorObserved) return ConnectionTestFailure.GrpcYyError;
        // The peer reported OK, but the client saw something else, or the OK came only in initial
        // headers rather than trailers.
        if (PeerStatus == StatusCode.OK && (ClientStatus != StatusCode.OK || PeerStatusSource != GrpcPeerStatusSource.ResponseTrailers))
            return ConnectionTestFailure.GrpcIncomplete;
        // With a peer status or an error, a call that ended other than TransportCompleted yields
        // null. A TransportCompleted call yields null only if both half-close and response EOF
        // were seen; HalfClosed true with ResponseEos false gives GrpcIncomplete.
        if (PeerStatus is not null || error is not null)
            return Termination != GrpcDiagnosticTermination.TransportCompleted || (HalfClosed && ResponseEos)
                ? null : ConnectionTestFailure.GrpcIncomplete;
        // Reached only when there is neither a peer status nor an error.
        return ConnectionTestFailure.GrpcFinalStatusUnobserved;
    }

    internal static string? Describe(GrpcConnectionDiagnostic? value)
    {
        // Sanitize returns null for a null input, so Describe returns null as well.
        var sanitized = Sanitize(value!);
        if (sanitized is null) return null;
        var peer = sanitized.PeerStatus is { } peerStatus
            ? $"Peer gRPC status {(int)peerStatus} {peerStatus} ({(sanitized.PeerStatusSource == GrpcPeerStatusSource.ResponseTrailers ? "trailers" : "initial headers")})"
            : "Peer gRPC status unobserved";
        // The client status is added only when it carries new information, meaning the peer status
        // is missing or differs; for peer OK with client Cancelled the output reads "Peer gRPC
        // status 0 OK (trailers); client/library status 1 Cancelled (not peer evidence)".
        var client = sanitized.ClientStatus.HasValue && (sanitized.PeerStatus is null || sanitized.ClientStatus != sanitized.PeerStatus)
            ? $"; client/library status {(int)sanitized.ClientStatus} {sanitized.ClientStatus} (not peer evidence)" : "";
        return $"{peer}{client}; HTTP response version {sanitized.HttpVersion}{(sanitized.HalfClosed ? "; request half-close completed" : "")}{(sanitized.ResponseEos ? "; normal response EOF observed" : "")}{(sanitized.YyErrorObserved ? "; VELVERO application error event observed" : "")}; {sanitized.Termination}.";
    }
}

/*
 * Holds the outcome of one connection test: whether it succeeded, a detail text, any caught
 * exception, HTTP or WebSocket close codes, the target URL and gRPC diagnostics.
 */
using System;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Network.Diagnostics
{
    internal sealed class ConnectionTestResult
    {
        public bool IsSuccess { get; init; }

        public string Detail { get; init; } = string.Empty;

        public Exception? Exception { get; init; }

        public int? HttpStatus { get; init; }

        public int? WebSocketCloseStatus { get; init; }

        public string? TargetUrl { get; init; }

        public GrpcConnectionDiagnostic? Grpc { get; init; }
    }
}

/*
 * Carries the target, call metadata, time limit, cancellation and an optional stage callback for
 * one gRPC connection test.
 */
using Grpc.Core;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Network.Diagnostics;

internal sealed class GrpcConnectionTestRequest
{
    public string Endpoint { get; init; } = null!;
    public string Port { get; init; } = null!;
    public string Address => ZalreLia.Speech.Streaming.GrpcStreamingConnectionFactory.BuildAddress(true, Endpoint, Port);
    public Metadata Metadata { get; init; } = null!;
    public TimeSpan Timeout { get; init; }
    public CancellationToken Cancellation { get; init; }
    public Action<ConnectionTestStage, int?>? Observe { get; init; }
}

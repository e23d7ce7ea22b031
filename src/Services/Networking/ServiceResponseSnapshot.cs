/*
 * Groups the recognition and WebSocket metric snapshots into one immutable value.
 */
namespace ZalreLia.Services.Networking;

internal sealed record ServiceResponseSnapshot(
    ResponseMetricSnapshot Recognition,
    ResponseMetricSnapshot WebSocket);

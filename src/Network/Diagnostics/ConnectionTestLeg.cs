/*
 * Lists the four connection legs that a connection test checks: the Web API, the WebSocket, gRPC
 * authorization and the gRPC stream.
 */
namespace ZalreLia.Network.Diagnostics;

/// <summary>
/// 接続テストの四接続経路を表す。
/// </summary>
internal enum ConnectionTestLeg
{
    WebApi,
    WebSocket,
    GrpcAuthorization,
    GrpcStream,
}

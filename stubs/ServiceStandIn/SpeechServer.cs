/*
 * The speech server's part of the stand-in: gRPC, served on the HTTP/2-only endpoint, with the one
 * call the program makes (SpeechRecognizer).
 */
namespace ServiceStandIn;

internal static class SpeechServer
{
    public static void AddServices(IServiceCollection services)
    {
        services.AddGrpc();
    }

    public static void Map(WebApplication app)
    {
        app.MapGrpcService<SpeechRecognizer>();
    }
}

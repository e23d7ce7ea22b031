/*
 * Builds the stand-in's web application: one HTTP/1.1 endpoint for the web API, S3, the socket,
 * translation and AI, and one HTTP/2 endpoint for the speech server. Each part maps its own routes
 * from its own file.
 */
using System.Net;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace ServiceStandIn;

public static class StandInHost
{
    public const int DefaultPort = 5080;
    public const int DefaultSpeechPort = 5081;

    /// <summary>
    /// Ports left at 0 come from the configuration (Port, SpeechPort), else the defaults; the S3
    /// folder defaults to s3-data under the working directory.
    /// </summary>
    public static WebApplication Build(string[] args, int port = 0, int speechPort = 0, string? s3Folder = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        port = port != 0 ? port : builder.Configuration.GetValue("Port", DefaultPort);
        speechPort = speechPort != 0 ? speechPort : builder.Configuration.GetValue("SpeechPort", DefaultSpeechPort);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port, o => o.Protocols = HttpProtocols.Http1);
            kestrel.Listen(IPAddress.Loopback, speechPort, o => o.Protocols = HttpProtocols.Http2);
        });

        var state = new StandInState(s3Folder ?? Path.Combine(Directory.GetCurrentDirectory(), "s3-data"));
        builder.Services.AddSingleton(state);
        SpeechServer.AddServices(builder.Services);

        var app = builder.Build();
        app.UseWebSockets();
        WebApi.Map(app);
        S3Store.Map(app);
        MeetingSocket.Map(app);
        SpeechServer.Map(app);
        TranslationAndAi.Map(app);
        return app;
    }
}

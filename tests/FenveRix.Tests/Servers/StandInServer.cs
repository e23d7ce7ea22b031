// Starts stubs/ServiceStandIn in the test process on free ports and points the program's
// ServiceOrigin settings at it; disposing stops it and clears the settings.
extern alias standin;

using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using ZalreLia.Network;

namespace FenveRix.Tests.Servers;

public sealed class StandInServer : IDisposable
{
    private readonly WebApplication app;

    public StandInServer()
    {
        Port = FreePort();
        SpeechPort = FreePort();
        S3Folder = Directory.CreateTempSubdirectory("standin-s3").FullName;
        app = standin::ServiceStandIn.StandInHost.Build(
            new[] { "--Logging:LogLevel:Default=Warning" }, Port, SpeechPort, S3Folder);
        app.StartAsync().GetAwaiter().GetResult();
        ServiceOrigin.Origin = Origin;
        ServiceOrigin.SpeechOrigin = $"http://localhost:{SpeechPort}";
    }

    public int Port { get; }
    public int SpeechPort { get; }
    public string S3Folder { get; }
    public string Origin => $"http://localhost:{Port}";

    /// <summary>The running stand-in's state, for a test that checks what a job left there.</summary>
    public T Service<T>() where T : notnull => (T)app.Services.GetService(typeof(T))!;

    public void Dispose()
    {
        ServiceOrigin.Origin = null;
        ServiceOrigin.SpeechOrigin = null;
        app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)app).Dispose();
        Directory.Delete(S3Folder, true);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

// Starts stubs/ServiceStandIn in the test process on free ports and points the program's
// ServiceOrigin settings at it; disposing stops it and clears the settings and the signed-in user.
extern alias standin;

using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Models;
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

    /// <summary>Signs in through the web API stand-in, as the login window does, and makes the user current.</summary>
    public static UserInfo SignIn(string email = "user@example.com", string groupCode = "G1")
    {
        var login = new ApiContext(SchemaVersionEnum.Full).UserLoginFullVersion.PostCall(
            ApiConst.FullVersion.Params.Login, email, "pw", groupCode);
        var user = new UserInfo { UserCode = login.Data!.code, Token = login.Data.token ?? "", Email = email, GroupCode = groupCode, Version = SchemaVersionEnum.Full };
        ZalreLia.AppContext.SetUserInfo(user);
        ZalreLia.Services.Authentication.YyApisTokenProvider.Clear();
        return user;
    }

    public void Dispose()
    {
        ZalreLia.AppContext.ClearUserInfo();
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

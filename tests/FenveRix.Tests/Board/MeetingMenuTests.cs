using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Network;
using ZalreLia.Services.Networking;
using Xunit;

namespace FenveRix.Tests.Board;

public class MeetingMenuTests
{
    [Fact]
    public async Task RenameSendsTheNameQuotedOnceInAJsonBody()
    {
        // A listener on a free port takes the web API's place and keeps the body it is sent.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        ServiceOrigin.Origin = $"http://localhost:{port}";
        try
        {
            var rename = Task.Run(() => new Model<ChangeMeetingNameModel>(SchemaVersionEnum.Full)
                .PostWithHeaderCall([], ApiConst.CommonVersion.Params.ChangeMeetingName, "42", "Team \"A\" \\ 1"));
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var body = JsonNode.Parse(reader.ReadToEnd())!;
            context.Response.Close();
            await rename;

            Assert.EndsWith("/meetings/caption/edit/", context.Request.Url!.AbsolutePath);
            Assert.Equal(42, body["id"]!.GetValue<int>());
            Assert.Equal("Team \"A\" \\ 1", body["name"]!.GetValue<string>());
        }
        finally
        {
            ServiceOrigin.Origin = null;
        }
    }

    [Fact]
    public void RemoteMicStopArrivesWithTheFieldsTheBoardReads()
    {
        // The meeting channel hands the sent data back under message.content, typed by its action.
        var data = JsonNode.Parse(JsonNode.Parse(WebSocketEx.ControlMicrohpne(null!, "u1", false))!["data"]!.GetValue<string>())!;
        var echo = new JsonObject
        {
            ["message"] = new JsonObject { ["content"] = new JsonObject { ["type"] = data["action"]!.GetValue<string>(), ["data"] = data } }
        };
        JToken? content = null;
        var router = new MeetingWebSocketMessageRouter();
        router.Register(SocketFunctionType.ControlMicrophone, root => content = root["message"]!["content"]!["data"]!["content"]);

        Assert.True(router.Route(echo.ToJsonString()));
        Assert.Equal("u1", content!["user_code"]!.ToString());
        Assert.False((bool)content["mic_state"]!);
    }
}

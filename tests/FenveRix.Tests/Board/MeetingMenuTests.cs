/*
 * Checks a remote microphone stop built by WebSocketEx.ControlMicrohpne. The frame is wrapped the
 * way the meeting channel echoes it back, and the test confirms it is routed under the
 * ControlMicrophone type with user_code and mic_state where the handler reads them.
 */
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Services.Networking;
using Xunit;

namespace FenveRix.Tests.Board;

public class MeetingMenuTests
{
    [Fact]
    public void RemoteMicStopArrivesWithTheFieldsTheBoardReads()
    {
        // The meeting channel hands the sent data back under message.content, typed by its action.
        var data = JsonNode.Parse(JsonNode.Parse(WebSocketEx.ControlMicrohpne(null!, "u1", false))!["data"]!.GetValue<string>())!;
        // The echo's type is copied from the frame's own action, so a successful route shows that
        // SocketFunctionType.ControlMicrophone equals that action string.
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

/*
 * Exercises the meeting socket layer without a live server. It covers three things: routing
 * incoming frames by type, reserving remark order strings backed by a RemarkSequenceStore in a
 * temporary folder, and the JSON frames WebSocketEx builds for each outgoing message. Each frame
 * is a string whose data property holds a second JSON document, which the Content helper unwraps
 * before the asserts read action and content.
 */
using System.Text.Json.Nodes;
using Websocket.Client;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;
using Xunit;

namespace FenveRix.Tests.Board;

public class BoardTests
{
    [Fact]
    public void RouterHandsEachMessageTypeToItsHandlerAndIgnoresOthers()
    {
        var router = new MeetingWebSocketMessageRouter();
        var seen = new List<string>();
        foreach (var type in new[] { "remark", "edit_remark", "edit_debug", "put_translated_remark", "finish_meeting" })
            router.Register(type, _ => seen.Add(type));

        Assert.True(router.Route("""{"message":{"content":{"type":"remark"}}}"""));
        Assert.True(router.Route("""{"message":{"content":{"type":"edit_debug"}}}"""));
        // A bare top-level type is routed for put_translated_remark but not for remark, so the two
        // frame shapes are not interchangeable. An unregistered type returns false.
        Assert.True(router.Route("""{"type":"put_translated_remark"}"""));
        Assert.True(router.Route("""{"message":{"content":{"type":"finish_meeting"}}}"""));
        Assert.False(router.Route("""{"type":"remark"}"""));
        Assert.False(router.Route("""{"message":{"content":{"type":"unknown"}}}"""));
        // The recorded list shows that handlers ran in routing order and that neither refused
        // frame reached a handler.
        Assert.Equal(["remark", "edit_debug", "put_translated_remark", "finish_meeting"], seen);
    }

    [Fact]
    public void RemarkOrdersFollowTheMeetingSequenceAndSkipPastReceivedOnes()
    {
        var directory = Directory.CreateTempSubdirectory("fenverix-board-").FullName;
        try
        {
            var transport = new MeetingWebSocketTransport(new RemarkSequenceStore(directory));
            // The test never starts the client. Order reservation below works from the meeting and
            // user codes given at Attach.
            transport.Attach(new WebsocketClient(new Uri("ws://127.0.0.1:9")), "m1", "u2");

            Assert.Equal("m1_3_u2_1", transport.ReserveRemarkOrder(null!, "a")?.Value);
            // Reserving again for the same key, a, returns the same string rather than advancing
            // the trailing counter.
            Assert.Equal("m1_3_u2_1", transport.ReserveRemarkOrder(null!, "a")?.Value);
            transport.ObserveRemarkOrder(RemarkOrder.Parse("m1_3_u2_7", "m1", "u2"));
            // After order 7 is observed, a new key continues from 8, so numbers already seen are
            // not handed out again.
            Assert.Equal("m1_3_u2_8", transport.ReserveRemarkOrder(null!, "b")?.Value);
            transport.DisposeConnection();
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    private static JsonNode Content(string frame)
    {
        var data = JsonNode.Parse(JsonNode.Parse(frame)!["data"]!.GetValue<string>())!;
        return data;
    }

    [Fact]
    public void FramesCarryTheActionAndContentOfEachMeetingMessage()
    {
        var remark = Content(WebSocketEx.PushRemark(null!, "uid-1", "hello", "en", 1200, new DateTime(2026, 1, 2), 0,
            speaker: "A", dictResult: ["w", null!], streamingDisplayId: "s-1", remarkUuid: "m1_3_u2_4"));
        Assert.Equal("put_message", remark["action"]!.GetValue<string>());
        Assert.Equal("hello", remark["content"]!["text"]!.GetValue<string>());
        Assert.Equal("s-1", remark["content"]!["stream_id"]!.GetValue<string>());
        Assert.Equal("m1_3_u2_4", remark["content"]!["remark_uuid"]!.GetValue<string>());
        // Two dictionary entries are passed but only one arrives, so the null word is dropped.
        Assert.Single(remark["content"]!["dictionary_words"]!.AsArray());

        var edit = Content(WebSocketEx.EditRemark(null!, 5, "fixed", "ja"));
        Assert.Equal("edit_remark", edit["action"]!.GetValue<string>());
        Assert.Equal(5, edit["content"]!["remark_id"]!.GetValue<int>());
        // An edit addressed by numeric id carries no remark_uuid field at all.
        Assert.Null(edit["content"]!["remark_uuid"]);

        var delete = Content(WebSocketEx.DeleteRemark(null!, 5));
        Assert.Equal("edit_debug", delete["action"]!.GetValue<string>());
        // Deletion goes out as an edit_debug frame with content type 4, the same frame type the
        // router test accepts.
        Assert.Equal(4, delete["content"]!["type"]!.GetValue<int>());

        var translation = Content(WebSocketEx.PutTranslate(null!, 5, "bonjour", "fr", "m1_3_u2_4"));
        Assert.Equal("put_translated_remark", translation["action"]!.GetValue<string>());
        Assert.Equal("bonjour", translation["content"]!["text"]!.GetValue<string>());

        var finish = Content(WebSocketEx.FinishMeeting());
        Assert.Equal("edit_meeting", finish["action"]!.GetValue<string>());
    }
}

/*
 * Runs meeting socket traffic end to end against StandInServer, whose StandInState holds meetings
 * and remarks behind its Gate lock. The second test joins a listener and a speaker through
 * MeetingWebSocketTransport and routes the listener's frames into a blocking queue. It checks that
 * participants, remarks with translations, edits and hides reach both the other member and the
 * server state. The first test only resolves socket URLs for each edition.
 */
extern alias standin;

using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Network.Clients;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;
using Xunit;
using StandInState = standin::ServiceStandIn.StandInState;

namespace FenveRix.Tests.Servers;

public class MeetingSocketTests
{
    [Fact]
    public void SocketUrlsComeFromTheEditionsConstantsAndTheirHostsAreLogged()
    {
        foreach (var version in new[] { SchemaVersionEnum.Full, SchemaVersionEnum.Lite, SchemaVersionEnum.ObnoZa2019 })
        {
            foreach (var https in new[] { false, true })
            {
                var url = MeetingWebSocketUrlResolver.Resolve(version, https, "7", "u1");
                Assert.EndsWith("/cable?meeting_id=7&user_code=u1&connection_type=yydesktop", url);
                // SafeHost must return a value for every resolved host.
                Assert.NotNull(ConnectionTestDiagnostic.SafeHost(new Uri(url).IdnHost));
            }
        }

        Assert.StartsWith(ZalreLia.Contanst.ApiConst.FullVersion.SocketUrlHttps, MeetingWebSocketUrlResolver.Resolve(SchemaVersionEnum.Full, true, "7", "u1"));
        // The unset edition resolves to an empty string rather than throwing.
        Assert.Equal("", MeetingWebSocketUrlResolver.Resolve(SchemaVersionEnum._, true, "7", "u1"));
    }

    [Fact]
    public async Task MembersAreListedAndARemarkReachesTheOtherWithItsTranslationsAndTheMeetingAndAnEditAndAHideChangeIt()
    {
        using var server = new StandInServer();
        var state = server.Service<StandInState>();
        lock (state.Gate)
            state.Meetings[7] = new standin::ServiceStandIn.MeetingRecord { Id = 7 };
        var folder = Directory.CreateTempSubdirectory("fenverix-socket-").FullName;
        var received = new BlockingCollection<JObject>();
        var router = new MeetingWebSocketMessageRouter();
        foreach (var type in new[] { "update_present_participants", "remark", "edit_remark", "edit_debug" })
            router.Register(type, received.Add);
        JObject Next(string type)
        {
            // Next waits up to 10 seconds per message and drops any message of another type. The
            // test must therefore wait for types in the order they arrive, or it will discard one
            // it needs later.
            while (received.TryTake(out var message, TimeSpan.FromSeconds(10)))
                if ((string?)message.SelectToken("message.content.type") == type)
                    return message;
            throw new TimeoutException(type);
        }

        async Task<MeetingWebSocketTransport> Join(string userCode, Action<string>? route)
        {
            var transport = new MeetingWebSocketTransport(new RemarkSequenceStore(Path.Combine(folder, userCode)));
            var url = MeetingWebSocketUrlResolver.Resolve(SchemaVersionEnum.Full, true, "7", userCode);
            // Each user gets its own sequence folder. Only the listener passes a route, so frames
            // arriving at the speaker are ignored.
            transport.Attach(MeetingWebSocketClientFactory.Create(url, message => route?.Invoke(message.Text), null, null, null), "7", userCode);
            await transport.StartAsync();
            Assert.True(transport.Subscribe());
            return transport;
        }

        var listener = await Join("u2", text => router.Route(text));
        var speaker = await Join("u1", null);
        try
        {
            // Participant updates are read until one lists u1, which shows that the speaker's join
            // reached the listener.
            while (!Next("update_present_participants").SelectToken("message.content.data")!.Values<string>().Contains("u1")) { }
            // The board looks every present member up in the meeting's participant list (read raw:
            // its model's rows hold a WPF image).
            var listed = new ApiContext(SchemaVersionEnum.Full).ParticipantsMeetingCommonVersion!.GetCall("{0}", "7");
            Assert.Equal(new[] { "u1", "u2" }, JArray.Parse(listed.Message).Select(p => (string?)p["user_code"]).Order());

            // The board reads a remark's translation under its socket language.
            var (english, japanese) = (LangEnumes.en.GetSocketLang(), LangEnumes.jp.GetSocketLang());
            Assert.True(speaker.SendRemark("uid-1", "hello", english, 1200, DateTime.Now, 0, speaker: "A"));
            var remark = (JObject)Next("remark").SelectToken("message.content.data")!;
            var remarkId = ReceivedRemarkUpdate.ReadId(remark);
            // The original text appears under english, the sender's language, while the japanese
            // entry holds the server's bracketed translation.
            Assert.Equal(("hello", "hello", "[japanese] hello", "u1", 0), ((string?)remark["message"]!["text"], (string?)remark["message"]![english],
                (string?)remark["message"]![japanese], (string?)remark["user"]!["code"], (int)remark["message"]!["type"]!));
            // Remarks[0] is read as the meeting's only remark, and the A passed as speaker is
            // stored as Diarization.
            lock (state.Gate)
                Assert.Equal(("hello", "[japanese] hello", "u1", "A"), (state.Meetings[7].Remarks.Single(r => r.Id == remarkId).Content,
                    state.Meetings[7].Remarks[0].Translations[japanese], state.Meetings[7].Remarks[0].UserCode, state.Meetings[7].Remarks[0].Diarization));

            Assert.True(speaker.EditRemark(remarkId, "hello there", english));
            var edit = ReceivedRemarkUpdate.Parse((JObject)Next("edit_remark").SelectToken("message.content.data")!, isTranslation: false);
            Assert.Equal((remarkId, "hello there"), (edit!.RemarkId, edit.Text));

            Assert.True(speaker.DeleteRemark(remarkId));
            var hide = Next("edit_debug").SelectToken("message.content.data")!;
            // The hide frame carries its type as the string 4 along with the remark id. The server
            // keeps the edited text and marks the remark hidden.
            Assert.Equal(("4", remarkId), (hide["type"]!.ToString(), (int)hide["id"]!));
            lock (state.Gate)
                Assert.Equal(("hello there", true), (state.Meetings[7].Remarks[0].Content, state.Meetings[7].Remarks[0].Hidden));
        }
        finally
        {
            // Both connections are closed before the folder they write to is deleted, and the
            // server is disposed by its using.
            speaker.DisposeConnection();
            listener.DisposeConnection();
            Directory.Delete(folder, true);
        }
    }
}

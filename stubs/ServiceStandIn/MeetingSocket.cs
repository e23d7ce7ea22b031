/*
 * A stand-in for the meeting WebSocket (/cable), speaking the ActionCable-style frames the program
 * sends and parses. A connection names its meeting and user in the query (meeting_id, user_code);
 * it gets a welcome and then a ping every few seconds. subscribe and unsubscribe with the
 * MeetingChannel identifier join and leave the meeting (confirm_subscription, and
 * update_present_participants to every subscriber). Each message frame's {action, content} changes
 * the meeting kept in StandInState (remarks, edits, hides, speaker labels, translations, audio
 * paths, the end of the meeting) and goes out to every subscriber of that meeting as
 * {identifier, message: {content: {type, data}}}. A remark's message carries its text under each
 * socket language as well: as sent under the spoken language, translated by the stand-in's
 * translation rule under the others (kept on the remark for the remark lists).
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceStandIn;

internal static class MeetingSocket
{
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(3);

    /// <summary>The socket language names of the program's language list (src/Enumes/LangEnumes.cs, the [Lang] attributes' second argument).</summary>
    private static readonly string[] SocketLanguages =
    [
        "japanese", "english", "chinese", "vietnam", "portugal", "spain", "korea", "uk", "germany", "france",
        "italy", "ukraine", "malaysia", "laos", "toruko", "philippines", "nepal", "indonesia", "taiwan", "brazil",
        "tai", "burma", "enindia", "uzbek", "sinhala", "khmer", "cantonese", "finnish", "czech", "danish",
        "russia", "arabic", "swedish", "polish", "hindi", "kannada", "urdu", "mongolian", "persian",
    ];

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<StandInState>();
        // This host's subscribed connections, guarded by state.Gate.
        var subscribers = new List<Subscriber>();
        app.Map("/cable", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            int.TryParse(context.Request.Query["meeting_id"], out var meetingId);
            var client = new Subscriber(await context.WebSockets.AcceptWebSocketAsync(), meetingId,
                context.Request.Query["user_code"].ToString());
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            await client.SendAsync(new JsonObject { ["type"] = "welcome" }.ToJsonString());
            var pings = PingAsync(client, stop.Token);
            try
            {
                while (await client.ReceiveAsync(stop.Token) is { } text)
                {
                    if (JsonNode.Parse(text) is JsonObject frame)
                    {
                        await SendAllAsync(Handle(state, subscribers, client, frame));
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
                // The client went away.
            }
            finally
            {
                stop.Cancel();
                List<(Subscriber, string)> left;
                lock (state.Gate)
                {
                    left = subscribers.Remove(client) ? PresentParticipants(subscribers, meetingId) : new();
                }

                await SendAllAsync(left);
                await pings;
            }
        });
    }

    private static async Task PingAsync(Subscriber client, CancellationToken stop)
    {
        using var timer = new PeriodicTimer(PingInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(stop))
            {
                await client.SendAsync(new JsonObject { ["type"] = "ping", ["message"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }.ToJsonString());
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Applies one frame under the lock and returns the frames to send, each with its connection.</summary>
    private static List<(Subscriber, string)> Handle(StandInState state, List<Subscriber> subscribers, Subscriber client, JsonObject frame)
    {
        var identifier = (string?)frame["identifier"] ?? "";
        if ((string?)(JsonNode.Parse(identifier == "" ? "{}" : identifier)?["channel"]) != "MeetingChannel")
        {
            return new();
        }

        lock (state.Gate)
        {
            switch ((string?)frame["command"])
            {
                case "subscribe":
                    client.Identifier = identifier;
                    if (!subscribers.Contains(client))
                    {
                        subscribers.Add(client);
                    }

                    Join(state, client);
                    var confirm = new JsonObject { ["identifier"] = identifier, ["type"] = "confirm_subscription" }.ToJsonString();
                    return PresentParticipants(subscribers, client.MeetingId).Prepend((client, confirm)).ToList();
                case "unsubscribe":
                    return subscribers.Remove(client) ? PresentParticipants(subscribers, client.MeetingId) : new();
                case "message" when subscribers.Contains(client)
                    && state.Meetings.TryGetValue(client.MeetingId, out var meeting)
                    && JsonNode.Parse((string?)frame["data"] ?? "{}") is JsonObject data:
                    var broadcast = Apply(state, meeting, client, (string?)data["action"], data);
                    return broadcast is { } message ? Broadcast(subscribers, client.MeetingId, message.Type, message.Data) : new();
                default:
                    return new();
            }
        }
    }

    /// <summary>
    /// Changes the meeting for one action and gives the type and data the subscribers get, or null
    /// when nothing goes out.
    /// </summary>
    private static (string Type, JsonNode Data)? Apply(StandInState state, MeetingRecord meeting, Subscriber client, string? action, JsonObject data)
    {
        var content = data["content"] as JsonObject ?? new JsonObject();
        switch (action)
        {
            case "put_message":
                return ("remark", PutMessage(state, meeting, client.UserCode, content));
            case "update_status_user":
                return ("update_status_user", content.DeepClone());
            case "put_translated_remark":
                if (FindRemark(meeting, content["remark_id"]) is { } translated)
                {
                    translated.Translations[(string?)content["language"] ?? ""] = (string?)content["text"] ?? "";
                }

                return ("put_translated_remark", content.DeepClone());
            case "edit_remark":
                if (FindRemark(meeting, content["remark_id"]) is not { } edited)
                {
                    return null;
                }

                var language = (string?)content["language"] ?? "";
                var text = (string?)content["new_content"] ?? "";
                if (language == "" || language == edited.Language)
                {
                    edited.Content = text;
                }
                else
                {
                    edited.Translations[language] = text;
                }

                // Receivers read the remark's new text as contents.
                var edit = (JsonObject)content.DeepClone();
                edit["contents"] = text;
                return ("edit_remark", edit);
            case "edit_debug":
                if (FindRemark(meeting, content["id"]) is { } debugged)
                {
                    // Type 4 hides the remark and type 0 brings it back.
                    debugged.Hidden = (int?)content["type"] switch { 4 => true, 0 => false, _ => debugged.Hidden };
                }

                return ("edit_debug", content.DeepClone());
            case "edit_diarization_label":
                var label = (string?)content["diarization_label"] ?? "";
                var before = (string?)content["before_label"] ?? "";
                var ids = (content["remark_ids"] as JsonArray)?.Select(id => (int?)id).ToList();
                foreach (var remark in meeting.Remarks.Where(r => ids?.Contains(r.Id) ?? r.Diarization == before))
                {
                    remark.Diarization = label;
                }

                return ("edit_diarization_label", data.DeepClone());
            case "add_remark_audio":
                if (FindRemark(meeting, content["remarkId"]) is { } withAudio)
                {
                    withAudio.AudioPath = (string?)content["audioPath"] ?? "";
                }

                return null;
            case "analytics_meeting_broadcast":
            case "intervene_microphone_control":
                return (action, data.DeepClone());
            case "edit_meeting":
                meeting.Finished = true;
                return ("finish_meeting", content.DeepClone());
            default:
                return null;
        }
    }

    /// <summary>Keeps a new remark and gives it in the shape the board reads: ids and times, message with its translations, user.</summary>
    private static JsonObject PutMessage(StandInState state, MeetingRecord meeting, string userCode, JsonObject content)
    {
        var now = DateTimeOffset.Now;
        var remark = new RemarkRecord
        {
            Id = state.NextRemarkId++,
            RemarkUuid = (string?)content["remark_uuid"] ?? "",
            UserCode = userCode,
            UserName = state.UsersByCode.TryGetValue(userCode, out var user) ? user.Name : "",
            Content = (string?)content["text"] ?? "",
            Language = (string?)content["language"] ?? "",
            Diarization = (string?)content["diarization"] ?? "",
            ImageFileName = (string?)content["image"] ?? "",
            RemarkType = (int?)content["type"] ?? 0,
            CreatedAt = now,
            SpeechedAt = DateTimeOffset.TryParse((string?)content["date"], out var spoken) ? spoken : now,
        };
        meeting.Remarks.Add(remark);
        var message = (JsonObject)content.DeepClone();
        foreach (var language in SocketLanguages)
        {
            // A remark without text (an image) has no translation.
            if (language != remark.Language && remark.Content.Length > 0)
            {
                remark.Translations[language] = TranslationAndAi.Translate(remark.Content, language);
            }

            message[language] = remark.Translations.GetValueOrDefault(language, remark.Content);
        }

        return new JsonObject
        {
            ["remark_id"] = remark.Id,
            ["speeched_at"] = remark.SpeechedAt.ToString("o"),
            ["remarked_at"] = remark.CreatedAt.ToString("o"),
            ["message"] = message,
            ["user"] = new JsonObject { ["code"] = remark.UserCode, ["name"] = remark.UserName },
        };
    }

    private static RemarkRecord? FindRemark(MeetingRecord meeting, JsonNode? id)
        => int.TryParse(id?.ToString(), out var remarkId) ? meeting.Remarks.Find(r => r.Id == remarkId) : null;

    /// <summary>Creates the meeting if the web API has not, and counts the user among its attendees.</summary>
    private static void Join(StandInState state, Subscriber client)
    {
        if (!state.Meetings.TryGetValue(client.MeetingId, out var meeting))
        {
            meeting = new MeetingRecord
            {
                Id = client.MeetingId,
                UserCode = client.UserCode,
                GroupCode = state.UsersByCode.TryGetValue(client.UserCode, out var user) ? user.GroupCode : "",
                StartedAt = DateTimeOffset.Now,
            };
            state.Meetings[meeting.Id] = meeting;
            state.NextMeetingId = Math.Max(state.NextMeetingId, meeting.Id + 1);
        }

        if (!meeting.Attendees.Contains(client.UserCode))
        {
            meeting.Attendees.Add(client.UserCode);
        }
    }

    private static List<(Subscriber, string)> PresentParticipants(List<Subscriber> subscribers, int meetingId)
    {
        var present = subscribers.Where(s => s.MeetingId == meetingId).Select(s => (JsonNode?)s.UserCode).Distinct();
        return Broadcast(subscribers, meetingId, "update_present_participants", new JsonArray(present.ToArray()));
    }

    private static List<(Subscriber, string)> Broadcast(List<Subscriber> subscribers, int meetingId, string type, JsonNode data)
        => subscribers.Where(s => s.MeetingId == meetingId)
            .Select(s => (s, new JsonObject
            {
                ["identifier"] = s.Identifier,
                ["message"] = new JsonObject { ["content"] = new JsonObject { ["type"] = type, ["data"] = data.DeepClone() } },
            }.ToJsonString()))
            .ToList();

    private static async Task SendAllAsync(List<(Subscriber Client, string Text)> frames)
    {
        foreach (var (client, text) in frames)
        {
            await client.SendAsync(text);
        }
    }

    /// <summary>One connection: its meeting and user from the query, and the identifier it subscribed with.</summary>
    private sealed class Subscriber(WebSocket socket, int meetingId, string userCode)
    {
        private readonly SemaphoreSlim sending = new(1, 1);

        public int MeetingId { get; } = meetingId;
        public string UserCode { get; } = userCode;
        public string Identifier { get; set; } = "";

        public async Task SendAsync(string text)
        {
            await sending.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
                // A connection closing while a broadcast goes out misses that frame.
            }
            finally
            {
                sending.Release();
            }
        }

        /// <summary>The next text frame, or null once the client closes.</summary>
        public async Task<string?> ReceiveAsync(CancellationToken stop)
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, stop);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                    return null;
                }

                text.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    return Encoding.UTF8.GetString(text.ToArray());
                }
            }
        }
    }
}

/*
 * Builds the meeting socket address by choosing a base endpoint from the server edition, then
 * appending the meeting id, user code and a fixed connection type as query parameters. Lite
 * ignores useHttps. For Full and ObnoZa2019, useHttps picks between two hosts.
 */
using ZalreLia.Enumes;

namespace ZalreLia.Services.Networking;

/// <summary>
/// Selects the meeting WebSocket endpoint as a pure function.
/// </summary>
internal static class MeetingWebSocketUrlResolver
{
    public static string Resolve(
        SchemaVersionEnum version,
        bool useHttps,
        string meetingId,
        string userCode)
    {
        string endpoint = version switch
        {
            SchemaVersionEnum.Lite => "wss://ws.lite-demo.example/cable?",
            SchemaVersionEnum.Full => useHttps
                ? "wss://ws.full-server.example/cable?"
                : "wss://full-server.example:4000/cable?",
            SchemaVersionEnum.ObnoZa2019 => useHttps
                ? "wss://ws.legacy-server.example/cable?"
                : "wss://legacy-server.example:4000/cable?",
            _ => string.Empty,
        };

        // Unknown editions return an empty string instead of a partial address. meetingId and
        // userCode are inserted verbatim, with no escaping.
        return string.IsNullOrEmpty(endpoint)
            ? string.Empty
            : string.Format(
                endpoint + "meeting_id={0}&user_code={1}&connection_type=yydesktop",
                meetingId,
                userCode);
    }
}

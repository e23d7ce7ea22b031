/*
 * Builds the meeting socket address from the edition's socket URL ([Url] on SchemaVersionEnum,
 * read through EnumEx.GetUrlF, which also applies the ServiceOrigin setting), then appends the
 * meeting id, user code and a fixed connection type as the Sockets query. useHttps picks the
 * second socket URL; Lite carries the same host in both.
 */
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Extensions;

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
        string endpoint = version is SchemaVersionEnum.Full or SchemaVersionEnum.Lite or SchemaVersionEnum.ObnoZa2019
            ? version.GetUrlF(useHttps ? 1 : 0)
            : string.Empty;

        // Unknown editions return an empty string instead of a partial address. meetingId and
        // userCode are inserted verbatim, with no escaping.
        return string.IsNullOrEmpty(endpoint)
            ? string.Empty
            : string.Format(
                endpoint + ApiConst.CommonVersion.Params.Sockets,
                meetingId,
                userCode);
    }
}

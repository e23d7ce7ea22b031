/*
 * Loads all of a meeting's remarks for the AI features through the web API's remark list with
 * translations (remarks/caption/list_two, page -1), signed with the given user's code and token.
 * The call is synchronous, so it runs on the thread pool; a refused call throws. The server lists
 * the newest remark first, so the list is reversed into speaking order.
 */
using System.Globalization;
using System.Net;
using ZalreLia.Contanst;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using static ZalreLia.Models.GetRemarkListWithTranslationModel;

namespace ZalreLia.Services.AI;

internal static class MeetingRecordService
{
    /// <summary>
    /// Meeting ids are positive numbers; the placeholder "{***}" of a board without a meeting is
    /// not one.
    /// </summary>
    public static bool IsValidMeetingId(string? meetingId) =>
        int.TryParse(meetingId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0;

    public static async Task<List<Remark>> FetchAsync(
        ApiContext api,
        string userCode,
        string token,
        string meetingId,
        CancellationToken cancellationToken)
    {
        if (!IsValidMeetingId(meetingId))
        {
            throw new ArgumentException("Not a meeting id.", nameof(meetingId));
        }

        var result = await Task.Run(() => api.GetRemarkListWithTranslation!.PostWithHeaderCall(
            AuthenticatedRequestHeaders.Create(userCode, token),
            ApiConst.CommonVersion.Params.RemarkList,
            meetingId,
            -1), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (!result.Success || result.StatusCode != HttpStatusCode.OK)
        {
            throw new HttpRequestException(result.Message, null, result.StatusCode);
        }
        var remarks = result.Data?.remarks ?? [];
        remarks.Reverse();
        return remarks;
    }
}

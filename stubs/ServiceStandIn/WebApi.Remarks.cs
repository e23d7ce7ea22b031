/*
 * The remark routes of the web API stand-in (see WebApi.cs), rendered from the RemarkRecords the
 * meeting socket keeps: both lists come newest first, 150 to a page, and page -1 is the whole
 * meeting. A remark hidden over the socket carries remark type 4 in list_one (the type edit_debug
 * hides it with, which the board and history skip) and is left out of list_two, whose readers
 * (export, summaries, previews) do not skip it. Diarization labels are set per remark id and listed
 * per meeting.
 */
using System.Globalization;

namespace ServiceStandIn;

internal static partial class WebApi
{
    private const int RemarkPageSize = 150;
    private const int HiddenRemarkType = 4;

    private static IEnumerable<RemarkRecord> RemarkPage(IEnumerable<RemarkRecord> remarks, int page)
    {
        var newestFirst = remarks.OrderByDescending(remark => remark.Id);
        return page < 0 ? newestFirst : newestFirst.Skip(page * RemarkPageSize).Take(RemarkPageSize);
    }

    private static IResult ListRemarks(Call call)
    {
        var meeting = FindMeeting(call, call.Str("id"));
        if (meeting == null)
        {
            return Error(404, MeetingGone);
        }

        var count = meeting.Remarks.Count;
        var rows = RemarkPage(meeting.Remarks, call.Int("page")).Select(remark => new
        {
            id = remark.Id,
            remark_uuid = remark.RemarkUuid,
            created_at = Jst(remark.CreatedAt),
            user_code = remark.UserCode,
            audio_path = remark.AudioPath,
            speeched_at = Jst(remark.SpeechedAt),
            remark_type = remark.Hidden ? HiddenRemarkType : remark.RemarkType,
            image_file_name = remark.ImageFileName,
            content = remark.Content,
            diarization = remark.Diarization,
            user_name = remark.UserName,
            count_msg = count,
        }).ToList();
        return Json(200, rows);
    }

    /// <summary>second_content is the translation into second_language, or into the caller's own second language.</summary>
    private static IResult ListTranslatedRemarks(Call call)
    {
        var meeting = FindMeeting(call, call.Str("id"));
        if (meeting == null)
        {
            return Error(404, MeetingGone);
        }

        var language = call.Str("second_language");
        language = language.Length > 0 ? language : call.User.SecondLanguage;
        var shown = meeting.Remarks.Where(remark => !remark.Hidden).ToList();
        var remarks = RemarkPage(shown, call.Int("page")).Select(remark => new
        {
            id = remark.Id,
            created_at = Jst(remark.CreatedAt),
            user_code = remark.UserCode,
            audio_path = remark.AudioPath,
            speeched_at = Jst(remark.SpeechedAt),
            remark_type = remark.RemarkType,
            image_file_name = remark.ImageFileName,
            content = remark.Content,
            second_content = remark.Translations.GetValueOrDefault(language, ""),
            user_name = remark.UserName,
            diarization = remark.Diarization,
        }).ToList();
        return Json(200, new { remarks, count_msg = shown.Count });
    }

    private static IResult EditDiarization(Call call)
    {
        var meeting = FindMeeting(call, call.Str("meeting_id"));
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        var label = call.Str("diarization_label");
        var success = new List<string>();
        var failure = new List<string>();
        foreach (var id in call.Strings("remark_ids"))
        {
            var remark = meeting.Remarks.FirstOrDefault(candidate => candidate.Id.ToString(CultureInfo.InvariantCulture) == id);
            if (remark != null)
            {
                remark.Diarization = label;
            }

            (remark != null ? success : failure).Add(id);
        }

        return Json(200, new { token = call.Token, success, failure });
    }

    private static IResult DiarizationLabels(Call call)
    {
        var meeting = FindMeeting(call, call.Str("meeting_id"));
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        var labels = meeting.Remarks.OrderBy(remark => remark.Id).Select(remark => remark.Diarization)
            .Where(label => label.Length > 0).Distinct().ToList();
        return Json(200, new { token = call.Token, label_list = labels });
    }
}

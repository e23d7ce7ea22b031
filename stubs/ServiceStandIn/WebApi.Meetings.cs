/*
 * The meeting and participant routes of the web API stand-in (see WebApi.cs). Meetings are
 * created (a host has one running meeting: asking for another returns it with 409, as the program
 * expects), listed for the caller's group while they run (a limited meeting only for its host and
 * invited participants), listed as history for the users who took part, renamed, deleted by their
 * host, given and checked passwords, PIN codes and deep links, and joined. Limited participants
 * are added and removed by email address.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ServiceStandIn;

internal static partial class WebApi
{
    private const string MeetingGone = "対象の会議が存在しない、または、終了しています。";
    /// <summary>The app kind of the desktop caption program (ApiConst.DesktopRemarkAppKind).</summary>
    private const int DesktopApp = 3;
    /// <summary>The key literal that App.xaml.cs decrypts a deep link's meetingId and gCode with.</summary>
    private const string DeepLinkKey = "<DEEP_LINK_DECRYPTION_KEY>";
    private static readonly TimeSpan PinLifetime = TimeSpan.FromMinutes(10);

    private static MeetingRecord? FindMeeting(Call call, string id) =>
        int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var key)
        && call.State.Meetings.TryGetValue(key, out var meeting) ? meeting : null;

    /// <summary>A deleted account shows as delete_user, the marker the program replaces with its own text.</summary>
    private static string UserName(StandInState state, string code) =>
        state.UsersByCode.TryGetValue(code, out var user) ? user.Name : "delete_user";

    private static bool MayJoin(MeetingRecord meeting, string userCode) =>
        !meeting.LimitParticipant || meeting.UserCode == userCode || meeting.Participants.Contains(userCode);

    private static bool TookPart(MeetingRecord meeting, string userCode) =>
        meeting.UserCode == userCode || meeting.Attendees.Contains(userCode) || meeting.Remarks.Any(remark => remark.UserCode == userCode);

    private static bool HasPassword(MeetingRecord meeting) => !string.IsNullOrEmpty(meeting.Password);

    private static string Origin(Call call) => call.Request.Scheme + "://" + call.Request.Host;

    private static object MeetingReply(MeetingRecord meeting) => new
    {
        id = meeting.Id.ToString(CultureInfo.InvariantCulture),
        name = meeting.Name,
        user_code = meeting.UserCode,
        password = meeting.Password,
        created_by = DesktopApp,
        exists_password = HasPassword(meeting),
    };

    private static MeetingRecord CreateMeeting(Call call, bool limited)
    {
        var meeting = new MeetingRecord
        {
            Id = call.State.NextMeetingId++,
            Name = call.User.Name + "@YYデスクトップ字幕",
            GroupCode = call.User.GroupCode,
            UserCode = call.User.UserCode,
            StartedAt = DateTimeOffset.Now,
            LimitParticipant = limited,
        };
        meeting.Attendees.Add(call.User.UserCode);
        call.State.Meetings[meeting.Id] = meeting;
        return meeting;
    }

    /// <summary>limit 0 or less takes every row from offset on.</summary>
    private static object Page<T>(List<T> rows, Call call, out int totalPages)
    {
        var limit = call.Int("limit");
        totalPages = limit > 0 ? (rows.Count + limit - 1) / limit : 1;
        var page = rows.Skip(Math.Max(0, call.Int("offset")));
        return (limit > 0 ? page.Take(limit) : page).ToList();
    }

    private static IResult NewMeeting(Call call)
    {
        var running = call.State.Meetings.Values
            .Where(meeting => meeting.UserCode == call.User.UserCode && !meeting.Finished)
            .MaxBy(meeting => meeting.Id);
        return running != null
            ? Json(409, new { meeting = MeetingReply(running), token = call.Token })
            : Json(201, new { meeting = MeetingReply(CreateMeeting(call, false)), token = call.Token });
    }

    private static IResult NewLimitedMeeting(Call call)
    {
        var meeting = CreateMeeting(call, true);
        var refused = AddParticipants(call.State, meeting, call.Strings("participants"), out var added, out var already);
        return Json(201, new
        {
            token = call.Token,
            meeting = MeetingReply(meeting),
            participants = added.Concat(already).ToList(),
            refusal_participants = refused,
        });
    }

    private static IResult ListMeetings(Call call)
    {
        var running = call.State.Meetings.Values
            .Where(meeting => !meeting.Finished && meeting.GroupCode == call.Str("group_code") && MayJoin(meeting, call.User.UserCode))
            .OrderByDescending(meeting => meeting.Id)
            .Select(meeting => new
            {
                id = meeting.Id,
                name = meeting.Name,
                user_code = meeting.UserCode,
                user_name = UserName(call.State, meeting.UserCode),
                started_at = Jst(meeting.StartedAt),
                created_by = DesktopApp,
                exists_password = HasPassword(meeting),
                limit_participant = meeting.LimitParticipant,
            })
            .ToList();
        var page = Page(running, call, out var totalPages);
        return Json(200, new { token = call.Token, total_meetings = running.Count, total_pages = totalPages, meeting_list = page });
    }

    /// <summary>The meetings the caller hosted, joined or spoke in, newest first, each with its first remarks.</summary>
    private static IResult History(Call call)
    {
        var meetings = call.State.Meetings.Values
            .Where(meeting => TookPart(meeting, call.User.UserCode))
            .OrderByDescending(meeting => meeting.Id)
            .Select(meeting => new
            {
                id = meeting.Id,
                name = meeting.Name,
                user_code = meeting.UserCode,
                started_at = Jst(meeting.StartedAt),
                exists_password = HasPassword(meeting),
                remarks = meeting.Remarks.Where(remark => !remark.Hidden).OrderBy(remark => remark.Id).Take(3)
                    .Select(remark => new { id = remark.Id, content = remark.Content }).ToList(),
            })
            .ToList();
        var page = Page(meetings, call, out var totalPages);
        return Json(200, new { token = call.Token, total_meetings = meetings.Count, total_pages = totalPages, meetings = page });
    }

    private static IResult RenameMeeting(Call call)
    {
        var meeting = FindMeeting(call, call.Str("id"));
        var name = call.Str("name");
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        if (name.Trim().Length == 0)
        {
            return Error(400, MissingFields);
        }

        meeting.Name = name;
        return Json(200, new { token = call.Token });
    }

    /// <summary>Only the host deletes a meeting; every requested id gets its own outcome.</summary>
    private static IResult DeleteMeetings(Call call)
    {
        var outcomes = call.Strings("ids").Select(id =>
        {
            var meeting = FindMeeting(call, id);
            var deleted = meeting != null && meeting.UserCode == call.User.UserCode && call.State.Meetings.Remove(meeting.Id);
            return new
            {
                meeting_id = int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0,
                status = deleted,
                reason = deleted ? "" : meeting == null ? "not found" : "not the host",
            };
        }).ToList();
        return Json(200, new { token = call.Token, status_message = outcomes });
    }

    private static IResult SetPassword(Call call)
    {
        var meeting = FindMeeting(call, call.Str("meeting_id"));
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        var password = call.Str("password");
        meeting.Password = password.Length == 0 ? null : password;
        return Json(200, new { token = call.Token });
    }

    /// <summary>
    /// 200 with the comparison when the meeting has a password; without one the check fails, which
    /// is how MeetingPasswordService.Exists tells an open meeting.
    /// </summary>
    private static IResult CheckPassword(Call call)
    {
        var meeting = FindMeeting(call, call.Str("meeting_id"));
        if (meeting == null)
        {
            return Error(404, MeetingGone);
        }

        return HasPassword(meeting)
            ? Json(200, new { result = meeting.Password == call.Str("password") })
            : Error(404, "この会議にはパスワードが設定されていません。");
    }

    private static IResult Join(Call call)
    {
        var meeting = FindMeeting(call, call.Str("meeting_id"));
        var userCode = call.Str("user_code");
        if (meeting == null || meeting.Finished)
        {
            return Json(404, MeetingGone);
        }

        if (userCode.Length > 0 && !meeting.Attendees.Contains(userCode))
        {
            meeting.Attendees.Add(userCode);
        }

        return Json(200, new { });
    }

    private static bool PinValid(MeetingRecord meeting) =>
        meeting.PinCode != null && !meeting.Finished && DateTimeOffset.Now < meeting.PinCreatedAt + PinLifetime;

    private static IResult CreatePin(Call call)
    {
        var meeting = FindMeeting(call, call.Argument);
        if (meeting == null || meeting.Finished)
        {
            return Error(400, "会議コードを生成する対象の会議が存在しません。");
        }

        string pin;
        do
        {
            pin = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        }
        while (call.State.Meetings.Values.Any(other => other.PinCode == pin && PinValid(other)));

        meeting.PinCode = pin;
        meeting.PinCreatedAt = DateTimeOffset.Now;
        return Json(200, new
        {
            token = call.Token,
            pin_code_data = new
            {
                id = meeting.Id,
                pin_code = pin,
                time_expires = (int)PinLifetime.TotalSeconds,
                time_create_pin_code = Jst(meeting.PinCreatedAt),
            },
        });
    }

    private static IResult FindByPin(Call call)
    {
        var meeting = call.State.Meetings.Values.FirstOrDefault(candidate => candidate.PinCode == call.Argument && PinValid(candidate));
        return meeting == null
            ? Error(404, MeetingGone)
            : Json(200, new { meeting_id = meeting.Id.ToString(CultureInfo.InvariantCulture), meeting_name = meeting.Name });
    }

    /// <summary>A launch URL whose meetingId and gCode the program's start-up decoder reads back.</summary>
    private static IResult CreateDeepLink(Call call)
    {
        var meeting = FindMeeting(call, call.Argument);
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        var link = Origin(call) + "/join?meetingId=" + Uri.EscapeDataString(EncryptForDeepLink(meeting.Id.ToString(CultureInfo.InvariantCulture)))
            + "&gCode=" + Uri.EscapeDataString(EncryptForDeepLink(meeting.GroupCode));
        return Json(200, new { deep_link = link, token = call.Token });
    }

    /// <summary>
    /// The OpenSSL form the decoder expects: "Salted__", an 8-byte salt, then AES-256-CBC with key
    /// and IV from MD5 rounds over the key literal and salt (EVP_BytesToKey), all in Base64.
    /// </summary>
    private static string EncryptForDeepLink(string plain)
    {
        var salt = RandomNumberGenerator.GetBytes(8);
        var password = Encoding.UTF8.GetBytes(DeepLinkKey);
        var derived = new List<byte>();
        var round = Array.Empty<byte>();
        while (derived.Count < 48)
        {
            round = MD5.HashData([.. round, .. password, .. salt]);
            derived.AddRange(round);
        }

        using var aes = Aes.Create();
        aes.Key = derived.Take(32).ToArray();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), derived.Skip(32).Take(16).ToArray(), PaddingMode.PKCS7);
        return Convert.ToBase64String([.. "Salted__"u8.ToArray(), .. salt, .. cipher]);
    }

    private static IResult CheckDeepLink(Call call)
    {
        var meeting = FindMeeting(call, call.Str("meeting_id"));
        if (meeting == null || meeting.Finished || meeting.GroupCode != call.Str("group_code"))
        {
            return Error(400, MeetingGone);
        }

        return Json(200, new
        {
            id = meeting.Id.ToString(CultureInfo.InvariantCulture),
            name = meeting.Name,
            permission = MayJoin(meeting, call.User.UserCode),
            user_code = meeting.UserCode,
            group_id = meeting.GroupCode,
            started_at = Jst(meeting.StartedAt),
            remarks_count = meeting.Remarks.Count(remark => !remark.Hidden),
            current_participants = meeting.Attendees,
            created_by = DesktopApp,
            exists_password = HasPassword(meeting),
            token = call.Token,
        });
    }

    private static IResult ViewingInfo(Call call)
    {
        var meeting = FindMeeting(call, call.Argument);
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        return Json(200, new
        {
            token = call.Token,
            viewing_info = new
            {
                meeting_id = meeting.Id,
                meeting_url = Origin(call) + "/viewing/" + meeting.Id.ToString(CultureInfo.InvariantCulture),
                viewing_password = meeting.Password ?? "",
                browser_viewing_keyboard = meeting.BrowserKeyboard,
            },
        });
    }

    private static IResult ViewingKeyboard(Call call)
    {
        var meeting = FindMeeting(call, call.Str("meeting_id"));
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        meeting.BrowserKeyboard = bool.TryParse(call.Str("keyboard_flag"), out var enabled) && enabled;
        return Json(200, new { token = call.Token, browser_viewing_keyboard = meeting.BrowserKeyboard });
    }

    /// <summary>Everyone in the meeting: its host, those who joined and those who spoke.</summary>
    private static IResult Participants(Call call)
    {
        var meeting = FindMeeting(call, call.Argument);
        if (meeting == null)
        {
            return Error(404, MeetingGone);
        }

        var participants = new[] { meeting.UserCode }
            .Concat(meeting.Attendees)
            .Concat(meeting.Remarks.Select(remark => remark.UserCode))
            .Where(code => code.Length > 0)
            .Distinct()
            .Select(code =>
            {
                call.State.UsersByCode.TryGetValue(code, out var user);
                return new
                {
                    user_code = code,
                    user_name = user?.Name ?? meeting.Remarks.LastOrDefault(remark => remark.UserCode == code)?.UserName ?? "delete_user",
                    code_color = user?.CodeColor ?? "",
                    face_image = user?.FaceImage ?? "",
                };
            })
            .ToList();
        return Json(200, participants);
    }

    private static IResult LimitedParticipants(Call call)
    {
        var meeting = FindMeeting(call, call.Argument);
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        var participants = new[] { (code: meeting.UserCode, role: "host") }
            .Concat(meeting.Participants.Select(code => (code, role: "participant")))
            .Select(entry => new
            {
                user_code = entry.code,
                entry.role,
                user_name = UserName(call.State, entry.code),
                email = call.State.UsersByCode.TryGetValue(entry.code, out var user) ? user.Email : "",
            })
            .ToList();
        return Json(200, new { token = call.Token, participants });
    }

    /// <summary>Adds the accounts behind the addresses; returns the addresses no account has.</summary>
    private static List<string> AddParticipants(StandInState state, MeetingRecord meeting, List<string> emails, out List<string> added, out List<string> already)
    {
        var refused = new List<string>();
        added = new List<string>();
        already = new List<string>();
        foreach (var email in emails)
        {
            var user = FindByEmail(state, email);
            if (user == null)
            {
                refused.Add(email);
            }
            else if (user.UserCode == meeting.UserCode || meeting.Participants.Contains(user.UserCode))
            {
                already.Add(email);
            }
            else
            {
                meeting.Participants.Add(user.UserCode);
                added.Add(email);
            }
        }

        return refused;
    }

    private static IResult AddLimitedParticipants(Call call)
    {
        var meeting = FindMeeting(call, call.Str("meeting_id"));
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        var refused = AddParticipants(call.State, meeting, call.Strings("add_participants"), out var added, out var already);
        return Json(200, new { token = call.Token, added_participants = added, participated_participants = already, refusal_participants = refused });
    }

    private static IResult RemoveLimitedParticipants(Call call)
    {
        var meeting = FindMeeting(call, call.Str("meeting_id"));
        if (meeting == null)
        {
            return Error(400, MeetingGone);
        }

        var removed = new List<string>();
        var kept = new List<string>();
        foreach (var email in call.Strings("remove_participants"))
        {
            var user = FindByEmail(call.State, email);
            (user != null && meeting.Participants.Remove(user.UserCode) ? removed : kept).Add(email);
        }

        return Json(200, new { token = call.Token, remove_participants = removed, not_remove_participants = kept });
    }
}

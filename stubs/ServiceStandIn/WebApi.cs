/*
 * Stand-in for the program's web API: every route that the ModelAtr attributes in src/Models name,
 * under /api/v1/{name}/{controller}/{action}/ (the three editions share that path shape, so one set
 * of routes serves them all), taking the bodies that Model<T> and ApiConst.Params send and answering
 * with the fields the program's callers read. Sign-in is a plain stand-in: any email, password and
 * group code logs in, and an account keeps the password it registered or last set. Login issues the
 * session token that calls made with the Code and Access-Token headers must carry; a call without
 * it, or with a token that is no longer the user's, gets 401, which the program treats as an ended
 * session. Meetings, participants, passwords, PIN codes, deep links and remarks do the real work on
 * StandInState. This file holds the routing and the account, group, app-setting, state and time
 * routes; WebApi.Meetings.cs and WebApi.Remarks.cs hold the rest.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServiceStandIn;

internal static partial class WebApi
{
    private const string AuthenticationFailed = "認証に失敗しました。";
    private const string WrongCredentials = "入力したメールアドレスもしくはパスワードが正しくありません。再度ご確認ください。";
    private const string NoSuchAccount = "入力したアカウントは存在しません。再度ご確認ください。";
    private const string MissingFields = "全ての項目を入力してください。";
    private const string NoSuchUser = "リクエストされたユーザーは存在しません。";

    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private sealed record Route(string Method, bool Session, Func<Call, IResult> Handle);

    /// <summary>
    /// Keyed by name/controller/action; a path may go on past the action with one argument (a user
    /// code, meeting id or PIN), which GET routes take from the URL.
    /// </summary>
    private static readonly Dictionary<string, Route> Routes = new()
    {
        ["users/caption/login"] = new("POST", false, Login),
        ["users/caption/new"] = new("POST", false, Register),
        ["users/caption/get"] = new("GET", false, GetSessionToken),
        ["users/caption/edit"] = new("POST", false, SetSessionToken),
        ["users/caption/usage_version"] = new("POST", false, UpdateAppVersion),
        ["users/caption/update_setting"] = new("POST", false, UpdateLanguage),
        ["users/caption/update_usericon_setting"] = new("POST", true, UpdateIcon),
        ["users/caption/update_user_setting"] = new("POST", true, UpdateName),
        ["users/caption/password/reset"] = new("PATCH", true, ResetPassword),
        ["users/caption/reissue_password"] = new("POST", false, ReissuePassword),
        ["users/caption/overview_search"] = new("POST", true, SearchUsers),
        ["users/caption/my_engine/connect"] = new("POST", true, ConnectEngine),
        ["users/caption/delete"] = new("POST", true, DeleteAccount),
        ["groups/caption/get/group_id_setting"] = new("POST", true, GroupSetting),
        ["groups/login"] = new("POST", false, CheckGroup),
        ["groups/check/ipaddress"] = new("POST", false, _ => Json(200, new { ipaddress_accept = true })),
        ["app_settings/caption/aws_s3_credentials"] = new("GET", true, S3Credentials),
        ["app_settings/caption/get/yyapis/token"] = new("GET", true, SpeechToken),
        ["app_settings/caption/azure_speech_token"] = new("GET", true, AzureSpeechToken),
        ["states/caption/new"] = new("POST", true, SetAppState),
        ["times/jst"] = new("GET", false, _ => Json(200, new { time_jst = Jst(DateTimeOffset.Now) })),
        ["desktop_caption_versions/get"] = new("GET", false, CurrentVersion),
        ["meetings/caption/new"] = new("GET", true, NewMeeting),
        ["meetings/caption/new/limit_participants"] = new("POST", true, NewLimitedMeeting),
        ["meetings/caption/list/limit_participants"] = new("POST", true, ListMeetings),
        ["meetings/caption/history"] = new("POST", true, History),
        ["meetings/caption/edit"] = new("POST", true, RenameMeeting),
        ["meetings/caption/deletes"] = new("POST", true, DeleteMeetings),
        ["meetings/caption/meeting_password/set"] = new("POST", true, SetPassword),
        ["meetings/caption/meeting_password/check"] = new("POST", false, CheckPassword),
        ["meetings/caption/join"] = new("POST", false, Join),
        ["meetings/caption/create_pin_code"] = new("GET", true, CreatePin),
        ["meetings/caption/pincode"] = new("GET", false, FindByPin),
        ["meetings/caption/get/deeplink"] = new("GET", true, CreateDeepLink),
        ["meetings/caption/check/deeplink"] = new("POST", true, CheckDeepLink),
        ["meetings/caption/viewing/info"] = new("GET", true, ViewingInfo),
        ["meetings/caption/viewing/use/keyboard"] = new("POST", true, ViewingKeyboard),
        ["participants/caption/list"] = new("GET", false, Participants),
        ["participants/caption/list/limit_participants"] = new("GET", true, LimitedParticipants),
        ["participants/caption/add/limit_participants"] = new("POST", true, AddLimitedParticipants),
        ["participants/caption/remove/limit_participants"] = new("POST", true, RemoveLimitedParticipants),
        ["remarks/caption/list_one"] = new("POST", true, ListRemarks),
        ["remarks/caption/list_two"] = new("POST", true, ListTranslatedRemarks),
        ["remarks/caption/edit/diarization_label"] = new("POST", true, EditDiarization),
        ["remarks/caption/get/diarization_label/list"] = new("POST", true, DiarizationLabels),
    };

    public static void Map(WebApplication app)
    {
        app.Map("/api/v1/{**path}", HandleAsync);
    }

    private static async Task<IResult> HandleAsync(HttpContext context, StandInState state)
    {
        var path = (context.Request.RouteValues["path"] as string ?? "").Trim('/');
        var key = Routes.Keys
            .Where(name => path == name || path.StartsWith(name + "/", StringComparison.Ordinal))
            .MaxBy(name => name.Length);
        if (key == null)
        {
            return Error(404, "No such route: " + path);
        }

        var route = Routes[key];
        if (!string.Equals(context.Request.Method, route.Method, StringComparison.OrdinalIgnoreCase))
        {
            return Error(405, route.Method + " only");
        }

        JsonObject body;
        try
        {
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        catch (JsonException ex)
        {
            return Error(400, ex.Message);
        }

        var call = new Call(state, context.Request, body, path[key.Length..].Trim('/'));
        lock (state.Gate)
        {
            return route.Session && !call.SignIn() ? Error(401, AuthenticationFailed) : route.Handle(call);
        }
    }

    /// <summary>One request: its JSON body, the URL argument after the action and, on session routes, the caller.</summary>
    private sealed class Call(StandInState state, HttpRequest request, JsonObject body, string argument)
    {
        public StandInState State => state;
        public HttpRequest Request => request;
        public string Argument => argument;
        public UserRecord User { get; private set; } = null!;
        public string Token { get; private set; } = "";

        public bool SignIn()
        {
            var code = request.Headers["Code"].ToString();
            var token = request.Headers["Access-Token"].ToString();
            if (token.Length == 0 || !state.SessionTokens.TryGetValue(token, out var owner) || owner != code
                || !state.UsersByCode.TryGetValue(code, out var user))
            {
                return false;
            }

            User = user;
            Token = token;
            return true;
        }

        /// <summary>A string member, or the JSON text of a number or flag (the bodies quote ids in some templates and not in others).</summary>
        public string Str(string name) => Text(body[name]);

        public int Int(string name) => int.TryParse(Str(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

        public List<string> Strings(string name) => body[name] is JsonArray items ? items.Select(Text).ToList() : new();

        private static string Text(JsonNode? node) =>
            node is JsonValue value ? (value.TryGetValue(out string? text) ? text : value.ToJsonString()) : "";
    }

    private static IResult Json(int status, object value) =>
        Results.Text(JsonSerializer.Serialize(value, JsonOptions), "application/json; charset=utf-8", Encoding.UTF8, status);

    /// <summary>The error pair the callers read as APIErrResponse.</summary>
    private static IResult Error(int status, string description) =>
        Json(status, new { error_code = status.ToString(CultureInfo.InvariantCulture), error_discription = description });

    private static string Jst(DateTimeOffset time) =>
        time.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private static UserRecord? FindByEmail(StandInState state, string email) =>
        state.UsersByCode.Values.FirstOrDefault(user => string.Equals(user.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    private static UserRecord NewUser(StandInState state, string email, string name, string groupCode)
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code;
        do
        {
            code = string.Concat(Enumerable.Range(0, 6).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]));
        }
        while (state.UsersByCode.ContainsKey(code));

        var user = new UserRecord
        {
            UserCode = code,
            Email = email.Trim(),
            Name = name,
            GroupCode = groupCode,
            CodeColor = "#" + RandomNumberGenerator.GetInt32(0x1000000).ToString("X6", CultureInfo.InvariantCulture),
            Language = "japanese",
            SecondLanguage = "non",
        };
        state.UsersByCode[code] = user;
        return user;
    }

    /// <summary>A user holds one session: a new one ends the earlier.</summary>
    private static string IssueSession(StandInState state, UserRecord user, string? token = null)
    {
        foreach (var old in state.SessionTokens.Where(entry => entry.Value == user.UserCode).Select(entry => entry.Key).ToList())
        {
            state.SessionTokens.Remove(old);
        }

        token ??= NewToken();
        state.SessionTokens[token] = user.UserCode;
        return token;
    }

    private static object Engines(UserRecord user) =>
        user.Engines.Select(id => new { speech_endpoint_id = id, speech_model_name = id }).ToList();

    private static IResult Login(Call call)
    {
        var email = call.Str("email");
        var password = call.Str("password");
        var groupCode = call.Str("group_code");
        if (email.Trim().Length == 0 || password.Length == 0)
        {
            return Error(400, MissingFields);
        }

        var user = FindByEmail(call.State, email);
        if (user?.Password != null && user.Password != password)
        {
            return Json(401, WrongCredentials);
        }

        user ??= NewUser(call.State, email, email.Split('@')[0], groupCode);
        if (groupCode.Length > 0)
        {
            user.GroupCode = groupCode;
        }

        return Json(200, new
        {
            token = IssueSession(call.State, user),
            name = user.Name,
            email = user.Email,
            code = user.UserCode,
            code_color = user.CodeColor,
            face_image = user.FaceImage,
            language = user.Language,
            second_language = user.SecondLanguage,
            speech_models = Engines(user),
        });
    }

    private static IResult Register(Call call)
    {
        var name = call.Str("name");
        var email = call.Str("email");
        var password = call.Str("password");
        if (name.Trim().Length == 0 || email.Trim().Length == 0 || password.Length == 0)
        {
            return Error(400, MissingFields);
        }

        if (password != call.Str("password_confirmation"))
        {
            return Error(400, "パスワードが一致しません。");
        }

        var user = FindByEmail(call.State, email);
        if (user?.Password != null)
        {
            return Error(400, "このメールアドレスは既に登録されています。");
        }

        user ??= NewUser(call.State, email, name, call.Str("group_code"));
        user.Name = name;
        user.Password = password;
        return Json(201, new { code = user.UserCode, code_color = user.CodeColor, time_update_password = Jst(DateTimeOffset.Now) });
    }

    /// <summary>The session token the server holds for a user, which TokenEx.CheckToken compares with its own.</summary>
    private static IResult GetSessionToken(Call call)
    {
        if (!call.State.UsersByCode.ContainsKey(call.Argument))
        {
            return Error(404, NoSuchUser);
        }

        var token = call.State.SessionTokens.FirstOrDefault(entry => entry.Value == call.Argument).Key;
        return Json(200, new { caption_authentication_token = token ?? "" });
    }

    /// <summary>Registers a token the program made itself (TokenEx.InitializeSessionToken) as the user's session.</summary>
    private static IResult SetSessionToken(Call call)
    {
        var token = call.Str("caption_authentication_token");
        if (!call.State.UsersByCode.TryGetValue(call.Str("user_code"), out var user) || token.Length == 0)
        {
            return Error(400, NoSuchUser);
        }

        IssueSession(call.State, user, token);
        return Json(200, new { language = user.Language });
    }

    private static IResult UpdateAppVersion(Call call)
    {
        if (!call.State.UsersByCode.TryGetValue(call.Str("user_code"), out var user))
        {
            return Error(400, NoSuchUser);
        }

        user.AppVersion = call.Str("usage_version");
        return Json(200, new { });
    }

    private static IResult UpdateLanguage(Call call)
    {
        if (!call.State.UsersByCode.TryGetValue(call.Str("user_code"), out var user))
        {
            return Error(400, NoSuchUser);
        }

        user.Language = call.Str("language");
        user.SecondLanguage = call.Str("second_language");
        return Json(200, new { });
    }

    private static IResult UpdateIcon(Call call)
    {
        call.User.FaceImage = call.Str("face_image");
        return Json(200, new { token = call.Token });
    }

    private static IResult UpdateName(Call call)
    {
        var name = call.Str("name");
        if (name.Trim().Length == 0)
        {
            return Error(400, MissingFields);
        }

        call.User.Name = name;
        return Json(200, new { token = call.Token });
    }

    private static IResult ResetPassword(Call call)
    {
        var newPassword = call.Str("new_password");
        if (call.User.Password != null && call.User.Password != call.Str("password"))
        {
            return Error(400, WrongCredentials);
        }

        if (newPassword.Length == 0)
        {
            return Error(400, MissingFields);
        }

        call.User.Password = newPassword;
        return Json(200, new { token = call.Token });
    }

    /// <summary>No mail leaves the stand-in; a known address is all the request needs.</summary>
    private static IResult ReissuePassword(Call call) =>
        FindByEmail(call.State, call.Str("to")) == null ? Error(400, NoSuchAccount) : Json(200, new { });

    private static IResult SearchUsers(Call call)
    {
        var word = call.Str("word").Trim();
        var users = call.State.UsersByCode.Values
            .Where(user => user != call.User && user.GroupCode == call.Str("group_code")
                && (user.Name.Contains(word, StringComparison.OrdinalIgnoreCase) || user.Email.Contains(word, StringComparison.OrdinalIgnoreCase)))
            .Select(user => new { name = user.Name, email = user.Email })
            .ToList();
        return Json(200, new { token = call.Token, users });
    }

    private static IResult ConnectEngine(Call call)
    {
        var device = call.Str("pronunciation_analysis_device_id").Trim();
        if (device.Length == 0)
        {
            return Error(400, MissingFields);
        }

        if (!call.User.Engines.Contains(device))
        {
            call.User.Engines.Add(device);
        }

        return Json(200, new { user_code = call.User.UserCode, token = call.Token, speech_models = Engines(call.User) });
    }

    private static IResult DeleteAccount(Call call)
    {
        if (call.User.Password != null && call.User.Password != call.Str("password"))
        {
            return Error(400, WrongCredentials);
        }

        call.State.UsersByCode.Remove(call.User.UserCode);
        foreach (var old in call.State.SessionTokens.Where(entry => entry.Value == call.User.UserCode).Select(entry => entry.Key).ToList())
        {
            call.State.SessionTokens.Remove(old);
        }

        return Json(200, new { });
    }

    private static IResult GroupSetting(Call call)
    {
        var groupCode = call.Str("group_code");
        return Json(200, new
        {
            token = call.Token,
            group_code = groupCode,
            group_name = groupCode,
            group_image = "",
            account_limit = call.State.UsersByCode.Values.Count(user => user.GroupCode == groupCode),
            meeting_list_setting = true,
            limit_participant_setting = true,
            create_user_setting = true,
            ws_use_https = call.Request.IsHttps,
            display_username_setting = true,
            use_ai_summary_setting = true,
            use_autocorrect_setting = true,
        });
    }

    private static IResult CheckGroup(Call call)
    {
        var groupCode = call.Str("group_code").Trim();
        return groupCode.Length == 0
            ? Error(400, "グループIDが存在しません。再度ご確認ください。")
            : Json(200, new { group_code = groupCode, group_name = groupCode, group_image = "", create_user_setting = true });
    }

    /// <summary>Credentials the S3 stand-in accepts without checking; an hour long, in the program's default region.</summary>
    private static IResult S3Credentials(Call call)
    {
        const int lifetime = 3600;
        return Json(200, new
        {
            access_key_id = "STANDIN" + NewToken()[..13].ToUpperInvariant(),
            secret_access_key = NewToken() + NewToken(),
            session_token = NewToken() + NewToken(),
            expires_in = lifetime,
            expiration = DateTimeOffset.UtcNow.AddSeconds(lifetime).ToString("O", CultureInfo.InvariantCulture),
            region = "ap-northeast-1",
            token = call.Token,
        });
    }

    /// <summary>The bearer token the speech server stand-in accepts, recorded with its expiry.</summary>
    private static IResult SpeechToken(Call call)
    {
        var now = DateTimeOffset.UtcNow;
        var accessToken = NewToken() + NewToken();
        var expiry = now.AddHours(1);
        call.State.SpeechTokens[accessToken] = expiry;
        return Json(200, new { access_token = accessToken, iat = now, exp = expiry, token = call.Token });
    }

    private static IResult AzureSpeechToken(Call call) =>
        Json(200, new { speech_token = NewToken() + NewToken(), region = "japaneast", expires_in = 600, token = call.Token });

    private static IResult SetAppState(Call call)
    {
        call.User.AppState = call.Int("state");
        return Json(200, new { token = call.Token });
    }

    /// <summary>The newest version any user has reported running, so an older copy hears of it.</summary>
    private static IResult CurrentVersion(Call call)
    {
        var latest = call.State.UsersByCode.Values
            .Select(user => Version.TryParse(user.AppVersion, out var version) ? version : null)
            .Where(version => version != null)
            .Max() ?? new Version(0, 0);
        // The program reads three numeric parts.
        var text = $"{latest.Major}.{latest.Minor}.{Math.Max(latest.Build, 0)}";
        return Json(200, new { version = text, update_contents = "", link = "", created_at = Jst(DateTimeOffset.Now) });
    }
}

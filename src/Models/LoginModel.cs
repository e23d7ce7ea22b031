/*
 * Reply shapes for user, group, app-setting and login endpoints, each tied to its endpoint by a
 * ModelAtr attribute that Model<T> reads by position. The positions are name, controller, action,
 * whether a successful body is parsed into the class, and whether that body is wrapped in a data
 * property. Property names match the JSON keys. Classes with false in the fourth position are
 * never filled, so callers only get status and raw body. Most replies also carry a token field,
 * which the session refresh reads from the raw body.
 */
using System.Collections.Generic;

namespace ZalreLia.Models;

[ModelAtr("users", "caption", "get", true, false)]
public class GetTokenModel
{
    public string? caption_authentication_token { get; set; }
}

[ModelAtr("users", "caption", "edit", true, false)]
public class UpdateTokenModel
{
    public string? language { get; set; }
}

/// <summary>
/// The fourth argument is false, so nothing is parsed and this empty class only names the endpoint.
/// </summary>
[ModelAtr("users", "caption", "usage_version", false, false)]
public class UpdateUserVersion
{
}

[ModelAtr("users", "caption", "update_setting", false, false)]
public class UpdateUserLanguage
{
}

[ModelAtr("users", "caption", "update_usericon_setting", true, false)]
public class UpdateUserIconModel
{
    public string? token { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }
}

/// <summary>
/// Although fields are declared, the fourth argument is false, so Model&lt;T&gt; never fills them
/// and code or token values exist only in the raw Message.
/// </summary>
[ModelAtr("users", "caption", "new", false, false)]
public class CreateAccount
{
    public string? code { get; set; }
    public string? code_color { get; set; }
    public string? time_update_password { get; set; }

    public string? token { get; set; }
}

/// <summary>
/// As with CreateAccount, these fields are declared but never populated through Model&lt;T&gt;.
/// </summary>
[ModelAtr("users", "caption", "delete", false, false)]
public class DeleteAccountModel
{
    public string? code { get; set; }
    public string? code_color { get; set; }
    public string? time_update_password { get; set; }

    public string? token { get; set; }
}

[ModelAtr("users", "caption", "update_user_setting", true, false)]
public class ChangeUserNameModel
{
    public string? token { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }
}

/// <summary>
/// The action contains a slash and is inserted unchanged into the URL template.
/// </summary>
[ModelAtr("users", "caption", "password/reset", true, false)]
public class PasswordResetModel
{
    public string? token { get; set; }
}

[ModelAtr("users", "caption", "reissue_password", false, false)]
public class ReissuePasswordModel
{
}

[ModelAtr("users", "caption", "overview_search", true, false)]
public class SearchUserModel
{
    public string? token { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }

    public List<User>? users { get; set; }

    public class User
    {
        public string? name { get; set; }
        public string? email { get; set; }
    }
}

/// <summary>
/// Boolean settings missing from the reply stay false, because Newtonsoft leaves unmatched
/// properties at their default.
/// </summary>
[ModelAtr("groups", "caption", "get/group_id_setting", true, false)]
public class GetGroupSettingModel
{
    public string? token { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }

    public string? group_code { get; set; }
    public string? group_name { get; set; }
    public string? group_image { get; set; }
    public int account_limit { get; set; }
    public bool meeting_list_setting { get; set; }
    public bool limit_participant_setting { get; set; }
    public bool password_expriration_setting { get; set; }
    public bool auto_close_meeting_setting { get; set; }
    public bool create_user_setting { get; set; }
    public bool ws_use_https { get; set; }
    public bool auto_password_meeting_setting { get; set; }
    public bool prohibit_use_lite_setting { get; set; }
    public bool display_username_setting { get; set; }
    public bool use_ai_summary_setting { get; set; }
    public bool use_autocorrect_setting { get; set; }
    public bool transparent_conversation_setting { get; set; }
    public bool use_transparent_conversation_setting { get; set; }
}

/// <summary>
/// Empty action: the Model&lt;T&gt; constructor cuts the final character from the built URL.
/// </summary>
[ModelAtr("groups", "login", "", true, false)]
public class GroupIdCheckingModel
{
    public string? group_code { get; set; }
    public string? group_name { get; set; }
    public string? group_image { get; set; }
    public bool create_user_setting { get; set; }
}

[ModelAtr("app_settings", "caption", "aws_s3_credentials", true, false)]
public class AwsS3CredentialsModel
{
    public string? access_key_id { get; set; }
    public string? secret_access_key { get; set; }
    public string? session_token { get; set; }
    public int expires_in { get; set; }
    public string? expiration { get; set; }
    public string? region { get; set; }
    public string? token { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }
}

/// <summary>
/// iat and exp are parsed as DateTimeOffset; a value Newtonsoft cannot read as a date makes parsing
/// throw, so the result comes back with Success false.
/// </summary>
[ModelAtr("app_settings", "caption", "get/yyapis/token", true, false)]
public class YyApisTokenModel
{
    public string? access_token { get; set; }
    public System.DateTimeOffset iat { get; set; }
    public System.DateTimeOffset exp { get; set; }
    public string? token { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }
}

[ModelAtr("app_settings", "caption", "azure_speech_token", true, false)]
public class AzureSpeechTokenModel
{
    public string? speech_token { get; set; }
    public string? region { get; set; }
    public int expires_in { get; set; }
    public string? token { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }
}

/// <summary>
/// There is no token property, but when the call runs under a session, a token key in the reply
/// body still refreshes it, since the refresh reads the raw body.
/// </summary>
[ModelAtr("groups", "check", "ipaddress", true, false)]
public class CheckIPAddressModel
{
    public bool ipaddress_accept { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }
}

[ModelAtr("states", "caption", "new", true, false)]
public class SetAppStateModel
{
    public string? token { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }
}

/// <summary>
/// ExecuteCall exempts this type and every subclass from session coordination, so a login call runs
/// outside the coordinator and its reply never updates the previous user's token.
/// </summary>
[ModelAtr("users", "caption", "login", true, false)]
public class LoginModel
{
    public string? token { get; set; }
    public string? name { get; set; }
    public string? email { get; set; }
    public string? code { get; set; }
    public string? code_color { get; set; }
    public string? face_image { get; set; }
    public string? language { get; set; }

    public string? second_language { get; set; }

    // MyEngine化後のAPI対応
    public List<EngineInfo>? speech_models { get; set; }

    public class EngineInfo
    {
        public EngineInfo(string endpoint, string name)
        {
            this.speech_endpoint_id = endpoint;
            this.speech_model_name = name;
        }

        public string? speech_model_name { get; set; }
        public string? speech_endpoint_id { get; set; }
    }
}

/// <summary>
/// Uses the same endpoint as LoginModel and, as its subclass, is also exempt from coordination;
/// remaining_days and password_expiration_setting are kept as raw strings.
/// </summary>
[ModelAtr("users", "caption", "login", true, false)]
public class LoginFullModel : LoginModel
{
    public string? remaining_days { get; set; }
    public string? password_expiration_setting { get; set; }
}

/// <summary>
/// speech_models reuses LoginModel.EngineInfo, so login and engine connection share one engine
/// entry shape.
/// </summary>
[ModelAtr("users", "caption", "my_engine/connect", true, false)]
public class ConnectMyEngineModel
{
    public string? user_code { get; set; }

    // バリデーション用トークン
    public string? token { get; set; }
    public List<LoginModel.EngineInfo>? speech_models { get; set; }
}

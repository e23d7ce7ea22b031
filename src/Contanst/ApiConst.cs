/*
 * Holds the server endpoint templates and request-body format strings for three server schemas,
 * plus the calls they share. A caller fills a URL's three slots with string.Format, taking the
 * host from FullVersion, LiteVersion or ObnoZa2019, and formats a Params string into the body or
 * query for that call. Each body template is a list of JSON members with no outer braces, because
 * a literal brace in a format string would have to be doubled.
 */
namespace ZalreLia.Contanst
{
    public class ApiConst
    {
        /// <summary>
        /// The Sockets query templates below repeat this value as their own literal, so changing
        /// this constant does not change them.
        /// </summary>
        internal const string DesktopConnectionType = "yydesktop";
        /// <summary>
        /// CommonVersion.Params.SetAppState hard-codes created_by as 3, the same number, as a
        /// separate literal.
        /// </summary>
        internal const int DesktopRemarkAppKind = 3;

        public class FullVersion
        {
            /// <summary>
            /// The three format slots fill the path segments after api/v1, and the trailing slash
            /// stays part of every request URL.
            /// </summary>
            public const string URL = "https://full.service.example/api/v1/{0}/{1}/{2}/";
            /// <summary>
            /// Ends with a question mark so a Sockets query string can be appended directly. This
            /// host uses port 4000, while SocketUrlHttps uses a separate host on the default port.
            /// </summary>
            public const string SocketUrl = "wss://full.service.example:4000/cable?";
            public const string SocketUrlHttps = "wss://ws.full.service.example/cable?";

            public class Params
            {
                /// <summary>
                /// limit and offset are inserted unquoted, so they must be JSON numbers; for
                /// example, 20 and 40 give "limit":20,"offset":40.
                /// </summary>
                public const string Meetings = "\"user_code\":\"{0}\",\"group_code\":\"{1}\",\"limit\":{2},\"offset\":{3},\"created_by\":\"{4}\"";
                public const string Login = "\"email\":\"{0}\",\"password\":\"{1}\",\"group_code\":\"{2}\"";
                public const string PasswordCheckingRequest = "\"user_code\":\"{0}\",\"meeting_id\":\"{1}\",\"password\":\"{2}\"";
                public const string GroupIdChecking = "\"group_code\":\"{0}\"";
                public const string CheckIPAddress = "\"group_code\":\"{0}\"";
            }
        }
        public class LiteVersion
        {
            public const string URL = "https://app.lite.service.example/api/v1/{0}/{1}/{2}/";
            public const string SocketUrl = "wss://ws.lite.service.example/cable?";
            public const string SocketUrlHttps = "wss://ws.lite.service.example/cable?";


            public class Params
            {
                /// <summary>
                /// A bare slot: string.Format returns the single argument's text unchanged, so the
                /// caller supplies the whole value.
                /// </summary>
                public const string Pincode = "{0}";
                public const string Login = "\"email\":\"{0}\",\"password\":\"{1}\"";
                public const string CreateAccount = "\"name\":\"{0}\",\"email\":\"{1}\",\"password\":\"{2}\",\"password_confirmation\":\"{3}\",\"group_code\":\"{4}\"";
            }
        }
        public class ObnoZa2019
        {
            public const string URL = "https://legacy.service.example/api/v1/{0}/{1}/{2}/";
            public const string SocketUrl = "wss://legacy.service.example:4000/cable?";
            public const string SocketUrlHttps = "wss://ws.legacy.service.example/cable?";

            public class Params
            {
                /// <summary>
                /// A query string, not JSON. string.Format does no URL encoding, so meeting IDs and
                /// user codes must be encoded before they are passed.
                /// </summary>
                public const string Sockets = "meeting_id={0}&user_code={1}&connection_type=yydesktop";
                public const string CreateAccount = "\"name\":\"{0}\",\"email\":\"{1}\",\"password\":\"{2}\",\"password_confirmation\":\"{3}\",\"group_code\":\"{4}\"";
                public const string SaveMeetingPassword = "\"meeting_id\":\"{0}\",\"password\":\"{1}\"";
            }
        }
        public class CommonVersion
        {

            public class Params
            {
                /// <summary>
                /// created_by is fixed at 3 and state is unquoted, so the state argument must be
                /// valid JSON on its own, such as a number.
                /// </summary>
                public const string SetAppState = "\"created_by\":3,\"state\":{0}";
                public const string Participants = "{0}";
                public const string TokenGet = "{0}";
                public const string TokenPost = "\"user_code\":\"{0}\",\"caption_authentication_token\":\"{1}\"";
                /// <summary>
                /// id and page go in as unquoted numbers; the translation variant below adds the
                /// second language as a quoted string.
                /// </summary>
                public const string RemarkList = "\"id\":{0},\"page\":{1}";
                public const string RemarkListWithTranslation = "\"id\":{0},\"page\":{1},\"second_language\":\"{2}\"";
                public const string Sockets = "meeting_id={0}&user_code={1}&connection_type=yydesktop";
                public const string MeetingBehaviors = "\"user_code\":\"{0}\",\"meeting_id\":\"{1}\"";
                public const string UpdateVersion = "\"user_code\":\"{0}\",\"usage_version\":\"{1}\"";
                public const string UpdateLanguage = "\"user_code\":\"{0}\",\"language\":\"{1}\",\"second_language\":\"{2}\"";
                public const string NewMeetingChannel = "?Code={0}&Access-Token={1}";
                public const string PasswordReset = "\"password\":\"{0}\",\"new_password\":\"{1}\"";
                public const string ReissuePassword = "\"to\":\"{0}\",\"group_code\":\"{1}\"";
                public const string UsageUpdate = "\"daily_usage\":\"{0}\",\"monthly_usage\":\"{1}\",\"last_login\":\"{2}\"";
                public const string ShareBrowser = "{0}";
                public const string ShareUseKeyboard = "\"meeting_id\":\"{0}\",\"keyboard_flag\":\"{1}\"";
                public const string ChangeMeetingName = "\"id\":{0},\"name\":\"{1}\"";
                public const string ChangeUserName = "\"user_code\":\"{0}\",\"name\":\"{1}\"";
                public const string ChangeUserIcon = "\"face_image\":\"{0}\"";
                public const string GetGroupSetting = "\"group_code\":\"{0}\"";
                public const string SearchUser = "\"group_code\":\"{0}\",\"word\":\"{1}\"";
                /// <summary>
                /// ids is inserted unquoted, so the argument must already be JSON array text; for
                /// example, [12,15] gives "ids":[12,15].
                /// </summary>
                public const string DeleteMeeting = "\"ids\":{0}";
                /// <summary>
                /// participants here, and add_participants and remove_participants in the next two
                /// templates, likewise take JSON text that is already serialized.
                /// </summary>
                public const string CreateLimitedMeeting = "\"user_code\":\"{0}\",\"participants\":{1}";
                public const string AddLimitedMeetingUser = "\"meeting_id\":\"{0}\",\"add_participants\":{1}";
                public const string RemoveLimitedMeetingUser = "\"meeting_id\":\"{0}\",\"remove_participants\":{1}";
                public const string GetParticipants = "{0}";
                public const string EditDiarization = "\"meeting_id\":\"{0}\",\"remark_ids\":{1},\"diarization_label\":\"{2}\"";
                public const string GetDiarization = "\"meeting_id\":\"{0}\"";
                public const string CreateDeepLink = "{0}";
                /// <summary>
                /// meeting_id is quoted in most templates but is inserted as a bare value here.
                /// </summary>
                public const string CheckDeepLink = "\"group_code\":\"{0}\",\"meeting_id\":{1}";
                public const string DeleteAccount = "\"password\":\"{0}\"";
                public const string ConnectMyEngine = "\"pronunciation_analysis_device_id\":\"{0}\"";
            }
        }
    }
}

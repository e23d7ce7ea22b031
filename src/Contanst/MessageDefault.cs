/*
 * Gathers the user-facing message texts. Most come from Resources, and a few are built by joining
 * two resource strings with a line break. Because the fields are static, each is read once when
 * the class is first used, so later changes in what Resources returns are not reflected.
 */
using System.Collections.Generic;

namespace ZalreLia.Contanst
{
    public class MessageDefault
    {
        public static readonly string CommonMessage = Resources.UnexpectedError;
        public static readonly string SettingSaveMessage = Resources.ChangeSettingsPrompt;
        public static readonly string PanelSettingSetDefaultMessage = Resources.InitializePanelSettings;
        public static readonly string ChannelLiteMessage = Resources.InvalidMeetingCode;
        public static readonly string NeedInputPassword = Resources.MeetingRoomPasswordRequired;
        public static readonly string WrongPassword = Resources.IncorrectPassword;
        public static readonly string EmptyValue = Resources.EnterPassword;

        /// <summary>
        /// Literal Japanese texts instead of resource lookups, so they stay the same in every
        /// language. Some entries are repeated, so a search by text finds the first matching index.
        /// </summary>
        public static List<string> ResponseMessages = new List<string>()
        {
            "グループIDが存在しません。再度ご確認ください。",
            "入力したメールアドレスもしくはパスワードが正しくありません。再度ご確認ください。",
            "全ての項目を入力してください。",
            "アカウントがロックされています。管理者にご連絡ください。",
            "5回続けてログインに失敗したため、アカウントがロックされました。管理者にご連絡ください。",
            "入力したアカウントは存在しません。再度ご確認ください。",
            "入力したメールアドレスもしくはパスワードが正しくありません。再度ご確認ください。（＊回目）",
            "更新に失敗しました。もう1度お試しください。",
            "リクエストされたユーザーは存在しません。",
            "更新に失敗しました。もう1度お試しください。",
            "リクエストされたユーザーは存在しません。",
            "バージョン情報の取得に失敗しました。",
            "開催中の会議はありません。",
            "データが取得できませんでした。",
            "会議の作成に失敗しました。",
            "認証に失敗しました。",
            "会議コードを生成する対象の会議が存在しません。",
        };

        public static readonly string DetectNetworkDisconnect = Resources.NetworkDisconnected;
        public static readonly string DetectNetworkRecovery = Resources.NetworkRecovered;
        public static readonly string NetworkDisconnect = Resources.NoNetworkConnection;
        public static readonly string LimitChatgptMonth = Resources.MonthlyAIUsageLimitReached;
        public static readonly string LimitChatgptDay = Resources.DailyAIUsageLimitReached;

        public static readonly string RecognitionTimeOrver = Resources.VoiceRecognitionTimeExceeded + Environment.NewLine + Resources.VoiceRecognitionStopped;
        public static readonly string RecognitionRejection = Resources.VoiceRecognitionUsageExceeded + Environment.NewLine + Resources.CannotStartVoiceRecognition;
        public static readonly string RecognitionTimeOrverPerDay = Resources.ExceededDailyVoiceRecognition + Environment.NewLine + Resources.VoiceRecognitionStopped;
        public static readonly string RecognitionTimeOrverPerMonth = Resources.ExceededMonthlyVoiceRecognition + Environment.NewLine + Resources.VoiceRecognitionStopped;

        public static readonly string MorphemeError = Resources.MorphologicalAnalysisError;
        public static readonly string MeetingParticipatedErrorForLiteVer = Resources.EndMeetingPrompt;
        public static readonly string ProxyAuthenticationRequired = Resources.AccessBlockedNetworkIssue;

        /// <summary>
        /// The only non-readonly field here. Its {0} slot takes a leading line placed before the
        /// fixed closing sentence, as in string.Format(ApplicationShutDown, reason).
        /// </summary>
        public static string ApplicationShutDown = "{0}" + Environment.NewLine + Resources.ApplicationClosed;
    }
}

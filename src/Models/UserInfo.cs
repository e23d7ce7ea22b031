/*
 * Plain data holders for the signed-in user, meeting passwords, login requests, deep-link and
 * proxy values, and window geometry. The instance classes expose public properties that
 * Newtonsoft.Json can round-trip. DeepLinkInfo and ProxyInfo instead keep process-wide static
 * strings that every caller reads and writes directly and that instance serialisation never
 * includes. None of these classes validates its values.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ZalreLia.Enumes;
using static ZalreLia.Models.LoginModel;

namespace ZalreLia.Models
{
    #region ログイン情報	User
	public class UserInfo
	{
        public byte[]? Avatar { get; set; }
        public string UserCode { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public string GroupCode { get; set; } = "";
        public string GroupName { get; set; } = "";
        public string CodeColor { get; set; } = "";
        public string Token { get; set; } = "";
        public SchemaVersionEnum Version { get; set; }
        /// <summary>
        /// This property is excluded from JSON and can be set only within this assembly, so it
        /// holds a runtime-only value that does not survive a save and load.
        /// </summary>
        [JsonIgnore]
        public SchemaVersionEnum? ApplicationModeVersion { get; internal set; }
        public bool isLimitParticipant { get; set; }
        public bool isUseWSHttps { get; set; }
        public bool isAutoPassword { get; set; }
        public bool isNameShow { get; set; }
        public bool isUseChatGPT { get; set; }
        public bool isUseAutoCorrect { get; set; }
        public bool isListView { get; set; } = true;
        public bool isTransparentConversationEnabled { get; set; } = false;
        public bool isMixerModeEnabled { get; set; } = false;
        /// <summary>
        /// Starts as an empty list, so a fresh instance can be enumerated without a null check.
        /// </summary>
        public List<EngineInfo> Models { get; set; } = new List<EngineInfo>();
    }
    #endregion
    #region ミーティングパスワード情報 MeetingPassword
    public class MeetingPasswordInfo
    {
        public string? UserCode { get; set; }
        public string? MeetingId { get; set; }
        public string? Password { get; set; }
    }
    #endregion
    #region ログイン情報	Login
	public class LoginInfo
	{
        public SchemaVersionEnum Version { get; set; }
        /// <summary>
        /// Unlike UserInfo, these strings have no initialisers and start as null.
        /// </summary>
        public string GroupCode { get; set; }
        public string Email  { get; set; }
        public string Password  { get; set; }
        public string Confirmation  { get; set; }
        /// <summary>
        /// Because this property is internal, Newtonsoft.Json skips it by default, so the confirmed
        /// identity stays in memory only.
        /// </summary>
        internal ConfirmedLoginIdentity? ConfirmedIdentity { get; set; }
    }

    internal sealed class ConfirmedLoginIdentity
    {
        public int Format { get; set; }
        public string Scope { get; set; }
        public SchemaVersionEnum Version { get; set; }
        public string GroupCode { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string UserCode { get; set; }
    }

    #endregion
    #region 	Deepリンクでのログイン情報	DeepLink
    public class DeepLinkInfo
	{
        /// <summary>
        /// These values are static fields shared by the whole process. Each assignment replaces the
        /// value for every reader.
        /// </summary>
        public static string GroupCode = "";
		public static string MeetingId = "";

	}
    #endregion
    #region 社内プロキシー情報	会社内のプロキシー設定
    public class ProxyInfo
	{
        public static string host = "";
        public static string port = "";
        public static string user = "";
        public static string password = "";
    }
    #endregion
    #region 画面情報　Windowサイズ
    public class WindowSizeInfo
    {
        /// <summary>
        /// The defaults match the minimums, so a new window starts at its smallest allowed size of
        /// 200 wide by 150 high.
        /// </summary>
        public double Height { get; set; } = 150;
        public double Width { get; set; } = 200;
        public double Left { get; set; } = 100;
        public double Top { get; set; } = 100;
        public double MinHeight { get; set; } = 150;
        public double MinWidth { get; set; } = 200;
    }
    #endregion

}

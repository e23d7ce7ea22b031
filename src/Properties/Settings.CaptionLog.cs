/*
 * The caption-log viewer's two fixed texts, read through Settings.Default like the other settings.
 */
namespace ZalreLia.Properties {

    internal sealed partial class Settings {

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("コピーまたは保存する行を選択してください。")]
        public string MsgCopyFromSelectedRow {
            get {
                return ((string)(this["MsgCopyFromSelectedRow"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("字幕ログ")]
        public string StrCaptionLog {
            get {
                return ((string)(this["StrCaptionLog"]));
            }
        }
    }
}

/*
 * String identifiers for the app's screens, each formed as Item followed by the screen name; any
 * comparison against them needs this exact spelling.
 */
namespace ZalreLia.Contanst;

public class ScreenNameDefine
{
    public const string MenuScreen = "ItemMenu";
    public const string ChannelScreen = "ItemChannel";
    public const string HistoryScreen = "ItemHistory";
    public const string MixerScreen = "ItemMixer";
    public const string MultiWindowScreen = "ItemMultiWindow";
    public const string SettingScreen = "ItemSetting";
    public const string AudioSettingScreen = "ItemAudioSetting";
    public const string UiSettingScreen = "ItemUiSetting";
    public const string NoticeScreen = "ItemNotice";
    public const string LogoutScreen = "ItemLogout";
    public const string ChannelDetailScreen = "ItemChannelDetail";
    public const string DictionaryScreen = "ItemDictionary";
    public const string ToolCenterScreen = "ItemToolCenter";
    public const string RecognitionControlScreen = "ItemRecognitionControl";
}

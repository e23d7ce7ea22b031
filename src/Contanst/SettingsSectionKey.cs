/*
 * The sections of the settings screen that other screens can open directly.
 */
namespace ZalreLia.Contanst;

public enum SettingsSectionKey
{
    Account,
    VoiceRecognition,
    AiAssistant,
    SubtitleBoard,
    TextSettings,
    Background,
    Network,
    Keywords,
}

/*
 * Names the kind of speech setting change: general, model, microphone, or diarization.
 */
namespace ZalreLia.UI.Shared;

/// <summary>
/// 共有している音声認識スレッドに適用する音声設定変更の種類を表す。
/// </summary>
internal enum SpeechConfigurationChange
{
    General,
    Model,
    Microphone,
    Diarization
}

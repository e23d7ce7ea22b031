/*
 * Lists the microphone indicator states during recognition: mic off, not ready, remark on, voice
 * active and idle.
 */
namespace ZalreLia.Speech;

/// <summary>
/// 音声認識のマイク表示状態を表す。
/// </summary>
public enum RecognitionMicIndicatorMode
{
    MicOff,
    NotReady,
    RemarkOn,
    VoiceActive,
    Idle
}

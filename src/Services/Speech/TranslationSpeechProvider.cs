/*
 * Picks the voice source for reading translations aloud: Windows or Azure, with Windows as the
 * zero default.
 */
namespace ZalreLia.Services.Speech;

/// <summary>
/// 翻訳読み上げに使う音声生成元を表す。
/// </summary>
internal enum TranslationSpeechProvider
{
    Windows,
    Azure
}

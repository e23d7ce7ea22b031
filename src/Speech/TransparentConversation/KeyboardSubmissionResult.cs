/*
 * Reports the outcome of submitting typed text on a transparent board, from empty input through
 * busy or cancelled to sent.
 */
namespace ZalreLia.Speech.TransparentConversation;

/// <summary>
/// 透明ボードの文字入力送信結果を表す。
/// </summary>
internal enum KeyboardSubmissionResult
{
    Empty,
    Busy,
    Unavailable,
    LanguageUpdateFailed,
    Cancelled,
    Sent
}

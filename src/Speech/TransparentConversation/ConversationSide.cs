/*
 * Sets the sending direction for transparent board A or B, with A as the zero default.
 */
namespace ZalreLia.Speech.TransparentConversation;

/// <summary>
/// 透明ボードAまたはBの発話送信に使う方向を表す。
/// </summary>
internal enum ConversationSide
{
    A,
    B
}

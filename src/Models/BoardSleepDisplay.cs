/*
 * Sets what a sleeping meeting board shows: nothing, media, a clock, or cleared messages.
 */
namespace ZalreLia.Models;

/// <summary>
/// 会議ボードスリープ中に表示するコンテンツの種類を表す。
/// </summary>
public enum BoardSleepDisplay
{
    None,
    Media,
    Clock,
    ClearMessages
}

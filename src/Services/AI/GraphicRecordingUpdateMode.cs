/*
 * Sets how a graphic recording is updated. Append is the zero value, so an unset mode appends.
 */
namespace ZalreLia.Services.AI;

internal enum GraphicRecordingUpdateMode
{
    /// <summary>
    /// 未送信の話者ブロックを追加し、既存のブロック順序と本文を保つ。
    /// </summary>
    Append,

    /// <summary>
    /// 対応文と発言時刻の集合を確定し、グラフィックレコーディングを再生成する。
    /// </summary>
    Redraw
}
